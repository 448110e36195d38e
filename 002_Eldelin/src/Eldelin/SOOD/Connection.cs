/*
 * Runs a UDP discovery exchange. SendMessage encodes a key/value map as a query and sends it to a
 * multicast group on every local IPv4 interface. It also sends it to each subnet broadcast address
 * and to addresses from GetArpIPs or added by AddUserIP, then routes replies to a per-query
 * callback by transaction id. Every socket's Reader feeds ev_read, which checks the header, parses
 * the map, and either hands a reply to its waiting transaction or raises MessageReceived with a
 * callback that answers the sender. All socket and transaction state lives in one lazily created
 * instance guarded by _lock, and InitSocket only builds missing sockets, so it is called before
 * sends, after read failures and after network changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Eldelin.Broker.Library;
using Eldelin;

namespace Eldelin.SOOD
{
    public class Connection : IDisposable
    {
        /// <summary>
        /// The handler receives the sender address, the parsed parameters with _tid removed, and a
        /// callback that sends a reply map back to the sender under the same transaction id.
        /// </summary>
        public delegate void MessageReceivedDelegate(IPAddress ip, Dictionary<string, string> p, Action<Dictionary<string, string>> RespondCallback);
        public event MessageReceivedDelegate MessageReceived;
        static Logger Log = new Logger("SOOD", bit:"zalsabex.debug.sood_debug", debugflags: new[] { "soodtrace", "sooddebug" });
        static object _singletonlock = new object();
        /// <summary>
        /// Holds every pending timer from AddTimer until it fires, so an otherwise unreferenced
        /// Timer is not collected before its callback runs.
        /// </summary>
        static HashSet<Timer> timers = new HashSet<Timer>();

        /// <summary>
        /// Multicast group that every query is sent to and that every per-interface receive socket
        /// joins.
        /// </summary>
        const string SOOD_MULTICAST_IP_ADDRESS = "239.255.90.90";
        /// <summary>
        /// Destination port of every query and the port the receive sockets try to bind.
        /// </summary>
        const int SOOD_PORT = ZalsabexPorts.SOOD;

        /// <summary>
        /// Socket set for one local address: a receive socket joined to the multicast group and a
        /// send socket whose reader also picks up replies arriving at its own port. The _unicast
        /// instance uses IPAddress.Any and carries unicast and broadcast traffic.
        /// </summary>
        class Interface
        {
            public IPAddress ipaddress;

            public Socket recv_socket;
            public Reader recv_reader;

            public Socket send_socket;
            public Reader send_reader;
        };
        /// <summary>
        /// Entry in _responses. Outgoing queries store a ResponseCallback; incoming queries are
        /// stored without one, only so duplicates can be dropped.
        /// </summary>
        class Transaction
        {
            public DateTime Time;
            public Guid TransactionId;
            public Action<IPAddress, Dictionary<string, string>> ResponseCallback;
        }

        private static Connection _instance;
        /// <summary>
        /// Extra destinations from AddUserIP; each SendMessage sends its query to each of them
        /// directly.
        /// </summary>
        HashSet<IPAddress> _userips = new HashSet<IPAddress>();
        /// <summary>
        /// Keyed by transaction id and shared by outgoing queries waiting for replies and by
        /// incoming queries held for duplicate detection.
        /// </summary>
        private Dictionary<Guid, Transaction> _responses = new Dictionary<Guid, Transaction>();
        Connection.Interface _unicast;

        /// <summary>
        /// Runs an endless receive loop on one socket: each completed receive goes to the callback
        /// and a new receive starts. On the first failure it calls the callback once with a null
        /// endpoint and a count of 0, then drops the callback so the loop stops.
        /// </summary>
        class Reader
        {
            private Socket _sock;
            private ReadCallback _callback;
            /// <summary>
            /// One buffer reused for every receive, so the callback must finish with the bytes
            /// before it returns.
            /// </summary>
            byte[] _buffer = new byte[32768];
            public delegate void ReadCallback(Socket s, IPEndPoint endpoint, byte[] bytes, int cnt);
            internal Reader(Socket sock, ReadCallback cb)
            {
                _sock = sock;
                _callback = cb;
                _start();
            }
            /// <summary>
            /// Starts one asynchronous receive; BeginReceiveFrom needs a wildcard endpoint of the
            /// socket's family to fill in the sender.
            /// </summary>
            void _start()
            {
                try
                {
                    EndPoint ep;

                    if (_sock.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        ep = new IPEndPoint(IPAddress.IPv6Any, 0);
                    }
                    else
                    {
                        ep = new IPEndPoint(IPAddress.Any, 0);
                    }

                    _sock.BeginReceiveFrom(_buffer, 0, _buffer.Length, 
						SocketFlags.None, 
						ref ep, 
						new AsyncCallback(_cb), 
						this);
                }
                catch (Exception e)
                {
                    Log.WriteDebug("UDP Exception in BeginReceiveFrom: {0}", e.ToString());
                    // Reports the failure once; clearing _callback keeps a later failure from
                    // reporting again.
                    if (_callback != null)
                    {
                        _callback(_sock, null, null, 0);
                        _callback = null;
                    }
                }
            }
            void _cb(IAsyncResult ar)
            {
                try
                {
                    int bsz = 0;
                    EndPoint ep;

                    if (_sock.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        ep = new IPEndPoint(IPAddress.IPv6Any, 0);
                    }
                    else
                    {
                        ep = new IPEndPoint(IPAddress.Any, 0);
                    }

                    bsz = _sock.EndReceiveFrom(ar, ref ep);
                    // A null callback here means Dispose ran, so the loop ends without restarting
                    // and without a failure report.
                    if (_callback != null)
                    {
                        // An empty datagram is skipped; the socket reads on.
                        if (bsz != 0)
                            _callback(_sock, (IPEndPoint)ep, _buffer, bsz);
                        // Restarts only after the callback returns, because the next receive
                        // overwrites _buffer.
                        _start();

                        return;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteDebug("UDP Exception in EndReceiveFrom: {0}", e.ToString());
                }

                // Reached after an exception, or after Dispose; only the exception case still has
                // a callback to notify.
                if (_callback != null)
                {
                    _callback(_sock, null, null, 0);
                    _callback = null;
                }

            }
            /// <summary>
            /// Only detaches the callback; the socket is closed elsewhere, and its pending receive
            /// then completes with no effect.
            /// </summary>
            public void Dispose()
            {
                _callback = null;
            }
        }

        /// <summary>
        /// One Interface per local address, kept in step with the machine's addresses by
        /// FixInterfaces.
        /// </summary>
        private Dictionary<IPAddress, Interface> _interfaces = new Dictionary<IPAddress, Interface>();
        /// <summary>
        /// Destination of every multicast send: the group address on SOOD_PORT.
        /// </summary>
        private IPEndPoint _multicast_out_ipep = new IPEndPoint(IPAddress.Parse(SOOD_MULTICAST_IP_ADDRESS), SOOD_PORT);
        /// <summary>
        /// Guards _interfaces, _unicast, _responses, _userips and _inited_once. C# lock is
        /// reentrant, so code that already holds it can still call InitSocket.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Registers the request prefix and sets up sockets eagerly; any setup error is swallowed,
        /// and SendMessage retries the setup.
        /// </summary>
        public void Init()
        {
            Bits.AddRequestPrefix("zalsabex.sood.");
            lock (_lock)
            {
                try {
                    InitSocket();
                } catch {
                }
            }
        }
        /// <summary>
        /// Returns true only when the address was not already present.
        /// </summary>
        public bool AddUserIP(IPAddress ip)
        {
            lock (_lock)
            {
                if (_userips.Add(ip))
                {
                    Log.WriteTrace("Adding User IP " + ip);
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Resends a query received on the unicast socket as multicast from loopback interfaces
        /// only. The copy is tagged with the original sender as _replyaddr and, unless the query
        /// already had one, its port as _replyport. A receiver that gets it over loopback then
        /// replies to that sender instead of to this host.
        /// </summary>
        void SendLocalhostRebroadcast(IPEndPoint ep, Dictionary<string, string> map)
        {
            try
            {
                Log.WriteDebug("UDP SENDING LOCALHOST REBROADCAST ON BEHALF OF " + ep);

                // Copies the map so the caller's map stays unchanged.
                map = new Dictionary<string, string>(map);

                map["_replyaddr"] = ep.Address.ToString();
                if (!map.ContainsKey("_replyport"))
                {
                    map["_replyport"] = ep.Port.ToString();
                }

                // 81 equals 0x51, the type ev_read treats as a query.
                byte[] buf = Utils.Build(81, map);
                lock (_lock)
                {
                    foreach (Interface iface in _interfaces.Values)
                    {
                        Log.WriteDebug("[Rebroadcast] Multicast UDP BeginSendTo({0} -> {1})", _unicast.send_socket?.LocalEndPoint, _multicast_out_ipep);

                        // Only loopback interfaces with a working send socket take part; without
                        // one, nothing is sent.
                        if (iface.send_socket != null && IPAddress.IsLoopback(iface.ipaddress))
                        {
                            try {
                                iface.send_socket.BeginSendTo(
                                    buf, 0, buf.Length,
                                    SocketFlags.None,
                                    _multicast_out_ipep,
                                    new AsyncCallback(
                                        delegate (IAsyncResult ar) {
                                            try {
                                                iface.send_socket.EndSendTo(ar);
                                            } catch (Exception e) {
                                                Log.WriteDebug("[Rebroadcast] Multicast EndSendTo(1)({0}) failed: {1}", _multicast_out_ipep.Address, e);
                                            }
                                        }),
                                    null);
                            } 
                            catch (Exception e)
                            {
                                Log.WriteDebug("[Rebroadcast] Multicast BeginSendTo(1)({0}) failed: {1}", _multicast_out_ipep.Address, e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteTrace("failed to do localhost rebroadcast: {0}", e);
            }
        }
        /// <summary>
        /// Sends a query and passes replies to response_callback as they arrive.
        /// done_scanning_callback runs once the scan is over, or at once when SOOD is disabled or
        /// socket setup fails.
        /// </summary>
        public void SendMessage(Dictionary<string, string> map, Action<IPAddress, Dictionary<string, string>> response_callback = null, Action done_scanning_callback = null)
        {
            if (EldelinCommandLine.Get("disablesood") != null)
            {
                if (done_scanning_callback != null)
                    done_scanning_callback();
                return;
            }

			PT.Start("SOOD.SendMessage");

			PT.Start("InitSocket();");
            Log.WriteDebug("Sending message: " + string.Join(", ", (from x in map select x.Key+"="+x.Value)));
            try {
                InitSocket();
            } 
            catch (Exception e)
            {
                Log.WriteTrace("failed to init socket: {0}, thread: {1}", e, Thread.CurrentThread.ManagedThreadId);
                if (done_scanning_callback != null)
                    done_scanning_callback();
                return;
            }
			PT.End();
			
			PT.Start ("setup transaction map");
            // A missing callback becomes a no-op, so the transaction still exists and the reply
            // handler has something to call.
            if (response_callback == null)
            {
                response_callback = (IPAddress _, Dictionary<string, string> __) => { };
            }

            // Copies the map before adding _tid so the caller's map stays unchanged.
            map = new Dictionary<string, string>(map);

            // The id is registered before anything is sent, so a reply that arrives at once
            // already finds its transaction.
            Guid transactionid = Guid.NewGuid();
            lock (_lock)
            {
                _responses[transactionid] = new Transaction 
                {
                    Time = DateTime.Now,
                    TransactionId = transactionid,
                    ResponseCallback = response_callback,
                };
            }
            map["_tid"] = transactionid.ToString();

            byte[] buf;
            buf = Utils.Build(81, map);
			PT.End ();

            // Counts three completion signals: SendMulticast, the per-IP scan (or the direct call
            // when scanning is disabled), and the call after the scan starts. Only the third
            // starts a 5-second grace timer that drops the transaction and calls
            // done_scanning_callback, so late replies still reach response_callback for 5 s after
            // the scan ends.
            int responses = 0;
            Action responded = delegate { 
                if (++responses == 3) {
                    AddTimer(5000, delegate {
                        lock (_lock)
                        {
                            try {
                                _responses.Remove(transactionid);
                            } catch {
                            }
                        }
                        if (done_scanning_callback != null)
                            done_scanning_callback();
                    });
                }
            };
			PT.Start ("actually send");
            SendMulticast(buf, responded);

            // Per-IP targets are the addresses from GetArpIPs plus the user IPs; the HashSet drops
            // duplicates.
            HashSet<IPAddress> outips = new HashSet<IPAddress>(IPAddresses.GetArpIPs());
            lock (_lock)
            {
                Log.WriteDebug("User IPs: " + string.Join(", ", _userips));
                outips.AddAll(_userips);
            }
			PT.End ();

			PT.Start ("find all addresses");
            // Each subnet pair is an address and its mask; the broadcast address is the network
            // part with all host bits set. For example, address byte 20 with mask byte 0xf0 gives
            // network 20 & 0xf0 = 16 and broadcast 16 | 0x0f = 31, while a 0xff mask byte keeps
            // the address byte in both.
            foreach(Tuple<IPAddress, IPAddress> subnet in IPAddresses.GetSubNets())
            {
                byte[] ipbytes = subnet.Item1.GetAddressBytes();
                byte[] maskbytes = subnet.Item2.GetAddressBytes();
                byte[] netbytes = new byte[ipbytes.Length];
                byte[] bcastbytes = new byte[ipbytes.Length];

                for (int i = 0; i < ipbytes.Length; i++)
                {
                    netbytes[i] = (byte)(ipbytes[i] & maskbytes[i]);
                    bcastbytes[i] = (byte)(netbytes[i] | (maskbytes[i] ^ 0xff));
                }
                Log.WriteDebug("Found subnet: IP:{0}/{1} Net:{2} BCast:{3}",
                    new IPAddress(ipbytes), new IPAddress(maskbytes), new IPAddress(netbytes), new IPAddress(bcastbytes));
                
                if(EldelinCommandLine.Get("disablesoodbroadcast") == null)
                    outips.Add(new IPAddress(bcastbytes));
            }
            // This host's own addresses are removed, so it never queries itself by unicast.
            foreach (IPAddress ip in IPAddresses.GetAll())
            {
                outips.Remove(ip);
            }
			PT.End ();

			PT.Start ("send to specific IPs");
            // trickle is false, so the scan sends to one address every 5 ms.
            if(EldelinCommandLine.Get("disablesoodscan") == null)
                SendToIps(
                    trickle: false, 
                    buf: buf, 
                    ips: outips, 
                    done_scanning_callback: responded);
            else
                responded();
		
            // The third completion signal counted by responded.
            responded();
			PT.End();

			PT.End ();
        }
        /// <summary>
        /// Double-checked creation: once the instance exists, the fast path returns it without
        /// locking.
        /// </summary>
        public static Connection Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock(_singletonlock)
                {
                    if (_instance != null)
                    {
                        return _instance;
                    }

                    _instance = new Connection();

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Replies go out on the socket the query came in on, as type 82 carrying the query's
        /// transaction id.
        /// </summary>
        void _Respond(Socket sock, IPEndPoint endpoint, Guid tid, Dictionary<string, string> map)
        {
            Log.WriteDebug("Sending response: " + string.Join(", ", (from x in map select x.Key+"="+x.Value)));

            map = new Dictionary<string, string>(map);

            map["_tid"] = tid.ToString();
            _SendUnicast(sock, Utils.Build(82, map), endpoint);
        }
        /// <summary>
        /// Each address costs one timer tick, 30 ms apart when trickling and 5 ms otherwise, so 40
        /// addresses take at least 200 ms at the 5 ms pace.
        /// </summary>
        void SendToIps(bool trickle, byte[] buf, IEnumerable<IPAddress> ips, Action done_scanning_callback)
        {
            _IterateIP(trickle ? 30 : 5, ips.GetEnumerator(), buf, done_scanning_callback);
        }

        /// <summary>
        /// Sends to one address per timer tick and reschedules itself with the same enumerator
        /// until it is exhausted, then runs done_scanning_callback once. Any exception, including a
        /// missing unicast send socket, ends the chain and also runs it.
        /// </summary>
        void _IterateIP(int timebetweenms, IEnumerator<IPAddress> iter, byte[] buf, Action done_scanning_callback)
        {
            AddTimer(timebetweenms, delegate {
                try
                {
                    if (iter.MoveNext())
                    {
                        IPAddress next = iter.Current;
                        if (_unicast.send_socket.AddressFamily == AddressFamily.InterNetworkV6 && next.AddressFamily == AddressFamily.InterNetwork)
                        {
                            next = Base.Utils.MapToIPv6(next);
                        }
                        _SendUnicast(_unicast.send_socket, buf, new IPEndPoint(next, SOOD_PORT));

                        _IterateIP(timebetweenms, iter, buf, done_scanning_callback);
                    }
                    else if(done_scanning_callback != null) done_scanning_callback();
                }
                catch(Exception e)
                {
                    Log.WriteDebug("Multicast _IterateIP({0}) failed: {1}", 
                        _multicast_out_ipep.Address,
                        e);
                    if (done_scanning_callback != null) done_scanning_callback();
                }
            });
        }

        /// <summary>
        /// Fire-and-forget: errors at start or completion are only logged, and the caller never
        /// learns whether the datagram left.
        /// </summary>
        static void _SendUnicast(Socket sock, byte[] buf, IPEndPoint endpoint)
        {
            try
            {
                Log.WriteDebug("UDP BeginSendTo({0} -> {1})", sock.LocalEndPoint, endpoint);
                sock.BeginSendTo(
					buf, 0, buf.Length, 
					SocketFlags.None, 
					endpoint, 
					new AsyncCallback(
                        (IAsyncResult ar) =>
                        {
                            try
                            {
                                sock.EndSendTo(ar);
                            }
                            catch(Exception e)
                            {
                                Log.WriteDebug("UDP EndSendTo({0}) failed: {1}", endpoint, e);
                            } 
                        }), 
					null);
            }
            catch (Exception e)
            {
                Log.WriteDebug("UDP BeginSendTo({0}) failed: {1}", endpoint, e);
            }

        }
        /// <summary>
        /// Sends the packet to the group from each interface's send socket and once more from the
        /// unicast send socket. done_scanning_callback runs exactly once on every path, which
        /// SendMessage's completion count relies on.
        /// </summary>
        void SendMulticast(byte[] buf, Action done_scanning_callback)
        {
            if (EldelinCommandLine.Get("disablesoodmulticast") != null)
            {
                if (done_scanning_callback != null) done_scanning_callback();
                return;
            }

            lock (_lock)
            {
                try
                {
                    // Creates any missing sockets first, so interfaces that appeared since the
                    // last send are used.
                    InitSocket();

                    Log.WriteDebug("Multicast UDP BeginSendTo({0} -> {1})", _unicast.send_socket?.LocalEndPoint, _multicast_out_ipep);

                    foreach (Interface iface in _interfaces.Values)
                    {
                        if (iface.send_socket != null)
                        {
                            try {
                                iface.send_socket.BeginSendTo(
                                    buf, 0, buf.Length,
                                    SocketFlags.None,
                                    _multicast_out_ipep,
                                    new AsyncCallback(
                                        delegate (IAsyncResult ar) {
                                            try {
                                                iface.send_socket.EndSendTo(ar);
                                            } catch (Exception e) {
                                                Log.WriteDebug("Multicast EndSendTo(1)({0}) failed: {1}", _multicast_out_ipep.Address, e);
                                            }
                                        }),
                                     null);
                            }
                            catch(Exception e)
                            {
                                Log.WriteDebug("Multicast BeginSendTo(1)({0}) failed: {1}",
                                    _multicast_out_ipep.Address,
                                    e);
                            }
                        }
                    }

                    try {
                        _unicast.send_socket.BeginSendTo(
                            buf, 0, buf.Length,
                            SocketFlags.None,
                            _multicast_out_ipep,
                            new AsyncCallback(
                                delegate (IAsyncResult ar) {
                                    try {
                                        _unicast.send_socket.EndSendTo(ar);
                                    } catch (Exception e) {
                                        Log.WriteDebug("Multicast EndSendTo(2)({0}) failed: {1}", _multicast_out_ipep.Address, e);
                                    }
                                }),
                                null);
                    } catch(Exception e) {
                        Log.WriteDebug("Multicast BeginSendTo(2)({0}) failed: {1}", _multicast_out_ipep.Address, e);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteDebug("Multicast SendMulticast({0}) failed: {1}", _multicast_out_ipep.Address, e);
                } 
            }
            if (done_scanning_callback != null) done_scanning_callback();
        }

        /// <summary>
        /// Every reachability change rebuilds all sockets: the interface table is re-synced, every
        /// socket is closed, then InitSocket recreates them.
        /// </summary>
        private void ev_reachability_changed(NetworkReachability r)
        {
            Log.WriteDebug("Address changed, fixing up connections");
            lock (_lock) {
                FixInterfaces();
                Shutdown();
            }
            try {
                InitSocket();
            } catch {
            }
        }

        /// <summary>
        /// Set by the first InitSocket; guards the one-time creation of _unicast and the
        /// reachability subscription.
        /// </summary>
        bool _inited_once = false;

        /// <summary>
        /// Creates each missing socket and leaves existing ones alone, so repeated calls are cheap
        /// and a socket whose fields were cleared is rebuilt on the next call.
        /// </summary>
        private void InitSocket()
        {
            if (EldelinCommandLine.Get("disablesood") != null)
            {
                return;
            }

            PT.Start("SOOD.InitSocket()");

            PT.Start("wait for lock");
            lock (_lock)
            {
                PT.End();

                PT.Start("inited_once check");
                // On the first call _interfaces is still empty, so only the unicast sockets are
                // made now. The queued work item fills the table with FixInterfaces and calls
                // InitSocket again to build the per-interface sockets.
                if(!_inited_once)
                {
                    _inited_once = true;

                    _unicast = new Interface { ipaddress = IPAddress.Any };
                    ThreadUtil.QueueUserWorkItem(delegate(object a) {
                        NetworkReachability.Instance.ReachabilityChanged += ev_reachability_changed;

                        lock (_lock) {
                            FixInterfaces();
                            try {
                                InitSocket();
                            } catch {
                            }
                        }
                    });
                }
                PT.End();


                foreach (Interface iface in _interfaces.Values)
                {
                    // Only IPv4 addresses get per-interface sockets.
                    if (iface.recv_socket == null && iface.ipaddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Log.WriteDebug("Setting up multicast connection {0}", iface.ipaddress);

                        try
                        {
                            iface.recv_socket = new Socket(
                                AddressFamily.InterNetwork,
                                SocketType.Dgram,
                                ProtocolType.Udp);

                            IPEndPoint recvep = new IPEndPoint(IPAddress.Any, SOOD_PORT);
                            // ReuseAddress lets the per-interface receive sockets and the unicast
                            // receive socket bind the same port; a failure here is only logged
                            // before the bind is tried anyway.
                            try {
                                iface.recv_socket.SetSocketOption(
                                    SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                            } catch(SocketException e) {
                                Log.WriteWarning("failed to set multicast socket with address {1} to reuseaddress, message: {0}", e, iface.ipaddress);
                            }

                            iface.recv_socket.Bind(recvep);

                            // Joins the group on this interface's address, so multicast arriving
                            // through it reaches this socket.
                            iface.recv_socket.SetSocketOption(
                                SocketOptionLevel.IP,
                                SocketOptionName.AddMembership,
                                new MulticastOption(IPAddress.Parse(SOOD_MULTICAST_IP_ADDRESS), iface.ipaddress));

                            EndPoint localendpoint = iface.recv_socket.LocalEndPoint;

                            iface.recv_reader = new Reader(iface.recv_socket,
                                (Socket s, IPEndPoint endpoint, byte[] bytes, int cnt) =>
                                {
                                    ev_read(s, localendpoint, endpoint, bytes, cnt, iface, false);
                                }
                                );
                        }
                        catch(Exception e)
                        {
                            Log.WriteDebug("Exception setting up multicast connection {0}, message: {1}", iface.ipaddress, e);
                            // Closes whatever was opened; the cleared fields make the next
                            // InitSocket retry.
                            _ShutdownInterface(iface);
                        }
                    }

                    // Send socket: broadcast allowed, multicast TTL 2, outgoing multicast through
                    // this interface's address, bound to an ephemeral port. Its reader picks up
                    // replies sent back to that port.
                    if (iface.send_socket == null && iface.ipaddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Log.WriteDebug("Setting up multicast SEND connection {0}", iface.ipaddress);

                        try
                        {
                            iface.send_socket = new Socket(AddressFamily.InterNetwork,
                                                           SocketType.Dgram,
                                                           ProtocolType.Udp);

                            iface.send_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                            // A TTL of 2 lets multicast cross at most one router.
                            iface.send_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);

                            IPEndPoint sendep = new IPEndPoint(IPAddress.Any, 0);
                            iface.send_socket.SetSocketOption(
								SocketOptionLevel.IP, 
								SocketOptionName.MulticastInterface, 
								iface.ipaddress.GetAddressBytes());

                            iface.send_socket.Bind(sendep);
                            EndPoint localendpoint = iface.send_socket.LocalEndPoint;

                            iface.send_reader = new Reader(
                                iface.send_socket,
                                (Socket s, IPEndPoint endpoint, byte[] bytes, int cnt) =>
                                {
                                    ev_read(s, localendpoint, endpoint, bytes, cnt, iface, false);
                                }
                            );

                        }
                        catch (Exception e)
                        {
                            Log.WriteDebug("Exception setting up multicast connection {0}, message: {1}", iface.ipaddress, e);
                            _ShutdownInterface(iface);
                        }
                    }
                }

                // The unicast receive socket is the only one whose reader passes true to ev_read,
                // which enables localhost rebroadcast of queries.
                if (_unicast.recv_socket == null)
                {
					PT.Start("setup unicast receive");
                    try
                    {
                        _unicast.recv_socket = new Socket(
                            AddressFamily.InterNetwork,
                            SocketType.Dgram,
                            ProtocolType.Udp);

                        try {
                            _unicast.recv_socket.SetSocketOption(
                                SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                        } catch(SocketException e) {
                            Log.WriteWarning("failed to set unicast socket with address {1} to reuseaddress, message: {0}", e, _unicast.ipaddress);
                        }

                        IPEndPoint recvep;
                        if (_unicast.recv_socket.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            recvep = new IPEndPoint(IPAddress.IPv6Any, SOOD_PORT);
                        }
                        else
                        {
                            recvep = new IPEndPoint(IPAddress.Any, SOOD_PORT);
                        }

                        // If SOOD_PORT cannot be bound, the socket falls back to any free port so
                        // it and its reader still exist.
                        try
                        {
                            _unicast.recv_socket.Bind(recvep);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteWarning("[sooid] failed to bind to {0}: {1}", recvep, e.Message);

                            if (_unicast.recv_socket.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                recvep = new IPEndPoint(IPAddress.IPv6Any, 0);
                            }
                            else
                            {
                                recvep = new IPEndPoint(IPAddress.Any, 0);
                            }
                            _unicast.recv_socket.Bind(recvep);
                        }

                        EndPoint localendpoint = _unicast.recv_socket.LocalEndPoint;

                        _unicast.recv_reader = new Reader(_unicast.recv_socket,
                            (Socket s, IPEndPoint endpoint, byte[] bytes, int cnt) =>
                            {
                                ev_read(s, localendpoint, endpoint, bytes, cnt, _unicast, true);
                            }
                            );
                    }
                    catch
                    {
                        _ShutdownInterface(_unicast);
                    }
					PT.End ();

				}
				// The unicast send socket carries the extra multicast send and every per-IP and
				// broadcast send from SendMessage.
				if (_unicast.send_socket == null)
				{
					PT.Start("setup unicast send");
					try
					{
						_unicast.send_socket = new Socket(
						                             AddressFamily.InterNetwork,
						                             SocketType.Dgram,
						                             ProtocolType.Udp);

						_unicast.send_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

						try
						{
						    _unicast.send_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
						}
						catch(Exception e)
						{
						    Debug.WriteWarning("setsockopt failed (ttl) failed: {0}", e.Message);
						}

						IPEndPoint sendep;

						if (_unicast.send_socket.AddressFamily == AddressFamily.InterNetworkV6)
						{
						    sendep = new IPEndPoint(IPAddress.IPv6Any, 0);
						}
						else
						{
						    sendep = new IPEndPoint(IPAddress.Any, 0);
						}
						    _unicast.send_socket.Bind(sendep);
						    EndPoint localendpoint = _unicast.send_socket.LocalEndPoint;

						    _unicast.send_reader = new Reader(
						        _unicast.send_socket,
						        (Socket s, IPEndPoint endpoint, byte[] bytes, int cnt) =>
						        {
						            ev_read(s, localendpoint, endpoint, bytes, cnt, _unicast, false);
						        }
						    );

						}
					catch
					{
						_ShutdownInterface(_unicast);
					}
					PT.End ();

				}
            }

            PT.End();
        }
        /// <summary>
        /// The caller must hold _lock. Adds an Interface for each new local address and shuts down
        /// and removes those that disappeared; the next InitSocket makes sockets for the new
        /// entries.
        /// </summary>
        private void FixInterfaces()
        {
            IPAddress[] allips = IPAddresses.GetAll().ToArray();

            foreach (IPAddress ip in allips)
            {
                if (!_interfaces.ContainsKey(ip))
                {
                    _interfaces[ip] = new Interface { ipaddress = ip };
                }
            }

            // Iterates over a copy of the keys, because removing from a dictionary while
            // enumerating it throws.
            foreach (IPAddress ip in new List<IPAddress>(_interfaces.Keys))
            {
                if (!allips.Contains(ip))
                {
                    try
                    {
                        _ShutdownInterface(_interfaces[ip]);
                    }
                    catch
                    {
                    }
                    _interfaces.Remove(ip);
                }
            }
        }
            
		/// <summary>
		/// One-shot timer that runs cb after ms milliseconds. If a SynchronizationContext was
		/// current when it was scheduled, cb is posted back to it without the exception logging;
		/// otherwise cb runs on the timer thread with exceptions logged.
		/// </summary>
		internal static Timer AddTimer(int ms, Action cb)
		{
            SynchronizationContext mycx = SynchronizationContext.Current;
			Timer t = null;
            t = new Timer(delegate(object o)
			{
				lock(timers) {
					timers.Remove(t);
				}
                if (mycx == null)
                {
                    try {
                        cb();
                    } catch(Exception e) {
                        Log.WriteException("sood timer failed", e);
                    }
                }
                else
                {
                    mycx.Post(delegate {
					    cb();
		            }, null);
                }
			}
			, null, ms, Timeout.Infinite);
			lock(timers) {
				timers.Add(t);
			}
			return t;
		}

        /// <summary>
        /// Handles every datagram from every reader. A count of 0 means a reader failed, so that
        /// interface's sockets are closed and rebuilt. Otherwise the packet is parsed, and replies
        /// go to their transaction and queries to MessageReceived, both from 10 ms timers rather
        /// than on the receive path.
        /// </summary>
        void ev_read(Socket sock, EndPoint localendpoint, IPEndPoint endpoint, byte[] bytes, int bsz, Interface iface, bool do_localhost_rebroadcast)
        {
            Log.WriteDebug("UDP GOT: ({0} -> {1}), {2} bytes", endpoint, localendpoint, bsz);

            if (bsz == 0)
            {
                lock (_lock)
                {
                    _ShutdownInterface(iface);

                    try {
                        InitSocket();
                    } catch {
                    }
                }
                return;
            }
            try
            {
                // Header: "SOOD", then version 2 at byte 4 and the type at byte 5 (0x51 query,
                // 0x52 reply); anything else is dropped silently.
                if (bytes[0] != (byte)'S' ||
                    bytes[1] != (byte)'O' ||
                    bytes[2] != (byte)'O' ||
                    bytes[3] != (byte)'D')
                {
                    return;
                }
                if (bytes[4] != 2)
                {
                    return;
                }
                byte pkttype = bytes[5];

                if (pkttype != 0x51 && pkttype != 0x52)
                {
                    return;
                }
                // Entries follow: a 1-byte key length (0 ends the list), the UTF-8 key, a 2-byte
                // big-endian value length, then the value. For example, bytes 03 'a' 'b' 'c' 00 02
                // 'x' 'y' at offset 6 give p["abc"] = "xy" and move i from 6 to 14. A truncated
                // entry drops the whole packet.
                Dictionary<string, string> p = new Dictionary<string, string>();

                int i = 6;
                while (i < bsz)
                {
                    string k, v;
                    int len = bytes[i++];
                    if (len == 0) // end of pkt
                    {
                        break;
                    }

                    // There must be room for the key and both value-length bytes.
                    if (i + len + 2 > bsz)
                    {
                        return;
                    }
                    k = Encoding.UTF8.GetString(bytes, i, len);
                    i += len;
                    len = (bytes[i++] << 8);
                    len |= bytes[i++];
                    // 0xffff marks a null value and 0 an empty string; neither consumes value
                    // bytes.
                    if (len == 0xffff)
                    {
                        v = null;
                    }
                    else if (len != 0)
                    {
                        if (i + len > bsz)
                        {
                            return;
                        }
                        v = Encoding.UTF8.GetString(bytes, i, len);
                        i += len;
                    }
                    else
                    {
                        v = "";
                    }

                    // A repeated key keeps its last value.
                    p[k] = v;
                }

                try
                {
                    // A missing or malformed _tid leaves Guid.Empty, so all such queries share one
                    // id, and a second one within 10 s is treated as a duplicate.
                    Guid tid = Guid.Empty;

                    try
                    {
                        tid = new Guid(p["_tid"]);
                    }
                    catch { }
                    p.Remove("_tid");

                    // A numeric _replyport replaces the source port of the reply endpoint; a
                    // missing or unparsable one keeps the source port.
                    try
                    {
                        int port = Convert.ToInt32(p["_replyport"]);

                        endpoint = new IPEndPoint(endpoint.Address, port);
                    }
                    catch { }
                    
                    // _replyaddr is honoured only from a loopback sender and is stripped from any
                    // other. For example, a loopback packet with _replyaddr set to a remote host
                    // and _replyport 40000 is answered at that host on port 40000.
                    try
                    {
                        if (p.ContainsKey("_replyaddr"))
                        {
                            if (IPAddress.IsLoopback(endpoint.Address))
                            {
                                endpoint = new IPEndPoint(IPAddress.Parse(p["_replyaddr"]), endpoint.Port);
                                Log.WriteDebug("UDP GOT LOCALHOST REBROADCAST");
                            }
                            else
                            {
                                p.Remove("_replyaddr");
                            }
                        }
                    }
                    catch { }

                    if (pkttype == 0x52) // 'R'
                    {
                        Log.WriteDebug("UDP GOT RESPONSE PKT");

                        // The callback runs outside _lock, and entries without a callback
                        // (incoming queries) are ignored. Every copy of a reply that arrives
                        // invokes the callback again.
                        AddTimer(10, delegate
                         {

                             Transaction transaction;

                             bool hasvalue;
                             lock (_lock)
                             {
                                 hasvalue = _responses.TryGetValue(tid, out transaction) && transaction.ResponseCallback != null;
                             }

                             if (hasvalue)
                             {
                                 transaction.ResponseCallback(endpoint.Address, p);
                             }
                         });

                    }
                    else // QUERY
                    {
                        Log.WriteDebug("UDP GOT QUERY PKT");

                        AddTimer(10, delegate
                        {
                            // The same query can arrive several times, by multicast on each
                            // interface, by broadcast and by unicast; only the first per
                            // transaction id reaches MessageReceived.
                            lock (_lock)
                            {
                                Transaction transaction;
                                if (_responses.TryGetValue(tid, out transaction))
                                {
                                    return; // duplicate
                                }
                                _responses[tid] = new Transaction { TransactionId = tid, Time = DateTime.Now };
                            }

                            AddTimer(10000, () =>
                            {   // keep the transactions long enough to catch all the straggling responses, but not forever
                                lock (_lock)
                                {
                                    _responses.Remove(tid);
                                }
                            });

                            if (MessageReceived != null)
                            {
                                MessageReceived(endpoint.Address,
                                                p,
                                                map => _Respond(sock, endpoint, tid, map));
                            }
                        });

                        // Runs on every receipt, before the duplicate check; _tid was removed from
                        // p earlier, so it is put back for the rebroadcast.
                        if (do_localhost_rebroadcast && !p.ContainsKey("_replyaddr"))
                        {
                            SendLocalhostRebroadcast(endpoint, new Dictionary<string, string>(p) { { "_tid", tid.ToString() } });
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.WriteError(string.Format("error app-handling pkt: {0}", e.ToString()));
                }
            }
            catch (Exception e)
            {
                Log.WriteError(string.Format("error handling pkt: {0}", e.ToString()));
            }
        }

        /// <summary>
        /// Readers are detached before their sockets close, so the receive that fails on close does
        /// not report 0 bytes to ev_read and start another rebuild. The cleared fields tell
        /// InitSocket to recreate the sockets.
        /// </summary>
        void _ShutdownInterface(Interface iface)
        {

            if (iface.recv_reader != null)
            {
                try
                {
                    iface.recv_reader.Dispose();
                }
                catch
                {
                }
                iface.recv_reader = null;
            }
            if (iface.send_reader != null)
            {
                try
                {
                    iface.send_reader.Dispose();
                }
                catch
                {
                }
                iface.send_reader = null;
            }
            if (iface.send_socket != null)
            {
                try
                {
                    iface.send_socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                try
                {
                    iface.send_socket.Close();
                }
                catch
                {
                }
                iface.send_socket = null;
            }
            if (iface.recv_socket != null)
            {
                try
                {
                    iface.recv_socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                try
                {
                    iface.recv_socket.Close();
                }
                catch
                {
                }
                iface.recv_socket = null;
            }
        }

        /// <summary>
        /// Clears the singleton if it is this instance, so Instance creates a new one.
        /// Unsubscribing and closing sockets happen only on explicit Dispose, not from the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (_lock)
            {
                if (!_disposed)
                {
                    lock (_singletonlock)
                    {
                        if (_instance == this)
                        {
                            _instance = null;
                        }
                    }

                    if (disposing)
                    {
                        NetworkReachability.Instance.ReachabilityChanged -= ev_reachability_changed;
                        Shutdown();
                    }
                    _disposed = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Connection()
        {
            Dispose(false);
        }

        /// <summary>
        /// The caller holds _lock. Closes all sockets but keeps the Interface entries, so
        /// InitSocket can rebuild them in place.
        /// </summary>
        void Shutdown()
        {
            foreach (Interface iface in _interfaces.Values)
            {
                _ShutdownInterface(iface);
            }
            if (_unicast != null)
                _ShutdownInterface(_unicast);
        }

        private bool _disposed;
    }
}
