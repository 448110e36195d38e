using System;
using System.Diagnostics;
using System.Threading;

namespace Eldelin
{
    /// <summary>
    /// Runs work items on the .NET thread pool, or on a thread of their own for long-running
    /// work. An exception that escapes a work item is logged with the item's name and, when
    /// given, the stack trace of the code that queued it.
    /// </summary>
    public static class ThreadUtil
    {
        private static volatile bool _debugmode;

        /// <summary>
        /// When set, GetStackTraceIfDebugMode captures the caller's stack.
        /// </summary>
        public static bool DebugMode
        {
            get { return _debugmode; }
            set { _debugmode = value; }
        }

        /// <summary>
        /// The caller's stack trace in debug mode, otherwise null (capturing it is slow).
        /// </summary>
        public static string GetStackTraceIfDebugMode()
        {
            if (!_debugmode)
            {
                return null;
            }
            return new StackTrace(1, true).ToString();
        }

        public static void QueueUserWorkItem(WaitCallback cb, string name = null, string stacktrace = null)
        {
            QueueUserWorkItem(cb, null, name, stacktrace);
        }

        public static void QueueUserWorkItem(WaitCallback cb, object state, string name, string stacktrace)
        {
            if (cb == null)
            {
                throw new ArgumentNullException("cb");
            }
            ThreadPool.QueueUserWorkItem(o => _Run(cb, o, name, stacktrace), state);
        }

        public static void QueueUserWorkItemLongRunning(WaitCallback cb, string name = null, string stacktrace = null)
        {
            if (cb == null)
            {
                throw new ArgumentNullException("cb");
            }
            var t = new Thread(() => _Run(cb, null, name, stacktrace));
            t.IsBackground = true;
            if (name != null)
            {
                t.Name = name;
            }
            t.Start();
        }

        private static void _Run(WaitCallback cb, object state, string name, string stacktrace)
        {
            try
            {
                cb(state);
            }
            catch (Exception e)
            {
                string what = "work item" + (name != null ? " '" + name + "'" : "") + " failed";
                if (stacktrace != null)
                {
                    what += "; queued from:\n" + stacktrace;
                }
                Base.Log.WriteException(what, e);
            }
        }
    }
}
