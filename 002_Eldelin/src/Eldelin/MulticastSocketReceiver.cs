/*
 * Extends MulticastSocketHelper with an asynchronous receive loop per socket and a Send that goes
 * out through every adapter. When Bind adds sockets for an adapter, OnAdded marks the adapter
 * active and starts a loop on each of its sockets. Each loop raises Data for every datagram and
 * re-arms itself until the helper is disposed or OnRemoved marks the adapter inactive. Each loop
 * owns one buffer of bufsize bytes, 16384 by default, and reuses it for the next receive.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Eldelin
{
    public class MulticastSocketReceiver : MulticastSocketHelper
    {
        public MulticastSocketReceiver(IPEndPoint ep, int bufsize = 0x4000) : base(ep){
            _bufsize = bufsize;
        }

        protected override void OnAdded(NetworkAdapter na)
        {
            lock (_lock)
            {
                na.IsActive = true;
                // Runs inside Bind's lock, taken again here on the same thread; each socket gets
                // its own buffer.
                if (na.SendSocket != null)
                {
                    _ReadLoop(na, na.SendSocket, new byte[_bufsize]);
                }
                if (na.RecvSocket != null)
                {
                    _ReadLoop(na, na.RecvSocket, new byte[_bufsize]);
                }
            }
        }

        protected override void OnRemoved(NetworkAdapter na)
        {
            lock (_lock)
            {
                na.IsActive = false;
            }
        }

        /// <summary>
        /// Each send is asynchronous and completion errors are swallowed, so the caller learns
        /// nothing of failures; after Dispose the call does nothing.
        /// </summary>
        public void Send(Byte[] bs)
        {
            lock (_lock)
            {
                if (_isdisposed)
                {
                    return;
                }
                foreach(var na in _networkadapters.Values)
                {
                    if (na.SendSocket != null)
                    {
                        na.SendSocket.BeginSendTo(bs, 0, bs.Length, SocketFlags.None, _ep,
                            ar =>
                            {
                                try { na.SendSocket.EndSendTo(ar); }
                                catch { }
                            }, null);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers receive the socket, the sender, the loop's buffer and the byte count. The next
        /// receive reuses the buffer once the handler returns, so the data must be copied to
        /// outlive the call.
        /// </summary>
        public event Action<Socket, IPEndPoint, byte[], int> Data;

        void _ReadLoop(NetworkAdapter na, Socket sock, byte[] buf)
        {
            lock (_lock)
            {
                // This check under the lock stops a loop for a removed adapter or a disposed
                // helper before another receive is posted.
                if (_isdisposed || !na.IsActive)
                {
                    return;
                }

                EndPoint remoteep = new IPEndPoint(IPAddress.Any, 0);
                sock.BeginReceiveFrom(buf, 0, buf.Length, SocketFlags.None, ref remoteep, ar =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            // A completion that arrives after removal or dispose returns without
                            // re-arming, which ends the loop.
                            if (_isdisposed || !na.IsActive)
                            {
                                return;
                            }
                        }

                        try
                        {
                            int rx = 0;
                            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                            rx = sock.EndReceiveFrom(ar, ref sender);
                            Action<Socket, IPEndPoint, byte[], int> datacb = Data;
                            if (datacb != null)
                            {
                                datacb(sock, (IPEndPoint) sender, buf, rx);
                            }
                        }
                        catch (Exception e)
                        {
                            Base.Log.WriteWarning("[multicastsocket] in readloop async cb: " + e.Message);
                        }
                        finally
                        {
                            // Re-arming in finally keeps the loop going even when EndReceiveFrom
                            // or a Data handler throws.
                            _ReadLoop(na, sock, buf);
                        }
                    }
                    catch (Exception e)
                    {
                        Base.Log.WriteWarning("[multicastsocket] in readloop " + e.Message);
                    }
                }, this);
            }
        }
        private int _bufsize;
    }
}
