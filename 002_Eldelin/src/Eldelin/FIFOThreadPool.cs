/*
 * Runs queued actions on a fixed set of dedicated threads in the order they were enqueued, and
 * keeps timing and load statistics about them. Enqueue appends to a queue under one shared lock
 * and pulses a waiting worker. Each worker loops: it takes the oldest item, runs it outside the
 * lock, and reports any exception through OnUnhandledException. Every worker installs a
 * synchronization context whose Post enqueues back into the same pool, so continuations posted to
 * it join the back of the queue. Dispose wakes all workers and joins them. FIFOThreadPoolStats
 * accumulates per-item wait and run times, and queue depth and thread counts are filled in only
 * when a snapshot is read.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using Base;

namespace Eldelin
{
    public class FIFOThreadPool : IDisposable
    {
        public FIFOThreadPool(int nthreads)
        {
            // The context must exist before any thread starts, because each worker installs it as
            // its first step.
            _cx = new _Cx(this);

            // nthreads fixes the pool size for its whole lifetime; zero or a negative value
            // creates no workers, so enqueued items never run.
            for (int i = 0; i < nthreads; i++) {
                var t = new Thread(_Thread);
                _threads.Add(t);
                t.Start();
            }
        }

        public event Action<Exception> UnhandledException;

        /// <summary>
        /// Both getters first refresh queue depth and busy/idle counts, then return a copy, so the
        /// caller's snapshot does not change as work continues.
        /// </summary>
        public FIFOThreadPoolStats AllTimeStats      { get { UpdateStats(); return _stats_alltime.Clone(); } }
        public FIFOThreadPoolStats Stats             { get { UpdateStats(); return _stats.Clone(); } }

        /// <summary>
        /// Clears only the Stats counters while AllTimeStats keeps accumulating; queue depth and
        /// thread counts are filled in again on the next read.
        /// </summary>
        public void ResetStats()
        {
            _stats.Reset();
        }

        private void UpdateStats()
        {
            lock (_lock) {
                _stats.UpdateQueueDepth(_workitems.Count);
                // Idle is derived as total threads minus the busy counter, e.g. 8 threads with 3
                // busy reports 5 idle.
                _stats.UpdateThreadCounts(_busythreadcount, _threads.Count - _busythreadcount);

                _stats_alltime.UpdateQueueDepth(_workitems.Count);
                _stats_alltime.UpdateThreadCounts(_busythreadcount, _threads.Count - _busythreadcount);
            }
        }

        public void Enqueue(Action work)
        {
            lock (_lock) {
                _workitems.Enqueue(new _WorkItem { EnqueueTime = DateTime.UtcNow, Action = work });
                // One pulse wakes one waiting worker per item; a worker that is busy picks up any
                // remaining items on its next loop without waiting.
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// The flag is set once under the lock, so repeated calls return early. The joins happen
        /// outside the lock because workers need it to observe the flag. A worker that is running
        /// an item finishes it first, and items still queued are never run.
        /// </summary>
        public virtual void Dispose()
        {
            lock (_lock) {
                if (_isdisposed) {
                    return;
                }
                _isdisposed = true;

                Monitor.PulseAll(_lock);
            }

            foreach (var t in _threads) {
                t.Join();
            }
        }

        /// <summary>
        /// Runs on the worker that caught the exception; an exception thrown by the handler is
        /// logged and swallowed so the worker loop keeps going.
        /// </summary>
        public virtual void OnUnhandledException(Exception e)
        {
            try {
                if (UnhandledException != null) {
                    UnhandledException(e);
                } else {
                    Log.WriteError("Unhandled exception in FIFOThreadPool: " + e);
                }
            } catch (Exception ex) {
                Log.WriteError("Exception in unhandled exception handler: " + ex);
            }
        }

        private void _Thread()
        {
            // Lets code in a work item capture the pool as its context, so continuations posted to
            // it come back to these threads.
            SynchronizationContext.SetSynchronizationContext(_cx);

            while (true) {
                _WorkItem item = new _WorkItem();
                
                lock (_lock) {
                    while (true) {
                        // The flag is checked before the queue, so after Dispose a worker exits
                        // even if items remain.
                        if (_isdisposed) {
                            return;
                        }

                        if (_workitems.Count > 0) {
                            item = _workitems.Dequeue();
                            break;
                        }

                        // Releases the lock while waiting; after each wake the loop checks both
                        // conditions again, because another worker may already have taken the
                        // item.
                        Monitor.Wait(_lock);
                    }
                }

                // The work runs outside the lock so other workers can dequeue at the same time.
                var start_time = DateTime.UtcNow;
                try {
                    Interlocked.Increment(ref _busythreadcount);

                    item.Action();
                } catch (Exception e) {
                    OnUnhandledException(e);
                } finally {
                    Interlocked.Decrement(ref _busythreadcount);

                    var end_time = DateTime.UtcNow;

                    // Wait time is start minus enqueue time and processing time is end minus
                    // start, both in milliseconds; e.g. enqueued at 0 ms, started at 40 and
                    // finished at 65 records a wait of 40 and processing of 25. It is recorded
                    // even when the action threw.
                    _stats.Update((start_time - item.EnqueueTime).TotalMilliseconds, (end_time - start_time).TotalMilliseconds);
                    _stats_alltime.Update((start_time - item.EnqueueTime).TotalMilliseconds, (end_time - start_time).TotalMilliseconds);
                }
            }
        }

        private sealed class _Cx : SynchronizationContext
        {
            readonly FIFOThreadPool _pool;

            public _Cx(FIFOThreadPool pool)
            {
                _pool = pool;
            }
            
            /// <summary>
            /// The same instance is returned because it holds no per-copy state.
            /// </summary>
            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            /// <summary>
            /// Does not run the callback inline; it is queued behind any items already waiting.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                _pool.Enqueue(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                // Synchronous execution is rejected, so callers must use Post.
                throw new InvalidOperationException("send not supported on FIFOThreadPool");
            }
        }

        struct _WorkItem
        {
            public DateTime EnqueueTime;
            public Action   Action;
        }

        private readonly List<Thread>   _threads = new List<Thread>();
        protected readonly object       _lock = new object();
        private readonly Queue<_WorkItem> _workitems = new Queue<_WorkItem>();
        private readonly _Cx            _cx;
        /// <summary>
        /// Set once in Dispose and read by workers only while they hold _lock.
        /// </summary>
        protected bool                  _isdisposed;

        // threadpool stats
        int                             _busythreadcount;

        /// <summary>
        /// Both instances receive every completed item, and only _stats can be reset.
        /// </summary>
        private readonly FIFOThreadPoolStats _stats         = new FIFOThreadPoolStats();
        private readonly FIFOThreadPoolStats _stats_alltime = new FIFOThreadPoolStats();
    }

    public class FIFOThreadPoolStats
    {
        public void Reset()
        {
            lock (_statslock) {
                _workitemsprocessed = 0;

                _totalproctime = 0.0;
                _minproctime = Double.MaxValue;
                _maxproctime = 0.0;

                _totalwaittime = 0.0;
                _minwaittime = Double.MaxValue;
                _maxwaittime = 0.0;

                _queuedepth = 0;
                _busythreads = 0;
                _idlethreads = 0;
            }
        }

        public long      WorkItemsProcessed  { get { return _workitemsprocessed; } }
        public int       QueueDepth          { get { return _queuedepth; } }
        public int       BusyThreadCount     { get { return _busythreads; } }
        public int       IdleThreadCount     { get { return _idlethreads; } }

        /// <summary>
        /// With zero items processed this is 0/0, which gives NaN; the Min values stay at
        /// Double.MaxValue until the first item completes.
        /// </summary>
        public double    AverageProcessingTime { get { return _totalproctime / _workitemsprocessed; } }
        public double    MaxProcessingTime   { get { return _maxproctime; } }
        public double    MinProcessingTime   { get { return _minproctime; } }

        public double    AverageWaitTime     { get { return _totalwaittime / _workitemsprocessed; } }
        public double    MaxWaitTime         { get { return _maxwaittime; } }
        public double    MinWaitTime         { get { return _minwaittime; } }

        /// <summary>
        /// A shallow copy taken under the stats lock; the copy holds the same lock object reference
        /// as the original.
        /// </summary>
        internal FIFOThreadPoolStats Clone()
        {
            lock (_statslock) {
                return (FIFOThreadPoolStats)MemberwiseClone();
            }
        }

        internal void UpdateThreadCounts(int busythreads, int idlethreads)
        {
            lock (_statslock) {
                _busythreads = busythreads;
                _idlethreads = idlethreads;
            }
        }

        internal void UpdateQueueDepth(int len)
        {
            lock (_statslock) {
                _queuedepth = len;
            }
        }

        /// <summary>
        /// Called once per completed work item, with both times in milliseconds.
        /// </summary>
        internal void Update(double waittime, double proctime)
        {
            lock (_statslock) {
                _workitemsprocessed++;

                _totalwaittime += waittime;
                _totalproctime += proctime;

                _minwaittime = Math.Min(waittime, _minwaittime);
                _maxwaittime = Math.Max(waittime, _maxwaittime);

                _minproctime = Math.Min(proctime, _minproctime);
                _maxproctime = Math.Max(proctime, _maxproctime);
            }
        }

        readonly object _statslock = new object();

        long            _workitemsprocessed = 0;

        double          _totalproctime = 0.0;
        double          _minproctime   = Double.MaxValue;
        double          _maxproctime   = 0.0;

        double          _totalwaittime = 0.0;
        double          _minwaittime   = Double.MaxValue;
        double          _maxwaittime   = 0.0;

        int             _queuedepth = 0;
        int             _busythreads = 0;
        int             _idlethreads = 0;
    }
}
