/*
 * Runs a request/response protocol over a MooTransport. A reader loop passes REQUEST messages to
 * the RequestReceived handlers with a per-request context, and CONTINUE or COMPLETE messages to
 * the callback stored under the request id. A writer loop sends queued messages one at a time, in
 * order, and Start must be called once before any send. Callbacks and events are posted to the
 * SynchronizationContext captured at construction, or run inline when there was none. On
 * disconnect, each outstanding callback gets a null message and each open request context raises
 * its Disconnected event, once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsabex.Moo {
    public sealed class MooDisconnectReason
    {
        public bool IsCleanShutdown { get; set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// An exception takes precedence over the clean-shutdown flag.
        /// </summary>
        public override string ToString() {
            if (Exception != null)      return Exception.ToString();
            if (IsCleanShutdown)        return "[Clean Shutdown]";
            return "[Unknown Reason]";
        }
    }

    public sealed class MooConnection : IDisposable {
        private readonly MooTransport _transport;
        /// <summary>
        /// Captured from the constructing thread. Null means handlers run on whichever thread
        /// raised them.
        /// </summary>
        private readonly SynchronizationContext _cx; // context being executed on

        private readonly object _lock = new Object();

        /// <summary>
        /// Request ids are the decimal strings "1", "2" and so on from this counter, unique per
        /// connection.
        /// </summary>
        private long _ridgen = 0;
        /// <summary>
        /// Callbacks awaiting replies, keyed by request id. An entry stays through CONTINUE replies
        /// and is removed by COMPLETE.
        /// </summary>
        private readonly Dictionary<string, MooMessageDelegate> _outstanding = new Dictionary<string, MooMessageDelegate>();
        /// <summary>
        /// Open incoming requests, kept so they can be told of a disconnect; each is removed when
        /// completed.
        /// </summary>
        private readonly HashSet<RequestContext>                _cxs         = new HashSet<RequestContext>();

        private bool _isinitialized;
        private bool _isdisconnected;
        private bool _isdisposed;

        private readonly Queue<MooMessage> _write_q = new Queue<MooMessage>();
        /// <summary>
        /// Set by the writer while its queue is empty; Send completes it to wake the writer.
        /// </summary>
        private TaskCompletionSource<bool> _write_tcs;

        public MooConnection(MooTransport transport) {
            _cx = SynchronizationContext.Current;
            _transport = transport;
        }

        public DateTime LastActive { get { return _transport.LastActive; } }

        private void Post(Action a) {
            if (_cx == null) {
                a();
                return;
            }
            _cx.Post(_ => a(), null);
        }

        /// <summary>
        /// Calling this twice throws. Both loops are async void and run until disconnect, and their
        /// errors end in OnDisconnected rather than escaping.
        /// </summary>
        public void Start() {
            if (_isinitialized) throw new InvalidOperationException();
            _isinitialized = true;
            _Reader();
            _Writer();
        }

        async private void _Reader() {
            try {
                for (;;) {
                    MooMessage msg = await _transport.ReceiveMessageAsync();
                    // A null message from the transport marks the end of the stream and is treated
                    // as a clean shutdown.
                    if (msg == null) {
                        OnDisconnected(new MooDisconnectReason { IsCleanShutdown = true });
                        return;
                    }

                    switch (msg.Verb) {
                    case "REQUEST":
                        var cx = new RequestContext(this, msg.RequestId);
                        lock (_lock) _cxs.Add(cx);
                        OnRequestReceived(cx, msg);
                        break;
                    case "CONTINUE":
                        HandleResponse(msg, false);
                        break;
                    case "COMPLETE":
                        HandleResponse(msg, true);
                        break;
                    default:
                        // An unknown verb throws into the catch below, which disconnects.
                        throw new MooProtocolViolationException("invalid verb: '" + msg.Verb + "'");
                    }
                }
            }
            catch (Exception e) {
                OnDisconnected(new MooDisconnectReason { Exception = e });
            }
        }

        /// <summary>
        /// A reply for an unknown id also throws, and the reader's catch then disconnects the
        /// connection.
        /// </summary>
        private void HandleResponse(MooMessage m, bool complete) {
            MooMessageDelegate cb;
            lock (_lock) {
                if (!_outstanding.TryGetValue(m.RequestId, out cb))
                    throw new MooProtocolViolationException(string.Format("received response for non-outstanding request id '{0}'", m.RequestId));
                if (complete) _outstanding.Remove(m.RequestId);
            }
            // The lookup and removal happen under the lock, but the callback runs outside it
            // through Post.
            Post(() => cb(m));
        }

        /// <summary>
        /// A send after disconnect is silently dropped. After Dispose it throws instead, since the
        /// disposed check comes first.
        /// </summary>
        private void Send(MooMessage msg) {
            lock (_lock) {
                if (!_isinitialized) throw new InvalidOperationException("attempted to send when not initialized");
                if (_isdisposed)     throw new ObjectDisposedException("MooConnection");
                if (_isdisconnected) return;

                _write_q.Enqueue(msg);
                // The writer creates this task inside the same lock, so a message enqueued between
                // the writer's check and its await still wakes it.
                if (_write_tcs != null) {
                    var tcs = _write_tcs;
                    _write_tcs = null;
                    tcs.SetResult(true);
                }
            }
        }

        async private void _Writer() {
            try {
                for (;;) {
                    MooMessage   next_msg = null;
                    TaskCompletionSource<bool>  tcs   = null;

                    lock(_lock) {
                        if (_isdisposed || _isdisconnected)
                            return;

                        // With an empty queue the writer waits on a fresh task instead of polling.
                        // The next Send completes it and the loop checks the queue again.
                        if (_write_q.Count == 0) {
                            tcs = _write_tcs = new TaskCompletionSource<bool>();
                        } else {
                            next_msg = _write_q.Dequeue();
                        }
                    }

                    // Each send is awaited before the next dequeue, so messages go out in enqueue
                    // order with at most one transport send in flight.
                    if (next_msg != null) await _transport.SendMessageAsync(next_msg);
                    else             await tcs.Task;
                }
            }
            catch(Exception e) {
                OnDisconnected(new MooDisconnectReason { Exception = e });
            }
        }

        public void Request(MooMessage request, MooMessageDelegate cb_response) {
            lock (_lock) {
                // After a disconnect nothing is sent; the callback gets the null message that
                // marks a request failed by disconnect.
                if (_isdisconnected && !_isdisposed) {
                    Post(() => cb_response(null));
                    return;
                }
                // The id is assigned and the callback registered under the lock before Send, so
                // even a fast reply finds its callback.
                var reqid = (++_ridgen).ToString();
                request.Verb      = "REQUEST"; 
                request.RequestId = reqid;
                _outstanding[reqid] = cb_response;
            }

            Send(request);
        }

        private event MooRequestDelegate _RequestReceived;
        public  event MooRequestDelegate  RequestReceived {
            add    { _RequestReceived     += value; }
            remove { _RequestReceived     -= value; }
        }

        private void OnRequestReceived(MooRequestContext cx, MooMessage req) {
            // The handler field is read when the posted action runs, not when the request arrives.
            Post(() => { if (_RequestReceived != null) _RequestReceived(cx, req); });
        }

        private event MooDisconnectedDelegate _Disconnected;
        public  event MooDisconnectedDelegate  Disconnected {
            add    { _Disconnected     += value; }
            remove { _Disconnected     -= value; }
        }

        /// <summary>
        /// Both loops and Dispose can call this; the flag makes every call after the first return
        /// at once.
        /// </summary>
        private void OnDisconnected(MooDisconnectReason reason) {
            lock (_lock) {
                if (_isdisconnected) return;

                _isdisconnected = true;

                foreach (var cx in _cxs) cx.OnDisconnected(reason);
                // Each callback gets null through its own posted action. The table is then
                // cleared, so a later reply for these ids finds nothing.
                foreach (var cb in _outstanding.Values) Post(() => cb(null));

                _outstanding.Clear();

                Post(() => { if (_Disconnected != null) _Disconnected(reason); });
            }
        }

        /// <summary>
        /// Handle given to RequestReceived handlers for answering one incoming request under its
        /// id.
        /// </summary>
        class RequestContext : MooRequestContext {
            private readonly MooConnection  _conn;
            private readonly string         _requestid;

            public RequestContext(MooConnection conn, string requestid) {
                _conn      = conn;
                _requestid = requestid;
            }

            public void Continue(MooMessage msg)
            {
                msg.Verb      = "CONTINUE";
                msg.RequestId = _requestid;
                _conn.Send(msg);
            }

            /// <summary>
            /// Removing the context after sending means a completed request no longer receives
            /// Disconnected.
            /// </summary>
            public void Complete(MooMessage msg)
            {
                msg.Verb      = "COMPLETE";
                msg.RequestId = _requestid;
                _conn.Send(msg);

                lock (_conn._lock) {
                    _conn._cxs.Remove(this);
                }
            }

            public event MooDisconnectedDelegate Disconnected;

            internal void OnDisconnected(MooDisconnectReason reason) {
                _conn.Post(() => { if (Disconnected != null) Disconnected(reason); });
            }
        }

        /// <summary>
        /// Marks the connection disposed before disconnecting, so pending requests get null
        /// callbacks with a clean-shutdown reason. It then disposes the transport while still
        /// holding the lock.
        /// </summary>
        public void Dispose() {
            lock (_lock) {
                if (_isdisposed) return;
                _isdisposed = true;

                OnDisconnected(new MooDisconnectReason { IsCleanShutdown = true });
                _transport.Dispose();
            }
        }
    }
}
