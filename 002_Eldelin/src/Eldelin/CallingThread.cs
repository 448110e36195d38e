/*
 * Captures a thread's SynchronizationContext and managed thread id so that work can later be sent
 * back to that thread. Send and Post run actions on the captured context, or on the thread pool
 * when no context was captured. The timer methods fire on timer threads but deliver their
 * callbacks through Post. Pending timers are kept in one static set, guarded by one static lock
 * that all instances share, and a timer removes and disposes itself once it is done. Equality and
 * hashing use only the thread id, so two captures from the same thread compare equal even if their
 * contexts differ.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Eldelin
{
    public class CallingThread : IEquatable<CallingThread>
    {
        /// <summary>
        /// Guards _roottimer and the finished flag of periodic timers, across all instances.
        /// </summary>
        private static object _roottimerlock = new object();
        /// <summary>
        /// Holds a reference to every pending timer, so it stays reachable until it fires once or
        /// until its periodic callback asks to stop.
        /// </summary>
        private static HashSet<Timer> _roottimer = new System.Collections.Generic.HashSet<Timer>();

        /// <summary>
        /// Null when the capturing thread had no context, which switches Send and Post to the
        /// thread pool.
        /// </summary>
        private SynchronizationContext _cx;
        private int _threadid;

        public SynchronizationContext SynchronizationContext
        {
            get
            {
                return _cx;
            }
        }

        /// <summary>
        /// Each read builds a new capture of the caller's context and thread, and captures taken on
        /// the same thread are equal by thread id.
        /// </summary>
        public static CallingThread Current
        {
            get
            {
                return new CallingThread();
            }
        }

        public CallingThread(SynchronizationContext cx, int threadid)
        {
            _cx = cx;
            _threadid = threadid;
        }

        public override string ToString()
        {
            return "CallingThread[threadid=" + _threadid + ",cx=" + _cx + "]";
        }

        public CallingThread()
            : this(SynchronizationContext.Current, Thread.CurrentThread.ManagedThreadId)
        {
        }

        /// <summary>
        /// Runs cb on a long-running pool work item and passes this capture, so the work can Post
        /// back to the original thread. Any exception is logged and swallowed.
        /// </summary>
        public void DoThreadPoolWorkLongRunning(Callback<CallingThread> cb)
        {
            ThreadUtil.QueueUserWorkItemLongRunning(a =>
            {
                try
                {
                    cb(this);
                }
                catch (Exception e)
                {
                    Base.Log.WriteError("Error in thread pool work item: " + e);
                }
            }, null, null);
        }

        /// <summary>
        /// Like DoThreadPoolWorkLongRunning, but uses an ordinary pool work item.
        /// </summary>
        public void DoThreadPoolWork(Callback<CallingThread> cb)
        {
            ThreadUtil.QueueUserWorkItem(a =>
            {
                try
                {
                    cb(this);
                }
                catch (Exception e)
                {
                    Base.Log.WriteError("Error in thread pool work item: " + e);
                }
            }, null, null);
        }

        /// <summary>
        /// Runs t synchronously on the captured context. Without a context, it runs on the thread
        /// pool and this thread blocks until it finishes, then throws what t threw.
        /// </summary>
        public void Send(Action t, string name = null, string stacktrace = null)
        {
            if (_cx == null)
            {
                ExceptionDispatchInfo error = null;
                using (ManualResetEvent mre = new ManualResetEvent(false))
                {
                    // The event is set after the catch, so the waiting thread is released even
                    // when t throws. ExceptionDispatchInfo rethrows the exception with its
                    // original stack trace after the event is disposed.
                    ThreadUtil.QueueUserWorkItem(a =>
                    {
                        try
                        {
                            t();
                        }
                        catch (Exception e)
                        {
                            error = ExceptionDispatchInfo.Capture(e);
                        }
                        mre.Set();
                    }, null, name, stacktrace);

                    mre.WaitOne();
                }
                if (error != null)
                {
                    error.Throw();
                }
            }
            else
            {
                _cx.Send(a => t(), null);
            }
        }

        public void Post(Action t, string name = null, string stacktrace = null)
        {
            if (_cx == null)
            {
                // Without a context Post does not wait, and name and stacktrace only travel with
                // the pool work item.
                ThreadUtil.QueueUserWorkItem(a => t(), name, stacktrace);
            }
            else
            {

                _cx.Post(a => t(), null);
            }
        }

        /// <summary>
        /// Compares only thread ids and does not look at the context.
        /// </summary>
        public bool IsInvokeRequired
        {
            get
            {
                return _threadid != Thread.CurrentThread.ManagedThreadId;
            }
        }

        public void AddOneShotTimer(TimeSpan ts, Action callback, string name = null)
        {
            // The cast truncates the fraction, so 1.9 ms becomes 1 ms.
            AddOneShotTimer((long)ts.TotalMilliseconds, callback, name);
        }

        public void AddOneShotTimer(long ms, Action callback, string name = null)
        {
            var parent = this;

            if (name == null)
            {
                name = "OneShotTimer";
            }

            var stacktrace = ThreadUtil.GetStackTraceIfDebugMode(); // don't do this for non debug, it's slooow

            // The timer is created and added under the lock, and its callback takes the same lock
            // first. A timer that fires at once therefore waits until t is assigned and in the set
            // before it removes itself.
            lock (_roottimerlock)
            {
                Timer t = null;

                t = new Timer(a =>
                {
                    lock (_roottimerlock)
                    {
                        _roottimer.Remove(t);
                        t.Dispose();
                    }

                    // Runs outside the lock, so the callback is posted to the captured context and
                    // does not run on the timer thread.
                    parent.Post(callback, name, stacktrace);
                }, null, ms, Timeout.Infinite);

                _roottimer.Add(t);
            }
        }

        /// <summary>
        /// Return true to stop the timer; false keeps it firing.
        /// </summary>
        public delegate bool PeriodicTimerCallback();

        public void AddPeriodicTimer(double ms, PeriodicTimerCallback callback, string name = null)
        {
            // Truncates, so 1500.9 ms gives a period of 1500 ms.
            AddPeriodicTimer((long)ms, callback, name);
        }

        public void AddPeriodicTimer(TimeSpan ts, PeriodicTimerCallback callback, string name = null)
        {
            AddPeriodicTimer((long)ts.TotalMilliseconds, callback, name);
        }

        public void AddPeriodicTimer(long ms, PeriodicTimerCallback callback, string name = null)
        {
            if (name == null)
            {
                name = "PeriodicTimer";
            }

            var stacktrace = ThreadUtil.GetStackTraceIfDebugMode();

            Timer t = null;
            bool finished = false;

            // Every tick posts the callback to the captured context; ms is used as both the first
            // delay and the period.
            t = new Timer(_ =>
            {
                Post(() =>
                {
                    bool stopped = false;

                    try
                    {
                        stopped = callback();
                    }
                    finally
                    {
                        // Only a true result stops the timer. If callback throws, stopped stays
                        // false, so the timer keeps firing while the exception leaves the posted
                        // action.
                        if (stopped)
                        {
                            lock (_roottimerlock)
                            {
                                finished = true;
                                _roottimer.Remove(t);
                                t.Dispose();
                            }
                        }
                    }
                }, name, stacktrace);
            },
            null, ms, ms);

            // If the callback already stopped the timer before this point, finished keeps the
            // disposed timer out of the set.
            lock (_roottimerlock)
            {
                if (!finished)
                {
                    _roottimer.Add(t);
                }
            }
        }

        public bool Equals(CallingThread other)
        {
            return _threadid == other._threadid;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return base.Equals(obj);
            }
            // An object that is not a CallingThread is not equal. A null argument falls through to
            // reference equality with this, which is false.
            if (!(obj is CallingThread))
            {
                return false;
            }
            return Equals(obj as CallingThread);
        }

        /// <summary>
        /// Uses the thread id, to match Equals, which compares only thread ids.
        /// </summary>
        public override int GetHashCode()
        {
            return _threadid;
        }

        public static bool operator ==(CallingThread a, CallingThread b)
        {
            // Also covers the case where both arguments are null.
            if (Object.ReferenceEquals(a, b))
            {
                return true;
            }
            // The casts to object keep these null checks from calling this operator recursively.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(CallingThread a, CallingThread b)
        {
            return !(a == b);
        }
    }
}
