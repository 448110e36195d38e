// Stand-in for a macOS CFRunLoop: one run loop that records its sources; it never runs, signalled sources fire in the signalling thread.
using System;
using System.Collections.Generic;

namespace OSXUtils
{
    internal class RunLoop
    {
        /// <summary>
        /// (source, mode) pairs added with CFRunLoopAddSource.
        /// </summary>
        public readonly List<KeyValuePair<IntPtr, IntPtr>> Sources = new List<KeyValuePair<IntPtr, IntPtr>>();
    }

    internal class RunLoopSource
    {
        public Action Perform;
        public volatile bool Scheduled;
    }

    public static class RunLoopHelper
    {
        static readonly IntPtr _runloop = CFHandles.Add(new RunLoop());

        public static IntPtr GetRunLoop()
        {
            return _runloop;
        }
    }
}
