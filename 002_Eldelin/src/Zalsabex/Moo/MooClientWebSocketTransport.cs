/*
 * Carries framed messages over a client WebSocket. Each outgoing message is formatted into memory
 * and sent as one binary WebSocket message. Incoming fragments are gathered in 1024-byte reads
 * until the end-of-message flag, then parsed as a whole. A close frame makes receive return null
 * and marks the transport closed, and Dispose cancels pending operations through the shared token.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsabex.Moo {
    public class MooClientWebSocketTransport : MooTransport, IDisposable {
        private readonly ClientWebSocket _sock;

        private bool _isclosed;
        private readonly object _lock = new object();
        private DateTime    _last_active = DateTime.UtcNow;

        private readonly MooMessageParser    _parser    = new MooMessageParser();
        private readonly MooMessageFormatter _formatter = new MooMessageFormatter();

        private CancellationTokenSource _cts = new CancellationTokenSource();

        public MooClientWebSocketTransport(ClientWebSocket sock) {
            _sock = sock;
        }

        public int MaxMessageSize {
            get { return _parser.MaxMessageSize; }
            // Sets the same limit on the parser and the formatter so both directions agree.
            set { _parser.MaxMessageSize = _formatter.MaxMessageSize = value; }
        }

        async public Task SendMessageAsync(MooMessage msg) {
            if (_isclosed) throw new InvalidOperationException("closed");

            var ms = new MemoryStream();
            _formatter.FormatMessage(msg, ms);

            // GetBuffer avoids a copy. Its array may be longer than the data, so the segment is
            // bounded by Length.
            var seg = new ArraySegment<byte>(ms.GetBuffer(), 0, (int)ms.Length);
            await _sock.SendAsync(seg, WebSocketMessageType.Binary, true, _cts.Token);
        }

        async public Task<MooMessage> ReceiveMessageAsync() {
            if (_isclosed) throw new InvalidOperationException("closed");

            var ms = new MemoryStream();
            var seg = new ArraySegment<byte>(new byte[1024]);
            WebSocketReceiveResult r;
            do {
                r = await _sock.ReceiveAsync(seg, _cts.Token);
                // Once closed, further sends and receives throw InvalidOperationException.
                if (r.CloseStatus.HasValue) {
                    _isclosed = true;
                    return null;
                }
                ms.Write(seg.Array, seg.Offset, r.Count);
            } while (!r.EndOfMessage);
            
            MooMessage ret;

            // Position equals the total bytes written, so the parse covers the whole message. A
            // message the parser rejects throws.
            if (_parser.TryParse(ms.ToArray(), 0, (int)ms.Position, out ret))
                return ret;

            throw new InvalidOperationException("failed to parse msg");
        }

        public DateTime LastActive { get { lock (_lock) { return _last_active; } } }

        /// <summary>
        /// Cancelling the token stops any send or receive awaiting on it.
        /// </summary>
        public void Dispose() {
            _isclosed = true;
            _cts.Cancel();
            _sock.Dispose();
        }
    }
}
