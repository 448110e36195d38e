using System;

namespace Zalsabex.Moo {
    /// <summary>
    /// Gets each reply to a request; null means the connection ended before the request completed.
    /// </summary>
    public delegate void MooMessageDelegate(MooMessage msg);

    public delegate void MooRequestDelegate(MooRequestContext cx, MooMessage request);

    public delegate void MooDisconnectedDelegate(MooDisconnectReason reason);
}
