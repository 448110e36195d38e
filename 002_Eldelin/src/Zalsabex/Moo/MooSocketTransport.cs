/*
 * Carries framed messages over a connected Socket, wrapping the Begin/End socket calls as tasks.
 * Sending formats a message into memory and writes until every byte has gone. Receiving fills a
 * reusable buffer and feeds it to an incremental parser, keeping unconsumed bytes between calls.
 * One read can therefore yield several messages, and one message can span several reads. A
 * zero-byte read means the peer closed, and ReceiveMessageAsync then returns null.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Zalsabex.Moo {
    public class MooSocketTransport : MooTransport, IDisposable
    {
        private readonly Socket                 _socket;
        private readonly MooMessageParser       _parser    = new MooMessageParser();
        private readonly MooMessageFormatter    _formatter = new MooMessageFormatter();

        private DateTime _lastactive = DateTime.UtcNow;

        /// <summary>
        /// The _readcount bytes starting at _readoff have been read but not yet given to the
        /// parser.
        /// </summary>
        byte[]  _readbuf = new byte[32768];
        int     _readoff;
        int     _readcount;

        public MooSocketTransport(Socket socket, int? max_message_size = null)
        {
            _socket = socket;
            // Overrides the parser and formatter defaults only when a value is given.
            if (max_message_size.HasValue) MaxMessageSize = max_message_size.Value;
        }

        public int ReadBufferSize {
            get { return _readbuf != null ? _readbuf.Length : 32768; }
            // The new array replaces the old one, and bytes left in the old buffer are not copied.
            set { _readbuf = new byte[value]; }
        }

        public int MaxMessageSize {
            get { return _parser.MaxMessageSize; }
            set { _parser.MaxMessageSize = _formatter.MaxMessageSize = value; }
        }

        /// <summary>
        /// Exceptions from starting or ending the send fault the returned task instead of throwing
        /// to the caller.
        /// </summary>
        private Task<int> _Write(byte[] arr, int offset, int count)
        {
            var tcs = new TaskCompletionSource<int>();

            try {
                _socket.BeginSend(arr, offset, count, SocketFlags.None, ar => {
                    // The count actually sent is reported, so the loop in SendMessageAsync sends
                    // the rest.
                    try         { tcs.TrySetResult(_socket.EndSend(ar)); }
                    catch(Exception e)  { tcs.TrySetException(e); }
                }, null);
            } catch (Exception e) { tcs.TrySetException(e); }

            return tcs.Task;
        }

        public DateTime LastActive { get { return _lastactive; } }

        /// <summary>
        /// The same wrapping for receive. A result of 0 means the remote end has shut down its
        /// side.
        /// </summary>
        private Task<int> _Read(byte[] arr, int offset, int count)
        {
            var tcs = new TaskCompletionSource<int>();

            try {
                _socket.BeginReceive(arr, offset, count, SocketFlags.None, ar => {
                    try               { tcs.TrySetResult(_socket.EndReceive(ar)); }
                    catch(Exception e) { tcs.TrySetException(e); }
                }, null);
            } catch (Exception e) { tcs.TrySetException(e); }

            return tcs.Task;
        }

        public async Task SendMessageAsync (MooMessage msg)
        {
            var ms = new MemoryStream();
            _formatter.FormatMessage(msg, ms);

            var data = ms.GetBuffer();
            int offset = 0;
            int count  = (int)ms.Length;

            // For example, a 1000-byte message sent as 600 and then 400 bytes advances offset to
            // 600, then ends with count at 0.
            while (count > 0) {
                var written = await _Write(data, offset, count);
                offset += written;
                count  -= written;
            }
        }

        public async Task<MooMessage> ReceiveMessageAsync()
        {
            MooMessage m;

            for (;;) {
                // Reads only when the leftover bytes are used up, so pipelined messages are parsed
                // from the buffer without waiting on the socket.
                if (_readcount == 0) {
                    _readoff   = 0;
                    _readcount = await _Read(_readbuf, 0, _readbuf.Length);
                    // Updated only when a socket read completes, not on sends.
                    _lastactive = DateTime.UtcNow;
                }

                if (_readcount == 0)
                    return null; // EOF

                int consumed;
                // consumed is how many bytes the parser took; they are consumed even when the
                // message is still incomplete, because the parser keeps the partial state.
                var complete = _parser.Feed(_readbuf, _readoff, _readcount, out consumed, out m);

                _readoff += consumed;
                // For example, if a 100-byte read has the parser consume 60 and report a complete
                // message, that message is returned with 40 bytes left at offset 60 for the next
                // call.
                _readcount -= consumed;

                if (complete)
                    return m;
            }
        }

        public void Dispose()
        {
            // Close errors are ignored, so Dispose can be called on a socket that is already
            // closed.
            try { _socket.Close(); } catch { }
        }
    }
}
