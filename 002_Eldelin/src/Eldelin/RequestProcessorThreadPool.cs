/*
 * Runs work on a FIFOThreadPool and gives each Enqueue call its own SynchronizationContext, so
 * work posted back through that context, such as await continuations, runs on the pool one item at
 * a time for that call. Exceptions from a work item go to the UnhandledRequestException event, or
 * to the error log when no handler is attached, and never stop the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Eldelin {
    public class RequestProcessorThreadPool<REQUEST> : FIFOThreadPool {
        public RequestProcessorThreadPool(int nthreads) : base(nthreads) {
        }

        public event Action<REQUEST, Exception> UnhandledRequestException;
        /// <summary>
        /// An exception thrown by the handler itself is logged and swallowed, so the worker loop
        /// keeps going.
        /// </summary>
        protected virtual void OnUnhandledRequestException(REQUEST r, Exception e) {
            try {
                if (UnhandledRequestException != null) {
                    UnhandledRequestException(r, e);
                }
                else {
                    Base.Log.WriteError("Unhandled request ({0}) exception in " +
                        "RequestProcessorThreadPool {1}", r, e);
                }
            }
            catch (Exception ex) {
                Base.Log.WriteError(
                    "Exception in unhandled request ({0}) exception handler: {1}", r, ex);
            }
        }

        /// <summary>
        /// A fresh _Request is made on each call, so two calls with the same request are not
        /// serialized against each other. Only work posted through the context installed during
        /// that work shares its queue.
        /// </summary>
        public void Enqueue(REQUEST request, Action work) {
            var r = new _Request(this, request);
            r.Enqueue(work);
        }

        class _Request : SynchronizationContext {
            readonly RequestProcessorThreadPool<REQUEST> _pool;
            readonly REQUEST _request;
            bool _inprogress;
            readonly Queue<Action> _work = new Queue<Action>();

            public _Request(RequestProcessorThreadPool<REQUEST> pool, REQUEST request) {
                _pool = pool;
                _request = request;
            }

            public void Enqueue(Action work) {
                // The pool's _lock guards _work and _inprogress for every _Request.
                lock (_pool._lock) {
                    _work.Enqueue(work);
                    // One pool job is scheduled per queued item. A job that finds another job
                    // running, or finds the queue empty, exits, and the running loop drains the
                    // rest.
                    _pool.Enqueue(_DoWork);
                }
            }

            void _DoWork() {
                while (true) {
                    Action work;
                    lock (_pool._lock) {
                        // _inprogress keeps a second pool thread from running this request's work
                        // at the same time; the thread already in the loop will pick up the item.
                        if (_inprogress) {
                            break;
                        }

                        if (_work.Count == 0) {
                            break;
                        }

                        work = _work.Dequeue();
                        _inprogress = true;
                    }

                    var saved_sync_context = Current;
                    // Installing this context makes a Post from inside work re-enter this
                    // request's queue.
                    SetSynchronizationContext(this);
                    try {
                        work();
                    }
                    catch (Exception e) {
                        _pool.OnUnhandledRequestException(_request, e);
                    }
                    // Restored after work returns or throws, since any exception is caught above.
                    SetSynchronizationContext(saved_sync_context);

                    lock (_pool._lock) {
                        _inprogress = false;
                    }
                }
            }

            public override SynchronizationContext CreateCopy() {
                // Returns itself so that every copy feeds the same queue.
                return this;
            }

            public override void Post(SendOrPostCallback d, object state) {
                Enqueue(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state) {
                // Only Post is offered; a synchronous Send always throws.
                throw new InvalidOperationException(
                          "send not supported on RequestProcessorThreadPool");
            }
        }
    }
}
