/*
 * Keeps a list of handlers, each paired with the SynchronizationContext that was current when it
 * was added. Invoke hands each handler to a caller-supplied callback on that context, and a
 * handler added where no context existed is queued through ThreadUtil.QueueUserWorkItem instead.
 * Add and Remove never change the array in place: they build a new array and swap it in with
 * Interlocked.CompareExchange, retrying if another thread changed Handlers in the meantime. Invoke
 * can therefore iterate a snapshot without locking.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Eldelin {
    public struct CallingThreadEvent<HANDLER> {
        internal struct CallingThreadHandler {
            private readonly HANDLER _h;
            private readonly SynchronizationContext _cx;
            public CallingThreadHandler(SynchronizationContext cx, HANDLER h)
            {
                this._h = h;
                this._cx = cx;
            }
            /// <summary>
            /// The handler is copied to a local so the posted delegate captures it rather than this
            /// struct; the callback runs on the target context or work item, not inside this call.
            /// </summary>
            internal void Invoke(Action<HANDLER> cb_invokeone)
            {
                HANDLER h = this._h;
                if (this._cx == null)
                {
                    ThreadUtil.QueueUserWorkItem(
                        delegate(object _unused)
                        {
                            cb_invokeone(h);
                        },
                        null/*reason*/,
                        null/*dbgfile*/
                    );
                }
                else
                {
                    this._cx.Post(
                        delegate(object _unused)
                        {
                            cb_invokeone(h);
                        },
                        null /*unused*/
                    );
                }
            }
            /// <summary>
            /// The handler is compared by reference identity through object casts and the context
            /// by reference, so a different delegate instance for the same method does not match.
            /// </summary>
            public override bool Equals(object o) {
                CallingThreadHandler u = (CallingThreadHandler)o;
                return ((object)this._h == (object)u._h && this._cx == u._cx);
            }
            public override int GetHashCode() {
                return this._h.GetHashCode() ^ this._cx.GetHashCode();
            }
        };
        internal CallingThreadHandler[] Handlers;

        public void Invoke(Action<HANDLER> cb_invokeone) {
            // Handlers is read once, so additions or removals during the loop do not affect this
            // call; a null list means no handlers and nothing happens.
            CallingThreadHandler[] list = Handlers;
            if (list != null) {
                foreach (CallingThreadHandler h in list) {
                    h.Invoke(cb_invokeone);
                }
            }
        }

        public void Add(HANDLER h) {
            // The context is captured on the adding thread, and it decides where this handler
            // later runs.
            SynchronizationContext cxcurrent = SynchronizationContext.Current;
            CallingThreadHandler[] oldlist, newlist;
            // If CompareExchange finds Handlers no longer equal to oldlist, another thread got
            // there first, and the copy is rebuilt from the newer list.
            do {
                oldlist = Handlers;
                int n;
                if (oldlist == null) {
                    n = 0;
                    newlist = new CallingThreadHandler[1];
                } else {
                    n = oldlist.Length;
                    newlist = new CallingThreadHandler[n + 1];
                    oldlist.CopyTo(newlist, 0);
                }
                // Duplicates are allowed: adding the same handler twice appends two entries, and
                // both are invoked.
                newlist[n] = new CallingThreadHandler(cxcurrent, h);
            } while (oldlist != Interlocked.CompareExchange(ref Handlers, newlist, oldlist));
        }

        public void Remove(HANDLER h) {
            // Removal matches both the handler and the current context, so it must run under the
            // same SynchronizationContext as the Add; otherwise nothing is found and the call
            // returns quietly.
            SynchronizationContext cxcurrent = SynchronizationContext.Current;
            CallingThreadHandler[] oldlist, newlist;
            do {
                oldlist = Handlers;
                if (oldlist == null) {
                    return;
                }
                CallingThreadHandler u = new CallingThreadHandler(cxcurrent, h);
                int n = -1;
                {
                    int i = 0;
                    // Only the first matching entry is taken, so one Remove undoes one Add.
                    foreach (CallingThreadHandler x in oldlist) {
                        if (x.Equals(u)) {
                            n = i;
                            break;
                        }
                        ++i;
                    }
                }
                if (n != -1) {
                    int newsz = (oldlist.Length - 1);
                    // Removing the last entry stores null instead of an empty array, the same as
                    // the initial state. For example, a list of 3 with a match at index 1 becomes
                    // entries 0 and 2.
                    if (newsz == 0) {
                        newlist = null;
                    } else {
                        newlist = new CallingThreadHandler[newsz];
                        int i = 0;
                        for (int j = 0; j < oldlist.Length; ++j) {
                            if (j != n) {
                                newlist[i++] = oldlist[j];
                            }
                        }
                    }
                } else {
                    return; // not found
                }
            } while (oldlist != Interlocked.CompareExchange(ref Handlers, newlist, oldlist));
        }
    }
}
