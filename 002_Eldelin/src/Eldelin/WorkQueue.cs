/*
 * A blocking queue with two priorities. All high-priority items are handed out before any normal
 * ones, and items of the same priority leave in arrival order. Every member takes the one lock,
 * and each enqueue pulses it to wake one waiting Dequeue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Eldelin
{
    public class WorkQueue<T>
    {
        private object _lock = new object();
        private Queue<T> _hiq = new Queue<T>();
        private Queue<T> _loq = new Queue<T>();

        public void EnqueueHigh(T data)
        
        {
            lock(_lock) {
                _hiq.Enqueue(data);
                Monitor.Pulse(_lock);
            }
        }

        public void Enqueue(T data)
        {
            lock(_lock) {
                _loq.Enqueue(data);
                Monitor.Pulse(_lock);
            }
        }

        public void Flush()
        {
            lock(_lock) {
                _hiq.Clear();
                _loq.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock(_lock) {
                    return _hiq.Count + _loq.Count;
                }
            }
        }

        /// <summary>
        /// Blocks until an item is available, taking high-priority items first.
        /// </summary>
        public void Dequeue(out T ret)
        {
            lock(_lock) {
                if (_hiq.Count != 0)
                {
                    ret = _hiq.Dequeue();
                    return;
                }

                if (_loq.Count != 0)
                {
                    ret = _loq.Dequeue();
                    return;
                }

                // Both queues are checked again after every wake-up, because another consumer may
                // have taken the item first. Monitor.Wait without a timeout returns only true, so
                // the loop ends only through its exits.
                while (Monitor.Wait(_lock))
                {
                    if (_hiq.Count != 0)
                    {
                        ret = _hiq.Dequeue();
                        return;
                    }

                    if (_loq.Count != 0)
                    {
                        break;
                    }
                }

                // Reached only after the loop has seen a normal item.
                ret = _loq.Dequeue();
                return;
            }
        }

        /// <summary>
        /// Waits at most once. It returns false when towait is zero or negative, when the wait
        /// times out, or when it was woken but another consumer had already taken the item.
        /// </summary>
        public bool Dequeue(out T ret, TimeSpan towait)
        {
            ret = default(T);

            lock(_lock) {
                if (_hiq.Count != 0)
                {
                    ret = _hiq.Dequeue();
                    return true;
                }

                if (_loq.Count != 0)
                {
                    ret = _loq.Dequeue();
                    return true;
                }

                if (towait > TimeSpan.Zero) {
                    if (Monitor.Wait(_lock, towait))
                    {
                        if (_hiq.Count != 0)
                        {
                            ret = _hiq.Dequeue();
                            return true;
                        }

                        if (_loq.Count != 0)
                        {
                            ret = _loq.Dequeue();
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public IEnumerable<T> WorkItemsSnapshot
        {
            get
            {
                lock(_lock) {
                    // Copied under the lock in dequeue order, high items first, so callers can
                    // enumerate the copy without holding the lock.
                    return new List<T>(_hiq.Concat(_loq));
                }
            }
        }
    }
}
