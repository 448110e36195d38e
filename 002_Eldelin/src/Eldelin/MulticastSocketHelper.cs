/*
 * Keeps one pair of UDP sockets per local IP address for a single multicast group. The receive
 * socket is bound to the group port and has joined the group on that address; the send socket uses
 * that address as its outgoing multicast interface. Bind reconciles the set with
 * IPAddresses.GetAll: it adds entries for new addresses, closes and drops entries for vanished
 * ones, and creates any socket still missing, so earlier failures are retried. Bind runs again
 * whenever NetworkReachability reports a change, and subclasses hear of changes through OnAdded
 * and OnRemoved, which run inside _lock. Dispose unsubscribes and closes every socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Eldelin
{
    public class MulticastSocketHelper : IDisposable
    {
        /// <summary>
        /// Set only by Dispose; Bind, Sockets and Dispose all check it under _lock.
        /// </summary>
        protected internal bool _isdisposed;
        protected IPEndPoint _ep;
        protected readonly object _lock = new object();
        /// <summary>
        /// Keyed by local address. Each value holds that address's sockets, and either socket may
        /// be null after a failed setup.
        /// </summary>
        protected readonly Dictionary<IPAddress, NetworkAdapter> _networkadapters = new Dictionary<IPAddress, NetworkAdapter>();
        private Logger Log = new Logger("multicastreceiver", "multicastreceiverdebug", "zalsabex.broker.core.multicastreceiver_debug");

        public MulticastSocketHelper(IPEndPoint ep)
        {
            _ep = ep;
            // The subscription starts in the constructor, so a rebind can happen on the
            // reachability thread as soon as the object exists; Dispose removes it.
            NetworkReachability.Instance.ReachabilityChanged += ev_reachability_changed;
        }

        private void ev_reachability_changed(NetworkReachability r)
        {
            // Errors are logged rather than thrown, since they would otherwise escape into the
            // reachability event.
            try
            {
                lock (_lock)
                {
                    if (_isdisposed)
                    {
                        return;
                    }
                    // Bind takes the same lock again, which is allowed on the same thread.
                    Bind();
                }
            }
            catch (Exception e)
            {
                Log.WriteException("MulticastSocketReceiver::Bind", e);
            }
        }

        public void Bind()
        {
            lock (_lock)
            {
                if(_isdisposed)
                {
                    throw new ObjectDisposedException(@"MulticastSocketHelper");
                }
                
                // These are the adapters currently connected
                var currentips = new List<IPAddress>(IPAddresses.GetAll());

                // For every one of these, make sure I have a NetworkAdapter entry
                foreach (var curaddr in currentips)
                {
                    // Existing entries are kept, so their sockets survive a rebind.
                    if (!_networkadapters.ContainsKey(curaddr))
                    {
                        _networkadapters[curaddr] = new NetworkAdapter { Address = curaddr, Index = null };
                    }
                }

                // Remove all the elements that are stale
                foreach (var addr in _networkadapters.Keys.ToList())
                {
                    // The keys were copied with ToList because entries are removed inside this
                    // loop.
                    if (!currentips.Contains(addr))
                    {
                        var na = _networkadapters[addr];
                        // Each close and reset is wrapped separately, so a null or failing socket
                        // does not stop the cleanup of the rest.
                        try { na.RecvSocket.Close(); }
                        catch { }
                        try { na.RecvSocket = null; }
                        catch { }
                        try { na.SendSocket.Close(); }
                        catch { }
                        try { na.SendSocket = null; }
                        catch { }

                        // OnRemoved runs before the entry leaves the dictionary, with its socket
                        // fields already null.
                        OnRemoved(na);
                        _networkadapters.Remove(addr);
                    }
                }

                // Now for each one, ensure I have a receive and send socket set up if that's required

                foreach (var na in _networkadapters.Values)
                {
                    bool added = false;
                    if (na.RecvSocket == null)
                    {
                        Socket s = null;
                        try
                        {
                            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            // Every receive socket binds to the group port on all addresses.
                            // ReuseAddress lets the sockets for several adapters share that port,
                            // and a failure to set it is only logged.
                            var bindepr = new IPEndPoint(IPAddress.Any, _ep.Port);

                            try
                            {
                                s.SetSocketOption(
                                    SocketOptionLevel.Socket,
                                    SocketOptionName.ReuseAddress,
                                    1);
                            }
                            catch (SocketException ex)
                            {
                                Log.WriteWarning(@"failed to set socket to reuseaddress, message: {0}",ex);
                            }

                            s.Bind(bindepr);
                            Log.WriteDebug(@"receive socket bound to ipendpoint: {0}",bindepr);
                            // Joining the group with na.Address as the local interface makes this
                            // socket receive the group's traffic arriving on that adapter.
                            s.SetSocketOption(
                                SocketOptionLevel.IP,
                                SocketOptionName.AddMembership,
                                new MulticastOption(_ep.Address, na.Address));
                        }
                        catch (Exception e)
                        {
                            // A failed setup closes the socket and leaves the field null so the next
                            // Bind tries again.
                            if (s != null) s.Close();
                            s = null;
                            Log.WriteWarning("couldn't bind to iface {0}:{1}, message: {2}", na.Address,_ep.Port,e.Message);
                        }
                        if (s != null){
                            na.RecvSocket = s;
                            added = true;
                        }
                    }

                    if (na.SendSocket == null)
                    {
                        Socket s = null;
                        try
                        {
                            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            // Port 0 lets the system pick an ephemeral port for sending.
                            var bindepr = new IPEndPoint(IPAddress.Any, 0);
                            s.SetSocketOption(
                                SocketOptionLevel.IP,
                                SocketOptionName.MulticastTimeToLive,
                                2);
                            s.Bind(bindepr);
                            Log.WriteDebug("send socket bound to ipendpoint: {0}",bindepr);
                            // Entries created by this class start with a null Index, so the
                            // address form below is used unless something has set Index.
                            if (na.Index != null)
                            {
                                // Mac and other bsd do a funky swap of addresses here
                                // This passes an index rather than the address
                                var index = IPAddress.HostToNetworkOrder(na.Index.Value);
                                s.SetSocketOption(SocketOptionLevel.IP,
                                    SocketOptionName.MulticastInterface,
                                    index);
                            }
                            else
                            {
                                s.SetSocketOption(SocketOptionLevel.IP,
                                    SocketOptionName.MulticastInterface,
                                    na.Address.GetAddressBytes());
                            }
                        }
                        catch (Exception e)
                        {
                            if (s != null) s.Close();
                            s = null;
                            // The warning reports port 0, the port the send socket tried to bind.
                            Log.WriteWarning("couldn't bind to iface {0}:{1}, message: {2}", na.Address,0,e.Message);
                        }
                        if (s != null){
                            na.SendSocket = s;
                            added = true;
                        }
                    }

                    // OnAdded runs only for an adapter that got a new socket in this Bind.
                    if (added)
                    {
                        OnAdded(na);
                    }
                }
            }
        }

        public IEnumerable<Socket> Sockets
        {
            get
            {
                // A new list is built under the lock, so callers can enumerate it while Bind runs,
                // but the sockets in it may be closed by a later Bind or Dispose.
                var r = new List<Socket>();
                lock (_lock)
                {
                    if (_isdisposed)
                    {
                        throw new ObjectDisposedException("MulticastOption");
                    }
                    foreach (var na in _networkadapters.Values)
                    {
                        if (na.RecvSocket != null)
                        {
                            r.Add(na.RecvSocket);
                        }
                        if (na.SendSocket != null)
                        {
                            r.Add(na.SendSocket);
                        }
                    }
                }
                return r;
            }
        }

        protected virtual void OnAdded(NetworkAdapter na) { }
        protected virtual void OnRemoved(NetworkAdapter na) { }

        #region IDisposable Members

        public void Dispose()
        {
            // A second call returns at once. The dictionary is left in place, but Bind and Sockets
            // throw afterwards.
            lock (_lock)
            {
                if (_isdisposed)
                {
                    return;
                }
                _isdisposed = true;
                NetworkReachability.Instance.ReachabilityChanged -= ev_reachability_changed;
                foreach (var na in _networkadapters.Values)
                {
                    if (na.RecvSocket != null)
                    {
                        try { na.RecvSocket.Close(); }
                        catch { }
                    }
                    if (na.SendSocket != null)
                    {
                        try { na.SendSocket.Close(); }
                        catch { }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Mutable per-address record. Bind manages Address and the socket fields; this class never
        /// touches IsActive, which is left for subclasses.
        /// </summary>
        protected class NetworkAdapter
        {
            public IPAddress Address { get; set; }
            public Socket RecvSocket { get; set; }
            public Socket SendSocket { get; set; }
            public bool IsActive { get; set; }
            public int? Index { get; set; }
        }
    }
}
