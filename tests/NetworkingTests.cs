/*
 * Checks IPAddresses and NetInfo against the fixed network of the test namespace: listing
 * interface addresses and subnets, choosing the local address that serves a client, reading the
 * ARP neighbour table and reporting a MAC address. The addresses and the eldelin0 device are
 * hard-coded, so these tests only pass inside that namespace.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Eldelin.Tests
{
    // In the test namespace the interfaces are lo and the veth ends 10.77.0.1/24 and 10.77.0.2/24.
    public class NetworkingTests
    {
        static readonly IPAddress One = IPAddress.Parse("10.77.0.1"), Two = IPAddress.Parse("10.77.0.2");

        [Fact]
        public void IPAddresses_ListTheInterfaces_AndFindTheOneOnAClientsSubnet()
        {
            // xUnit's Superset lets GetAll report more addresses, as long as all three are
            // present.
            Assert.Superset(new[] { IPAddress.Loopback, One, Two }.ToHashSet(), IPAddresses.GetAll().ToHashSet());
            var mask = IPAddress.Parse("255.255.255.0");
            Assert.Contains(Tuple.Create(One, mask), IPAddresses.GetSubNets());
            Assert.Contains(Tuple.Create(Two, mask), IPAddresses.GetSubNets());

            IPAddress local;
            // Our own address is answered with itself, whichever end comes first.
            foreach (var own in new[] { One, Two })
            {
                // Parsing the text again yields a separate IPAddress instance, so the lookup must
                // match by value rather than by reference.
                Assert.True(IPAddresses.TryGetLocalInterfaceAddress(IPAddress.Parse(own.ToString()), out local));
                Assert.Equal(own, local);
            }
            Assert.True(IPAddresses.TryGetLocalInterfaceAddress(IPAddress.Parse("10.77.0.77"), out local));
            Assert.Contains(local, new[] { One, Two });
            Assert.True(IPAddresses.TryGetLocalInterfaceAddress(IPAddress.Parse("127.0.0.5"), out local));
            Assert.Equal(IPAddress.Parse("127.0.0.5"), local);
            Assert.False(IPAddresses.TryGetLocalInterfaceAddress(IPAddress.Parse("192.0.2.1"), out local));
            Assert.Equal(IPAddress.Loopback, local);
        }

        [Fact]
        public void GetArpIPs_ListsANeighbourThatWasTalkedTo()
        {
            // Out of eldelin0 to the other end, so that the kernel asks for its hardware address.
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // The device name is passed as NUL-terminated ASCII bytes.
                s.SetRawSocketOption(1, 25, Encoding.ASCII.GetBytes("eldelin0\0")); // SO_BINDTODEVICE
                s.SendTo(new byte[1], new IPEndPoint(Two, 9));
            }
            // The neighbour entry appears some time after the send, so the table is polled for up
            // to 5 s.
            Assert.True(SpinWait.SpinUntil(() => IPAddresses.GetArpIPs().Contains(Two), 5000));
        }

        [Fact]
        public void GetPhysicalAddress_IsTheMacOfAnInterface()
        {
            // Each non-loopback MAC is formatted as lower-case two-digit hex bytes joined by ':',
            // the form GetPhysicalAddress must match.
            var macs = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(i => string.Join(":", i.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2"))));
            Assert.Contains(NetInfo.GetPhysicalAddress(), macs);
        }
    }
}
