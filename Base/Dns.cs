using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
    /// <summary>
    /// Resolves a host name to one address.
    /// </summary>
    public interface IDnsProvider
    {
        Task<DnsResult> Query(string hostname, CancellationToken canceltoken = default(CancellationToken));
    }

    public class DnsResult
    {
        /// <summary>
        /// The shared result of a lookup that found nothing.
        /// </summary>
        public static readonly DnsResult Failure = new DnsResult();

        public bool IsSuccess { get; set; }

        public IPAddress Address { get; set; }

        /// <summary>
        /// Where the answer came from, e.g. "memcache" or "dotnet".
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// UTC time after which the answer should be looked up again.
        /// </summary>
        public DateTime Expiration { get; set; }
    }
}
