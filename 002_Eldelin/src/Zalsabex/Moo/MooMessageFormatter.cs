using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zalsabex.Moo {
    /// <summary>
    /// Writes a message in the framing that MooMessageParser reads: the line "MOO/1 VERB NAME"
    /// (NAME left out when null), a "Request-Id: ID" line when there is an id, a
    /// "Content-Length: N" line, an empty line, then N body bytes. Lines end with '\n' and the
    /// text is UTF-8.
    /// </summary>
    public class MooMessageFormatter
    {
        private static readonly Encoding _utf8 = new UTF8Encoding(false, true);

        public MooMessageFormatter()
        {
            MaxMessageSize = int.MaxValue;
        }

        /// <summary>
        /// A message longer than this (header and body together) is refused.
        /// </summary>
        public int MaxMessageSize { get; set; }

        public void FormatMessage(MooMessage msg, Stream stream)
        {
            if (String.IsNullOrEmpty(msg.Verb) || msg.Verb.IndexOf(' ') >= 0 || msg.Verb.IndexOf('\n') >= 0)
                throw new ArgumentException("invalid verb: '" + msg.Verb + "'");
            _CheckLine(msg.Name, "name");
            _CheckLine(msg.RequestId, "request id");

            var body = msg.Body ?? new byte[0];
            var head = new StringBuilder();
            head.Append("MOO/1 ").Append(msg.Verb);
            if (msg.Name != null) head.Append(' ').Append(msg.Name);
            head.Append('\n');
            if (msg.RequestId != null) head.Append("Request-Id: ").Append(msg.RequestId).Append('\n');
            head.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\n\n");

            var headbytes = _utf8.GetBytes(head.ToString());
            if ((long)headbytes.Length + body.Length > MaxMessageSize)
                throw new MooProtocolViolationException(string.Format("message of {0} bytes exceeds the limit of {1}", (long)headbytes.Length + body.Length, MaxMessageSize));

            stream.Write(headbytes, 0, headbytes.Length);
            stream.Write(body, 0, body.Length);
        }

        private static void _CheckLine(string s, string what)
        {
            if (s != null && s.IndexOf('\n') >= 0)
                throw new ArgumentException(what + " must not hold a line break");
        }
    }
}
