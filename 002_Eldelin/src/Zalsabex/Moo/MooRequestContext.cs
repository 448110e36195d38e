using System;

namespace Zalsabex.Moo {
    /// <summary>
    /// Handed to the receiver of a request: it answers with any number of Continue calls and
    /// one Complete, and hears through Disconnected when the connection ends first.
    /// </summary>
    public interface MooRequestContext
    {
        void Continue(MooMessage msg);
        void Complete(MooMessage msg);
        event MooDisconnectedDelegate Disconnected;
    }
}
