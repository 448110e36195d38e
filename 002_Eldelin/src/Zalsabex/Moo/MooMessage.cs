using System;

namespace Zalsabex.Moo {
    /// <summary>
    /// One Moo message: the verb (REQUEST, CONTINUE or COMPLETE), the request id that ties replies
    /// to their request, a name saying what is asked or answered, and the body bytes.
    /// </summary>
    public class MooMessage
    {
        public string Verb { get; set; }
        public string RequestId { get; set; }
        public string Name { get; set; }
        public byte[] Body { get; set; }
    }
}
