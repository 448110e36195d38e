/*
 * Exercises the SOOD Connection on the test namespace's network. One test has an instance query
 * another and get the answer back with the sender's address, one disposes without opened sockets,
 * and one checks that the -disablesood flags each leave out multicast, broadcast or the user-IP
 * scan. The flags test re-initialises EldelinCommandLine before each send and expects each send to
 * follow the flag in force at that moment, and Dispose clears the command line afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Eldelin.SOOD;
using Xunit;

namespace Eldelin.Tests
{
    public class SoodTests : IDisposable
    {
        public void Dispose()
        {
            EldelinCommandLine.Init(new string[0]);
        }

        [Fact]
        public void Query_ReachesTheOtherInstance_WhoseResponseComesBackWithItsAddress()
        {
            // The answer mixes a non-ASCII name, an empty value and a null value, and all three
            // must come back unchanged.
            var answer = new Dictionary<string, string> { { "name", "Zoë ✓" }, { "empty", "" }, { "none", null } };
            var asked = new List<string>();
            Tuple<IPAddress, Dictionary<string, string>> got = null;
            using (var a = new Connection())
            using (var b = new Connection())
            {
                // The handler records the query under a lock and replies through the respond
                // callback it is given.
                b.MessageReceived += (ip, p, respond) => { lock (asked) asked.Add(p["q"]); respond(answer); };
                b.Init();
                // The ?? operator keeps only the first reply that arrives.
                a.SendMessage(new Dictionary<string, string> { { "q", "who" } }, (ip, p) => got = got ?? Tuple.Create(ip, p));
                Assert.True(SpinWait.SpinUntil(() => got != null, 5000));
            }
            // Both instances run on this host, so the reply's address must be one of the host's
            // own addresses.
            Assert.Contains(got.Item1, IPAddresses.GetAll());
            // What Utils.Build wrote, ev_read read back, with the transaction id taken out.
            Assert.Equal(answer, got.Item2);
            lock (asked)
                Assert.Equal(new[] { "who" }, asked);
        }

        [Fact]
        public void Dispose_WithoutOpenedSockets_DoesNotThrow()
        {
            // Dispose before Init must not throw, and neither may Init followed by Dispose under
            // -disablesood.
            new Connection().Dispose();
            EldelinCommandLine.Init(new[] { "-disablesood" });
            using (var a = new Connection())
                a.Init();
        }

        static UdpClient Listen(string addr)
        {
            var c = new UdpClient();
            // ReuseAddress lets each listener share port 9003 with the Connection's own sockets.
            c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            c.Client.Bind(new IPEndPoint(IPAddress.Parse(addr), 9003));
            return c;
        }

        [Fact]
        public void DisableFlags_LeaveOutMulticastBroadcastOrTheScan_AndScanningStillEnds()
        {
            var flags = new[] { "", "-disablesoodmulticast", "-disablesoodbroadcast", "-disablesoodscan", "-disablesood" };
            var done = new List<string>();
            // The group, the veth subnet's broadcast address, and a user IP that only the scan sends to.
            var at = new Dictionary<string, UdpClient> { { "m", Listen("239.255.90.90") }, { "b", Listen("10.77.0.255") }, { "u", Listen("127.0.0.2") } };
            // Only the multicast listener joins the group; the other two receive the broadcast and
            // the unicast scan.
            at["m"].JoinMulticastGroup(IPAddress.Parse("239.255.90.90"));
            using (var a = new Connection())
            {
                a.Init();
                a.AddUserIP(IPAddress.Parse("127.0.0.2"));
                foreach (var f in flags)
                {
                    EldelinCommandLine.Init(new[] { f });
                    // Each send's done callback records its flag once sending for that message
                    // ends.
                    a.SendMessage(new Dictionary<string, string> { { "flag", "[" + f + "]" } }, null, () => { lock (done) done.Add(f); });
                }
                // Right after the loop only the -disablesood send has finished, because it
                // completes at once. The others must finish within 10 s.
                lock (done)
                    Assert.Equal(new[] { "-disablesood" }, done);
                Assert.True(SpinWait.SpinUntil(() => { lock (done) return done.Count == flags.Length; }, 10000));
            }

            var seen = new SortedSet<string>();
            foreach (var kv in at)
                using (var c = kv.Value)
                    while (c.Available > 0)
                    {
                        var ep = new IPEndPoint(0, 0);
                        string s = Encoding.UTF8.GetString(c.Receive(ref ep));
                        // Leave out the copies that an instance passes on to loopback.
                        if (!s.Contains("_replyaddr"))
                            seen.UnionWith(flags.Where(f => s.Contains("[" + f + "]")).Select(f => kv.Key + f));
                    }
            // Multicast reaches m unless -disablesoodmulticast or -disablesood is set, and the
            // scan reaches u unless -disablesoodscan or -disablesood is set. The veth broadcast
            // address b is reached only with no flag or with -disablesoodmulticast, so both
            // -disablesoodbroadcast and -disablesoodscan keep messages from it.
            Assert.Equal(new SortedSet<string> { "m", "m-disablesoodbroadcast", "m-disablesoodscan", "b", "b-disablesoodmulticast",
                "u", "u-disablesoodmulticast", "u-disablesoodbroadcast" }, seen);
        }
    }
}
