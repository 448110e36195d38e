/*
 * Checks multicast on a test network namespace. Two MulticastSocketReceiver instances share one
 * group and port and exchange datagrams, also after a new address appears on an interface. A
 * second Bind must not start overlapping receives on a socket. LogMessageReceiver is checked on
 * the log port: well-formed log packets raise LogMessageReceived, malformed ones are dropped, and
 * Start, Stop and Dispose are checked for order. The Ip helper changes interface addresses through
 * the ip tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Eldelin.Tests
{
    // Multicast goes out over eldelin0 (the namespace's route for 224.0.0.0/4) and loops back.
    public class MulticastTests
    {
        static void Ip(string args)
        {
            // Waiting for the tool to exit means the address change is made when Ip returns.
            using (var p = Process.Start("ip", args))
                p.WaitForExit();
        }

        [Fact]
        public void Send_ReachesTheOtherReceiver_AlsoAfterAnAddressChange()
        {
            var ep = new IPEndPoint(IPAddress.Parse("239.255.77.77"), ZalsabexDnsProviderTests.FreeUdpPort());
            var got = new List<string>();
            var changed = new ManualResetEventSlim();
            Action<NetworkReachability> onchange = r => changed.Set();
            using (var a = new MulticastSocketReceiver(ep))
            using (var b = new MulticastSocketReceiver(ep))
            {
                // Only b records, as sender address then text, so a datagram counts only once it
                // reaches the other receiver.
                b.Data += (s, from, buf, n) => { lock (got) got.Add(from.Address + " " + Encoding.UTF8.GetString(buf, 0, n)); };
                a.Bind();
                b.Bind();
                a.Send(Encoding.UTF8.GetBytes("one"));
                Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Any(g => g.EndsWith(" one")); }, 5000));
                lock (got)
                    Assert.Contains(IPAddress.Parse(got.First().Split(' ')[0]), IPAddresses.GetAll());

                // A new address on eldelin1 replaces 10.77.0.2 as that interface's address: both rebind,
                // and a sends from the new one too.
                NetworkReachability.Instance.ReachabilityChanged += onchange;
                try
                {
                    // After ReachabilityChanged is raised, the next datagram must carry the new
                    // address as its source.
                    Ip("addr add 10.77.0.3/24 dev eldelin1");
                    Assert.True(changed.Wait(5000));
                    Assert.Contains(IPAddress.Parse("10.77.0.3"), IPAddresses.GetAll());
                    a.Send(Encoding.UTF8.GetBytes("two"));
                    Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Contains("10.77.0.3 two"); }, 5000));
                }
                finally
                {
                    NetworkReachability.Instance.ReachabilityChanged -= onchange;
                    // The address is removed even when an assertion fails, so later tests find the
                    // namespace as before.
                    Ip("addr del 10.77.0.3/24 dev eldelin1");
                }
            }
        }

        [Fact]
        public void Bind_Again_StartsNoSecondReceiveOnASocket()
        {
            var ep = new IPEndPoint(IPAddress.Parse("239.255.77.78"), ZalsabexDnsProviderTests.FreeUdpPort());
            var gate = new object();
            var release = new ManualResetEventSlim();
            int inside = 0, overlaps = 0, n = 0;
            Socket first = null;
            using (var r = new MulticastSocketReceiver(ep))
            {
                // One receive is pending per socket, so the handlers of one socket never overlap.
                r.Data += (s, from, buf, len) =>
                {
                    // Only the first socket seen is counted. Inside counts the handlers running
                    // now, so an entry while it is above 0 is an overlap, and n counts all
                    // entries.
                    lock (gate) { if ((first = first ?? s) != s) return; if (inside++ > 0) overlaps++; n++; }
                    // Holds for up to half a second, so a second receive on that socket, if one
                    // were started, would run while this one waits.
                    release.Wait(500);
                    lock (gate) inside--;
                };
                r.Bind();
                r.Send(new byte[] { 1 });
                r.Send(new byte[] { 2 });
                Assert.True(SpinWait.SpinUntil(() => { lock (gate) return n > 0; }, 5000));
                // Again while that socket's first handler runs and more data waits for it.
                r.Bind();
                release.Set();
                // Once release is set the handlers return at once, and the test waits for at least
                // four counted runs on the first socket.
                Assert.True(SpinWait.SpinUntil(() => { lock (gate) return n >= 4; }, 5000));
            }
            lock (gate)
                Assert.Equal(0, overlaps);
        }

        static void SendLog(string xml)
        {
            using (var c = new UdpClient())
                c.Send(Encoding.UTF8.GetBytes(xml), new IPEndPoint(IPAddress.Parse("239.255.255.248"), 9002));
        }

        /// <summary>
        /// A well-formed log packet, with {0} replaced by the text.
        /// </summary>
        const string Good = "<cmd type=\"log\" level=\"3\" seq=\"7\" serial=\"S1\" assembly=\"App\" version=\"12\" sysversion=\"x\" source=\"src\">{0}</cmd>";

        [Fact]
        public void LogMessageReceiver_RaisesLogPackets_DropsMalformedOnes_AndFollowsStartStopDispose()
        {
            var got = new List<Tuple<LogMessage, IPAddress>>();
            Func<string, bool> wait = text => SpinWait.SpinUntil(() => { lock (got) return got.Any(m => m.Item1.Text == text); }, 5000);
            var r = new LogMessageReceiver();
            r.LogMessageReceived += (m, ip) => { lock (got) got.Add(Tuple.Create(m, ip)); };
            Assert.Throws<InvalidOperationException>(() => r.Stop());
            r.Start();
            Assert.Throws<InvalidOperationException>(() => r.Start());

            // Each of the next four is dropped: text that is not XML, a root other than cmd, a
            // type other than log, and a packet without a serial attribute.
            SendLog("not xml");
            SendLog("<log type=\"log\" level=\"3\" seq=\"1\" serial=\"S\" source=\"s\">bad</log>");
            SendLog("<cmd type=\"other\" level=\"3\" seq=\"1\" serial=\"S\" source=\"s\">bad</cmd>");
            SendLog("<cmd type=\"log\" level=\"3\" seq=\"1\" source=\"s\">bad</cmd>");
            SendLog(string.Format(Good, "hello"));
            Assert.True(wait("hello"));
            lock (got)
            {
                Assert.All(got, m => Assert.Equal("hello", m.Item1.Text));
                var msg = got[0].Item1;
                // Here level 3 reads as Warning, seq as an unsigned 7, version as the int 12, and
                // the non-numeric sysversion as 0.
                Assert.Equal(new object[] { LogLevel.Warning, 7u, "S1", "App", 12, 0, "src" },
                    new object[] { msg.Level, msg.SequenceNumber, msg.Serial, msg.Assembly, msg.Version, msg.SystemVersion, msg.Source });
                // The handler's second argument is the packet's source address.
                Assert.Equal(IPAddress.Parse("10.77.0.1"), got[0].Item2);
            }

            // Stopped, it raises nothing; started again, it receives again.
            r.Stop();
            SendLog(string.Format(Good, "stopped"));
            // Nothing can be awaited for a packet that should not arrive, so a fixed pause gives a
            // stray one time to show.
            Thread.Sleep(300);
            lock (got)
                Assert.DoesNotContain(got, m => m.Item1.Text == "stopped");
            r.Start();
            SendLog(string.Format(Good, "again"));
            Assert.True(wait("again"));

            r.Dispose();
            // Disposing twice does not throw.
            r.Dispose();
            // Start after Dispose throws, just as Stop did before the first Start.
            Assert.Throws<InvalidOperationException>(() => r.Start());
            // Disposed, it no longer holds the port.
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                s.Bind(new IPEndPoint(IPAddress.Any, 9002));
        }
    }
}
