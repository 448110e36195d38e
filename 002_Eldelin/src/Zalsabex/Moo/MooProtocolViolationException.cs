using System;

namespace Zalsabex.Moo {
    /// <summary>
    /// The peer broke the protocol (bad framing, a message over the size limit, an unknown verb or
    /// an unmatched reply); the connection ends.
    /// </summary>
    public class MooProtocolViolationException : Exception
    {
        public MooProtocolViolationException(string message) : base(message)
        {
        }
    }
}
