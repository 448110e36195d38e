using System;
using System.Threading.Tasks;

namespace Zalsabex.Moo {
    /// <summary>
    /// Carries whole messages both ways; ReceiveMessageAsync gives null at a clean end of stream.
    /// </summary>
    public interface MooTransport : IDisposable
    {
        DateTime LastActive { get; }
        Task SendMessageAsync(MooMessage msg);
        Task<MooMessage> ReceiveMessageAsync();
    }
}
