using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zalsabex.Moo {
    /// <summary>
    /// Reads the framing that MooMessageFormatter writes. Feed takes a byte stream in pieces of
    /// any size and keeps the partial message between calls; TryParse takes exactly one whole
    /// message. Bad framing or a message over MaxMessageSize throws
    /// MooProtocolViolationException.
    /// </summary>
    public class MooMessageParser
    {
        private static readonly Encoding _utf8 = new UTF8Encoding(false, true);

        private readonly MemoryStream _head = new MemoryStream();
        // Set once the header is read; the body then fills _body.
        private MooMessage _msg;
        private byte[] _body;
        private int _bodyfill;

        public MooMessageParser()
        {
            MaxMessageSize = int.MaxValue;
        }

        /// <summary>
        /// A message longer than this (header and body together) is refused.
        /// </summary>
        public int MaxMessageSize { get; set; }

        /// <summary>
        /// False when the bytes hold less or more than one message.
        /// </summary>
        public bool TryParse(byte[] buf, int offset, int count, out MooMessage msg)
        {
            if (count > MaxMessageSize)
                throw new MooProtocolViolationException(string.Format("message of {0} bytes exceeds the limit of {1}", count, MaxMessageSize));

            var parser = new MooMessageParser { MaxMessageSize = MaxMessageSize };
            int consumed;
            if (parser.Feed(buf, offset, count, out consumed, out msg) && consumed == count)
                return true;

            msg = null;
            return false;
        }

        /// <summary>
        /// Takes bytes up to the end of the current message at most. Returns true with the message
        /// once it is whole; consumed tells how many bytes were taken either way.
        /// </summary>
        public bool Feed(byte[] buf, int offset, int count, out int consumed, out MooMessage msg)
        {
            msg = null;
            int i = 0;

            while (_msg == null && i < count)
            {
                byte b = buf[offset + i++];
                _head.WriteByte(b);
                if (_head.Length > MaxMessageSize)
                    throw new MooProtocolViolationException(string.Format("message header exceeds the limit of {0} bytes", MaxMessageSize));
                if (b == '\n' && _head.Length >= 2 && _head.GetBuffer()[_head.Length - 2] == '\n')
                    _ParseHead();
            }

            if (_msg != null)
            {
                int n = Math.Min(count - i, _body.Length - _bodyfill);
                Buffer.BlockCopy(buf, offset + i, _body, _bodyfill, n);
                _bodyfill += n;
                i += n;

                if (_bodyfill == _body.Length)
                {
                    msg = _msg;
                    msg.Body = _body;
                    _msg = null;
                    _body = null;
                    _bodyfill = 0;
                    _head.SetLength(0);
                }
            }

            consumed = i;
            return msg != null;
        }

        private void _ParseHead()
        {
            string text;
            try
            {
                // The header without its closing empty line.
                text = _utf8.GetString(_head.GetBuffer(), 0, (int)_head.Length - 2);
            }
            catch (DecoderFallbackException)
            {
                throw new MooProtocolViolationException("message header is not UTF-8");
            }

            var lines = text.Split('\n');
            var start = lines[0].Split(new[] { ' ' }, 3);
            if (start.Length < 2 || start[0] != "MOO/1" || start[1].Length == 0)
                throw new MooProtocolViolationException("invalid start line: '" + lines[0] + "'");

            var msg = new MooMessage { Verb = start[1], Name = start.Length == 3 ? start[2] : null };
            int length = -1;

            for (int k = 1; k < lines.Length; k++)
            {
                int colon = lines[k].IndexOf(": ", StringComparison.Ordinal);
                string key = colon < 0 ? lines[k] : lines[k].Substring(0, colon);
                string value = colon < 0 ? null : lines[k].Substring(colon + 2);

                if (key == "Request-Id" && value != null && msg.RequestId == null)
                    msg.RequestId = value;
                else if (key != "Content-Length" || length >= 0
                    || !Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out length))
                    throw new MooProtocolViolationException("invalid header line: '" + lines[k] + "'");
            }

            if (length < 0)
                throw new MooProtocolViolationException("message has no Content-Length");
            if (_head.Length + length > MaxMessageSize)
                throw new MooProtocolViolationException(string.Format("message of {0} bytes exceeds the limit of {1}", _head.Length + length, MaxMessageSize));

            _msg = msg;
            _body = new byte[length];
            _bodyfill = 0;
        }
    }
}
