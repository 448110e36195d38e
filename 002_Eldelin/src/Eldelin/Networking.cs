/*
 * Reports this machine's IPv4 interface addresses, subnet masks and ARP-table addresses, and picks
 * which local address shares a subnet with a given client. NetworkInterfaceIsValid is the single
 * filter used by the static constructor, GetSubNets and GetAll, so each of them sees the same
 * interfaces. TryGetLocalInterfaceAddress builds on GetSubNets. The ARP list and the MAC address
 * come from the native dalrivik library through buffers or pointers that the managed side frees.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Eldelin
{
	public class IPAddresses {
		const string LibraryName = "dalrivik";

		[DllImport (LibraryName)]
		static extern int unix_get_ips_with_netmasks(IntPtr outbuf);

		[DllImport (LibraryName)]
		static extern int osx_get_arp_ips(IntPtr outbuf);

		/// <summary>
		/// An interface passes only if it supports IPv4, is Up and has at least one InterNetwork
		/// unicast address; when there are several, the last one in the list is kept. whynotvalid
		/// holds a short reason used only in trace output.
		/// </summary>
		static bool NetworkInterfaceIsValid(NetworkInterface iface, out UnicastIPAddressInformation addr, out string whynotvalid) {
			whynotvalid = "";
			addr = null;
			var ipprops = iface.GetIPProperties();
			if (!iface.Supports (NetworkInterfaceComponent.IPv4)) {
				whynotvalid = "no ipv4";
				return false;
			}
			if (OperationalStatus.Up != iface.OperationalStatus) {
				whynotvalid = "not up";
				return false;
			}

			foreach (UnicastIPAddressInformation addrinfo in ipprops.UnicastAddresses) {
				if (addrinfo.Address.AddressFamily == AddressFamily.InterNetwork) {
					addr = addrinfo;
				}
			}

			if (null == addr) {
				whynotvalid = "no unicast addr found";
			}

			return null != addr;
		}

		/// <summary>
		/// Runs once, before the first use of the class, and only traces which interfaces pass or
		/// are skipped; any exception is swallowed so type initialization never fails.
		/// </summary>
		static IPAddresses() {
			try {
				NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();
				Base.Log.WriteTrace("[ipaddresses] enumerating addresses");
				foreach (NetworkInterface iface in ifaces)
				{
					UnicastIPAddressInformation addrinfo;
					string reason;
					if (!NetworkInterfaceIsValid(iface, out addrinfo, out reason)) {
						Base.Log.WriteTrace("[ipaddresses]    SKIPPED " + iface.Name + ": " + reason);
						continue;
					}

					Base.Log.WriteTrace(string.Format("[ipaddresses]    FOUND   {0} {1}", iface.Name, addrinfo.Address));
				}


			} catch {
				//we don't want to die just because enumerating addresses fails.
			}
		}

		/// <summary>
		/// Each tuple pairs an interface's IPv4 address with its mask. An empty or null interface
		/// list gives an empty array.
		/// </summary>
		public static Tuple<IPAddress, IPAddress>[] GetSubNets()
		{
			var tuples = new List<Tuple<IPAddress, IPAddress>>();
			NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();
			if (null == ifaces || 1 > ifaces.Length) {
				return tuples.ToArray();
			}

			foreach (NetworkInterface iface in ifaces)
			{
				UnicastIPAddressInformation addrinfo;
				string reason;
				if (!NetworkInterfaceIsValid(iface, out addrinfo, out reason)) {
					continue;
				}

				tuples.Add(Tuple.Create(addrinfo.Address, addrinfo.IPv4Mask));
			}

			return tuples.ToArray();
		}
		
		/// <summary>
		/// Same filter as GetSubNets, but keeps only the addresses.
		/// </summary>
		public static IPAddress[] GetAll() {
			var addrs = new List<IPAddress>();
			NetworkInterface[] allinterfaces = NetworkInterface.GetAllNetworkInterfaces();
			if (null == allinterfaces || 1 > allinterfaces.Length) {
				return addrs.ToArray();
			}
			foreach (NetworkInterface iface in allinterfaces)
			{
				UnicastIPAddressInformation addrinfo;
				string reason;
				if (!NetworkInterfaceIsValid(iface, out addrinfo, out reason)) {
					continue;
				}

				addrs.Add(addrinfo.Address);
			}

			return addrs.ToArray();
		}

		/// <summary>
		/// The HashSet drops duplicate entries that the native ARP call may return.
		/// </summary>
		public static IPAddress[] GetArpIPs() {
			var addrs = new HashSet<IPAddress>();

			// The native call fills this buffer with 4-byte IPv4 entries and returns how many it
			// wrote.
			IntPtr buf = Marshal.AllocHGlobal(1000*4); //room for 1000 addresses
			int count = osx_get_arp_ips(buf);
			int i = 0;
			int c = 0;
			while (c++ < count) {
				long addr = 0;
				// Byte 0 goes into the lowest bits, and IPAddress(long) treats those as the first
				// octet: buffer bytes 10,0,0,1 give 0x0100000A, which is 10.0.0.1. The uint casts
				// stop a shifted byte of 128 or more from sign-extending into the long.
				addr |= Marshal.ReadByte(buf, i++);
				addr |= (uint)(Marshal.ReadByte(buf, i++) << 8);
				addr |= (uint)(Marshal.ReadByte(buf, i++) << 16);
				addr |= (uint)(Marshal.ReadByte(buf, i++) << 24);
				addrs.Add(new IPAddress(addr));

			}
			Marshal.FreeHGlobal(buf);

			return addrs.ToArray();
		}

		/// <summary>
		/// On a false return, local_iface stays Loopback. A loopback client gets itself back, so it
		/// maps to the loopback interface.
		/// </summary>
		public static bool TryGetLocalInterfaceAddress(IPAddress clientip, out IPAddress local_iface) {
			local_iface = IPAddress.Loopback;
			if (IPAddress.IsLoopback(clientip)) {
				local_iface = clientip;
				return true;
			}

			// First loop through the list of IP addresses and see if the one the client
			// says it's using belongs to us. If so, use that address
			var subnets = GetSubNets();
			foreach (var subnet in subnets) {
				if (subnet.Item1.Equals(clientip)) {
					local_iface = clientip;
					return true;
				}
			}

			// then compare it to our list of subnets the other way around until we get a match
			foreach (var subnet in subnets) {
				var ourip = subnet.Item1;
				var mask = subnet.Item2.GetAddressBytes();
				var sub_net = ourip.GetAddressBytes();
				for (int i = 0; i < sub_net.Length; i++)
					sub_net[i] = (byte)(mask[i] & sub_net[i]);

				// An IPv6 client has 16 bytes against the 4-byte IPv4 mask, so this length check
				// also keeps mask[i] in range.
				var client_net = clientip.GetAddressBytes();
				//NOTE: i suppose this can't happen, but someone fuzzing could try it, so we'll check it
				if (client_net.Length != sub_net.Length)
					continue;  //skip to the next interface

				for (int i = 0; i < client_net.Length; i++)
					client_net[i] = (byte)(mask[i] & client_net[i]);

				var client_sn_ip = new IPAddress(client_net);
				var our_sn_ip = new IPAddress(sub_net);
				if (client_sn_ip.Equals(our_sn_ip)) {
					local_iface = ourip;
					return true;
				}
			}
			return false;
		}
	}

	public class NetInfo {
		const string LibraryName = "dalrivik";

		[DllImport (LibraryName)]
		static extern IntPtr osx_get_mac_address();

		/// <summary>
		/// Returns null when the native call gives no pointer; otherwise the ANSI string is copied
		/// into managed memory before the native buffer is freed.
		/// </summary>
		public static string GetPhysicalAddress() {
			var addr_ptr = osx_get_mac_address();

			if (IntPtr.Zero == addr_ptr) {
				return null;
			}

			var addr_str = Marshal.PtrToStringAnsi(addr_ptr);
			Marshal.FreeHGlobal(addr_ptr);
			return addr_str;
		}
	}
}
