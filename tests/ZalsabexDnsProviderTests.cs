using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Xunit;
using Zalsabex;

namespace Eldelin.Tests
{
    public class ZalsabexDnsProviderTests : IDisposable
    {
        const string ServersBit = "zalsabex.base.dns_public_servers";
        const string CacheBit = "zalsabex.base.enable_dns_cache";
        const string HostsName = "ws.audioscrobbler.com";

        readonly EldelinRegistry _saved = new EldelinRegistry("Core", "dns_last_known_good_v1");
        Process _dnsmasq;
        UdpClient _silent;

        public ZalsabexDnsProviderTests()
        {
            _saved.Delete();
            // No test ever reaches the four public servers: until a test starts dnsmasq, the
            // public servers are a loopback port where nothing listens.
            SetBit(ServersBit, "[\"127.0.0.1:" + FreeUdpPort() + "\"]");
        }

        public void Dispose()
        {
            StopDnsmasq();
            _silent?.Dispose();
            SetBit(ServersBit, null);
            SetBit(CacheBit, null);
            _saved.Delete();
        }

        // A host program gets its bits from the command line at start or from the bits server;
        // both end in Bit.Set (and Unset), which the tests call directly.
        internal static void SetBit(string name, string json)
        {
            TestBits.Set(name, json == null ? null : JSON.JsonDecode(json), unset: json == null);
        }

        internal static int FreeUdpPort()
        {
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        // Debian's dnsmasq on loopback answering as --address says (/name.test/ alone: no such
        // name); the public servers bit points at it. The free port can be taken by another test's
        // socket (UDP or TCP, dnsmasq binds both) before dnsmasq binds it, and dnsmasq then exits
        // at once: it gets a few other ports.
        int StartDnsmasq(string address)
        {
            for (int attempt = 1; ; attempt++)
            {
                int port = FreeUdpPort();
                var dnsmasq = _dnsmasq = Process.Start(new ProcessStartInfo("dnsmasq", "--no-daemon --port=" + port +
                    " --listen-address=127.0.0.1 --bind-interfaces --no-resolv --no-hosts --log-facility=-" +
                    " --address=" + address) { RedirectStandardError = true });
                var started = Task.Run(() =>
                {
                    string line;
                    while ((line = dnsmasq.StandardError.ReadLine()) != null)
                        if (line.Contains("started"))
                            return true;
                    return false;
                });
                if (started.Wait(5000) && started.Result)
                {
                    SetBit(ServersBit, "[\"127.0.0.1:" + port + "\"]");
                    return port;
                }
                StopDnsmasq();
                Assert.True(attempt < 3, "dnsmasq did not start");
            }
        }

        // The system resolver asks 127.0.0.1:53 (the namespace's resolv.conf) for names that are not
        // in the hosts file: a server there that never answers is a local resolver that hangs.
        void HangSystemResolver()
        {
            _silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        }

        void StopDnsmasq()
        {
            if (_dnsmasq == null)
                return;
            _dnsmasq.Kill();
            _dnsmasq.WaitForExit();
            _dnsmasq.Dispose();
            _dnsmasq = null;
        }

        [Fact]
        public async Task Query_ResolvesThroughTheSystemResolver_ThenFromItsCache()
        {
            var dns = new ZalsabexDnsProvider();

            var first = await dns.Query(HostsName);
            var again = await dns.Query(HostsName);

            Assert.True(first.IsSuccess);
            Assert.Equal(IPAddress.Loopback, first.Address);
            Assert.Equal("dotnet", first.Info);
            Assert.True(again.IsSuccess);
            Assert.Equal(IPAddress.Loopback, again.Address);
            Assert.Equal("memcache", again.Info);
        }

        [Fact]
        public async Task Query_AsksThePublicServers_AndFallsBackToTheLastKnownGoodAddress()
        {
            HangSystemResolver();
            StartDnsmasq("/name.test/10.77.0.2");
            var dns = new ZalsabexDnsProvider();
            var pub = await dns.Query("name.test");
            Assert.True(pub.IsSuccess);
            Assert.Equal(IPAddress.Parse("10.77.0.2"), pub.Address);
            Assert.StartsWith("dnsclient::127.0.0.1", pub.Info);

            // Both resolvers fail now (the local one hangs, the public one knows no such name): a
            // new provider answers from what the first one saved.
            StopDnsmasq();
            StartDnsmasq("/name.test/");
            var later = new ZalsabexDnsProvider();
            var kept = await later.Query("name.test");
            var unknown = await later.Query("other.test");

            Assert.True(kept.IsSuccess);
            Assert.Equal(IPAddress.Parse("10.77.0.2"), kept.Address);
            Assert.Equal("last_known_good", kept.Info);
            Assert.False(unknown.IsSuccess);
        }

        [Fact]
        public async Task Query_WaitsForThePublicServers_WhenTheSystemResolverFailsAtOnce()
        {
            // Nothing listens on 127.0.0.1:53, so the system resolver fails at once (a name no other
            // test asks for: the runtime queues lookups of one name behind the hung ones); the public
            // server answers through a relay that holds its answer back 100 ms.
            var dnsmasq = new IPEndPoint(IPAddress.Loopback, StartDnsmasq("/quick.test/10.77.0.2"));
            var relay = _silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            SetBit(ServersBit, "[\"" + relay.Client.LocalEndPoint + "\"]");
            _ = Task.Run(async () =>
            {
                var q = await relay.ReceiveAsync();
                using var up = new UdpClient();
                await up.SendAsync(q.Buffer, q.Buffer.Length, dnsmasq);
                var a = await up.ReceiveAsync();
                await Task.Delay(100);
                await relay.SendAsync(a.Buffer, a.Buffer.Length, q.RemoteEndPoint);
            });
            var r = await new ZalsabexDnsProvider().Query("quick.test");

            Assert.True(r.IsSuccess);
            Assert.Equal(IPAddress.Parse("10.77.0.2"), r.Address);
        }

        [Fact]
        public async Task Query_ConcurrentCallersShareOneLookup_AndCancellingEndsOnlyThatCaller()
        {
            HangSystemResolver();
            StartDnsmasq("/name.test/10.77.0.2");
            var dns = new ZalsabexDnsProvider();
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            var a = dns.Query("name.test", cancelled.Token);
            var b = dns.Query("name.test");
            var c = dns.Query("name.test");

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => a);
            Assert.Same(await b, await c);
            Assert.StartsWith("dnsclient::", (await b).Info);
        }

        [Fact]
        public async Task Query_FailsAtOnceWhenTheCacheBitIsOff()
        {
            SetBit(CacheBit, "false");
            var dns = new ZalsabexDnsProvider();

            var t = dns.Query(HostsName);

            Assert.True(t.IsCompleted);
            Assert.False((await t).IsSuccess);
        }

        [Fact]
        public async Task SavedAddresses_UnparsableOnesAreSkipped_AndUnreadableDataIsDeleted()
        {
            _saved.String = "{\"a.test\": \"not an address\", \"b.test\": \"10.77.0.3\"}";
            var dns = new ZalsabexDnsProvider();
            var skipped = await dns.Query("a.test");
            var kept = await dns.Query("b.test");

            Assert.False(skipped.IsSuccess);
            Assert.Equal(IPAddress.Parse("10.77.0.3"), kept.Address);
            Assert.Equal("last_known_good", kept.Info);

            _saved.String = "{\"a.test\": ";
            new ZalsabexDnsProvider();
            Assert.False(_saved.Exists);
        }
    }
}
