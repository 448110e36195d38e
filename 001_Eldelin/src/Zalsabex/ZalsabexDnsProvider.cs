/*
 * Resolves a hostname to one IP address by racing the system resolver against a DnsClient lookup
 * on public servers, backed by an in-memory cache and a last-known-good map stored in the
 * registry. Query shares one running QueryCached task among concurrent callers for the same host
 * and gives each caller its own cancellable task. QueryCached checks the memory cache, then calls
 * QueryUncached; on success it updates both caches, and on failure it falls back to the
 * last-known-good address. QueryUncached starts the system lookup at once and holds the public
 * lookup back for 500 ms unless many local failures were recorded recently. After construction,
 * the dictionaries and the failure queue are read and written under the single _lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Threading;
using System.Diagnostics;
using DnsClient;
using DnsClient.Protocol;
using static Base.EasyHttp;
using Base;

namespace Zalsabex
{
    public class ZalsabexDnsProvider : IDnsProvider
    {
        private static readonly Eldelin.Logger Log = new Eldelin.Logger("roondns", "roondnsdebug", "zalsabex.debug.roondns");
        /// <summary>
        /// Used as the expiry of system-resolver answers and as the LookupClient's minimum cache
        /// time.
        /// </summary>
        private static readonly TimeSpan MinTTL = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Caps both the wait on the system resolver and each DnsClient query.
        /// </summary>
        private static readonly TimeSpan DnsQueryTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Cached answer for one hostname; it is used only while DateTime.UtcNow is earlier than
        /// Expiration.
        /// </summary>
        class CacheEntry
        {
            public IPAddress Address { get; set; }
            public DateTime Expiration { get; set; }
        }

        /// <summary>
        /// The servers that the bit lists (each "ip[:port]", port 53 when none is given), else the
        /// four public servers.
        /// </summary>
        private static NameServer[] PublicNameServers(Eldelin.Bit servers)
        {
            var l = new List<NameServer>();
            JList list = servers.GetJList(null);
            // When the bit holds a list, only its entries are used and the four defaults are not
            // added, so a present but empty list gives an empty array.
            if (list != null)
            {
                foreach (string s in list)
                {
                    IPEndPoint ep = IPEndPoint.Parse(s);
                    // For an entry without ":port", IPEndPoint.Parse yields port 0, which is
                    // replaced by NameServer.DefaultPort (53).
                    l.Add(new NameServer(ep.Address, ep.Port == 0 ? NameServer.DefaultPort : ep.Port));
                }
                return l.ToArray();
            }
            l.Add(NameServer.GooglePublicDns);
            l.Add(NameServer.GooglePublicDns2);
            l.Add(NameServer.Cloudflare);
            l.Add(NameServer.Cloudflare2);
            return l.ToArray();
        }

        private readonly object _lock;
        private readonly Eldelin.Bit _bit_enable_dns_cache;
        private readonly Eldelin.Bit _bit_skip_public_dns_delay_if_local_is_bad;
        private readonly Eldelin.EldelinRegistry _reg_last_known_good;
        /// <summary>
        /// Maps each hostname to its running QueryCached task; a continuation set up in Query
        /// removes the entry when that task ends.
        /// </summary>
        private readonly Dictionary<string, Task<DnsResult>> _in_progress_queries = new Dictionary<string, Task<DnsResult>>();
        /// <summary>
        /// Last successful address per hostname, saved to the registry as JSON and used when a
        /// fresh lookup fails; the code here never expires these entries.
        /// </summary>
        private readonly Dictionary<string, IPAddress> _last_known_good = new Dictionary<string, IPAddress>();
        private readonly Dictionary<string, CacheEntry> _cache = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Times when the public lookup succeeded but the local one did not; the queue holds at
        /// most 20 entries, and the oldest is dropped first.
        /// </summary>
        private readonly Queue<DateTime> _localfailures = new Queue<DateTime>();
        private readonly LookupClient _publicLookup;
        private Eldelin.Bit _bit_dns_enable_ipv4_preference;
        private Eldelin.Bit _bit_dns_enable_ipv4_preference_dotnet;

        public ZalsabexDnsProvider()
        {
            _lock = new object();
            _bit_enable_dns_cache = Eldelin.Bits.Get("zalsabex.base.enable_dns_cache");
            _bit_skip_public_dns_delay_if_local_is_bad = Eldelin.Bits.Get("zalsabex.base.dns_skip_public_delay_if_local_is_bad");
            _reg_last_known_good = new Eldelin.EldelinRegistry("Core", "dns_last_known_good_v1");

            _bit_dns_enable_ipv4_preference = Eldelin.Bits.Get("zalsabex.base.dns_enable_ipv4_preference");
            _bit_dns_enable_ipv4_preference_dotnet = Eldelin.Bits.Get("zalsabex.base.dns_enable_ipv4_preference_dotnet");
            // The server list is read from the bit once, here, so later changes to that bit do not
            // affect this client.
            _publicLookup = new LookupClient(new LookupClientOptions(PublicNameServers(Eldelin.Bits.Get("zalsabex.base.dns_public_servers"))) { Timeout = DnsQueryTimeout, MinimumCacheTimeout = MinTTL });

            try
            {
                if (_reg_last_known_good.Exists)
                {
                    // Expects a JSON object that maps hostname to address text, and address values
                    // that do not parse are skipped. If the decoded value is not a JDictionary,
                    // `as` gives null and the foreach throws, which the catch below handles.
                    foreach (var kv in (Base.JSON.JsonDecode(_reg_last_known_good.String) as Base.JDictionary))
                    {
                        IPAddress addr;
                        if (IPAddress.TryParse((string)kv.Value, out addr))
                            _last_known_good[kv.Key] = addr;
                    }
                    Log.WriteTrace(string.Format("loaded {0} last-known-good entries", _last_known_good.Count));
                }
            }
            catch (Exception ex)
            {
                Log.WriteWarning("failed to load last-known-good cache: " + ex.Message);
                // Dropping the stored value stops a bad value from failing again on every start;
                // entries already loaded before the throw stay in memory.
                _reg_last_known_good.Delete();
            }
        }

        private void FlushLastKnownGood()
        {
            // The snapshot is taken under _lock and serialized afterwards. QueryCached calls this
            // while it already holds _lock, which works because Monitor locks are reentrant, so in
            // that case the registry write also runs under the lock.
            var d = new JDictionary();
            lock (_lock)
            {
                foreach (var kv in _last_known_good)
                    d[kv.Key] = kv.Value.ToString();
                Log.WriteTrace(string.Format("flushed {0} last-known-good entries", d.Count));
            }
            _reg_last_known_good.String = Base.JSON.JsonEncode(d);
        }

        public Task<DnsResult> Query(string hostname, CancellationToken canceltoken = default(CancellationToken))
        {
            if (!_bit_enable_dns_cache.GetBool(true))
                return Task.FromResult(DnsResult.Failure);

            Stopwatch sw = Stopwatch.StartNew();

            var tcs = new TaskCompletionSource<DnsResult>();
            // The token completes only this caller's task. The shared query keeps running for the
            // other callers and still fills the caches.
            var registration = canceltoken.Register(() => tcs.TrySetCanceled());

            Task<DnsResult> query;
            lock (_lock)
            {
                if (!_in_progress_queries.TryGetValue(hostname, out query) || query.IsCompleted)
                {
                    // Concurrent callers for the same hostname share one in-flight task, so only
                    // one lookup runs at a time per host. A lookup that has ended (its entry not
                    // yet removed) is not shared: a later caller asks the cache.
                    query = _in_progress_queries[hostname] = QueryCached(hostname);
                    // The removal checks identity so that an older task's continuation cannot
                    // remove a newer task stored later under the same hostname.
                    query.ContinueWith(_ =>
                    {
                        lock (_lock)
                        {
                            Task<DnsResult> find_query;
                            if (_in_progress_queries.TryGetValue(hostname, out find_query))
                                if (find_query == query)
                                    _in_progress_queries.Remove(hostname);
                        }
                    });
                }
            }

            // Copies the shared task's outcome to this caller's task. TrySet* is used because a
            // cancellation may already have completed tcs. The elapsed time logged includes any
            // time spent waiting on a task another caller started.
            query.ContinueWith(_ =>
            {
                registration.Dispose();
                if (query.Status == TaskStatus.RanToCompletion)
                {
                    DnsResult result = query.Result;
                    if (result.IsSuccess)
                        Log.WriteDebug(string.Format("{0} => {1} using {2} in {3}ms", hostname, result.Address, result.Info, sw.ElapsedMilliseconds));
                    else
                        Log.WriteDebug(string.Format("{0} => failure in {1}ms", hostname, sw.ElapsedMilliseconds));
                    tcs.TrySetResult(result);
                }
                else if (query.IsCanceled)
                    tcs.TrySetCanceled();
                else if (query.IsFaulted)
                    tcs.TrySetException(query.Exception);
            });
            return tcs.Task;
        }

        public async Task<DnsResult> QueryCached(string hostname)
        {
            lock (_lock)
            {
                CacheEntry entry;
                // A memory-cache hit returns without touching the last-known-good map or starting
                // any lookup.
                if (_cache.TryGetValue(hostname, out entry) && DateTime.UtcNow < entry.Expiration)
                {
                    return new DnsResult { IsSuccess = true, Address = entry.Address, Info = "memcache", Expiration = DateTime.UtcNow };
                }
            }

            DnsResult result = await QueryUncached(hostname);

            lock (_lock)
            {
                if (result.IsSuccess)
                {
                    // Expiry comes from the lookup: a public answer with TTL 300 is cached for 300
                    // seconds, and a system-resolver answer for MinTTL.
                    _cache[hostname] = new CacheEntry { Address = result.Address, Expiration = result.Expiration };

                    IPAddress cur;
                    // The registry is written only when the address is new or has changed, so
                    // repeated identical answers cause no writes.
                    if (!_last_known_good.TryGetValue(hostname, out cur) || !cur.Equals(result.Address))
                    {
                        _last_known_good[hostname] = result.Address;
                        // flush here - saving to last-known-good is a critical rollback scenario and we cannot afford to miss it 
                        FlushLastKnownGood();
                    }

                    return result;
                }
                else
                {
                    IPAddress address;
                    // A host that once resolved still gets a successful result after a failed
                    // lookup. This fallback is not put in _cache, so the next call tries a fresh
                    // lookup again.
                    if (_last_known_good.TryGetValue(hostname, out address))
                    {
                        return new DnsResult { IsSuccess = true, Address = address, Info = "last_known_good", Expiration = DateTime.UtcNow };
                    }
                }
            }

            return result;
        }


        async Task<DnsResult> QueryPublic(string hostname)
        {
            // A failed query makes this task faulted rather than returning Failure; QueryUncached
            // checks Status, so it treats that as no answer.
            IDnsQueryResponse res = await _publicLookup.QueryAsync(hostname, QueryType.A);

            var r = _bit_dns_enable_ipv4_preference.GetBool(true) ? res.Answers.ARecords().FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? res.Answers.ARecords().FirstOrDefault() : res.Answers.ARecords().FirstOrDefault();
            var address = r?.Address;
            if (address != null)
            {
                return new DnsResult
                {
                    IsSuccess = true,
                    Address = address,
                    Info = string.Format("dnsclient::{0}", res.NameServer),
                    Expiration = DateTime.UtcNow + TimeSpan.FromSeconds(r.TimeToLive)
                };
            }

            return DnsResult.Failure;
        }

        async Task<DnsResult> QueryDotNet(string hostname)
        {
            // After the timeout, GetHostEntryAsync keeps running but its result is ignored. If it
            // faulted in time, IsCompleted is true and .Result throws, which faults this task.
            var timeout = Task.Delay(DnsQueryTimeout);
            var gethostentrytask = Dns.GetHostEntryAsync(hostname);
            await Task.WhenAny(timeout, gethostentrytask);

            if (gethostentrytask.IsCompleted)
            {
                IPHostEntry result = gethostentrytask.Result;

                if (result.AddressList.Length > 0)
                {
                    if (_bit_dns_enable_ipv4_preference_dotnet.GetBool(true))
                    {
                        // For an address list of one IPv6 and then one IPv4 address, the IPv4
                        // address is chosen; if every address is IPv6, the first one is used.
                        var ipv4addr = result.AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? result.AddressList.FirstOrDefault();
                        return new DnsResult { IsSuccess = true, Address = ipv4addr, Info = "dotnet", Expiration = DateTime.UtcNow + MinTTL };
                    }

                    return new DnsResult { IsSuccess = true, Address = result.AddressList[0], Info = "dotnet", Expiration = DateTime.UtcNow + MinTTL };
                }
            }

            return DnsResult.Failure;
        }

        async Task<DnsResult> QueryUncached(string hostname)
        {
            try
            {
                var dotnettask = QueryDotNet(hostname);

                async Task<DnsResult> QueryPublicNormalized()
                {
                    // if local resolver is actively failing recently, skip the delay
                    bool dodelay = false;
                    if (_bit_skip_public_dns_delay_if_local_is_bad.GetBool(true))
                    {
                        lock (_lock)
                        {
                            var thresh = DateTime.UtcNow - TimeSpan.FromMinutes(10);
                            // With 10 failure times newer than ten minutes the count is 10, which
                            // is not below 10, so the delay is skipped; with 9 the delay still
                            // applies.
                            dodelay = _localfailures.Count(x => x > thresh) < 10;
                            if (!dodelay)
                                Log.WriteDebug("skipping public dns delay for " + hostname + " because local is bad");
                        }
                    }
                    else
                    {
                        dodelay = true;
                    }
                    if (dodelay)
                        await Task.WhenAny(Task.Delay(500), dotnettask);

                    // If the local lookup has already succeeded, no public query is sent. This
                    // Failure never reaches the caller in that case, because the local result is
                    // checked first further down.
                    if (dotnettask.Status == TaskStatus.RanToCompletion && dotnettask.Result.IsSuccess)
                        return DnsResult.Failure;

                    return await QueryPublic(hostname);
                }

                var publictask = QueryPublicNormalized();
                // This waits for whichever lookup finishes first, and for the other one too when
                // the first did not succeed. If both are done and both succeeded, the local answer
                // below takes priority.
                var first = await Task.WhenAny(dotnettask, publictask);
                // For example, if the local lookup fails after 50 ms, the code then waits for the
                // public lookup to finish before choosing a result.
                if (!(first.Status == TaskStatus.RanToCompletion && first.Result.IsSuccess))
                    await Task.WhenAny(first == dotnettask ? publictask : dotnettask);

                // A local failure is recorded only after both lookups settle, and only if public
                // succeeded while local did not. Running this as a continuation means the caller
                // never waits for the slower lookup once the faster one has succeeded.
                Task.WhenAll(dotnettask, publictask).ContinueWith((x) => 
				{
					var dotnetlocalsuccess = dotnettask.Status == TaskStatus.RanToCompletion && dotnettask.Result.IsSuccess;

					if (publictask.Status == TaskStatus.RanToCompletion && publictask.Result.IsSuccess && !dotnetlocalsuccess)
					{
						lock (_lock)
						{
							Log.WriteDebug("local dns failure for " + hostname);
							_localfailures.Enqueue(DateTime.UtcNow);
							// Keeps the queue at 20 entries, which is more than the threshold of
							// 10 checked above.
							if (_localfailures.Count > 20)
								_localfailures.Dequeue();
						}
					}
				}).Forget();
                // A local success is preferred even when the public lookup also succeeded.
                if (dotnettask.Status == TaskStatus.RanToCompletion && dotnettask.Result.IsSuccess)
                {
                    return await dotnettask;
                }

                // Reached when the public lookup won first; the local task may still be running at
                // this point and is then ignored.
                if (publictask.Status == TaskStatus.RanToCompletion && publictask.Result.IsSuccess)
                {
                    return await publictask;
                }

                // Both lookups failed or faulted; QueryCached may still return a last-known-good
                // address.
                return DnsResult.Failure;
            }
            catch (Exception ex)
            {
                // Handles exceptions thrown outside the two tasks and returns Failure, so
                // QueryCached's fallback still applies.
                Log.WriteWarning(string.Format("error: {0}", ex));
                return DnsResult.Failure;
            }
        }
    }
}
