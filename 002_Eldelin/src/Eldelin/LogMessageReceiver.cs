/*
 * Listens for log messages sent as small XML documents over UDP multicast and raises
 * LogMessageReceived with a parsed LogMessage and the sender's address. The constructor joins the
 * multicast group through MulticastSocketHelper. Start moves from Init to Running and starts an
 * asynchronous receive loop on every socket the helper holds, each loop re-arming itself after
 * every datagram. Stop returns to Init so the loops stop re-arming, and Dispose stops them and
 * closes the sockets. One lock guards the state, and parsing and event raising happen while it is
 * held.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace Eldelin
{
    /// <summary>
    /// Immutable record of one received message; every field is set once by the constructor.
    /// </summary>
    public sealed class LogMessage
    {
        public readonly LogLevel Level;
        public readonly string  Serial;
        public readonly string  Assembly;
        public readonly int     Version;
        public readonly int     SystemVersion;
        public readonly string  Source;
        public readonly uint    SequenceNumber;
        public readonly string  Text;
        public LogMessage(
            LogLevel    level,
            string      serial,
            string      asm,
            int         vers,
            int         sysvers,
            string      source,
            uint        seqnum,
            String        text
        )
        {
            Level = level;
            Serial = serial;
            Assembly = asm;
            Version = vers;
            Source = source;
            SystemVersion = sysvers;
            SequenceNumber = seqnum;
            Text = text;
        }
    }

    public sealed class LogMessageReceiver : IDisposable
    {
        private enum _State
        {
            Init,
            Running,
            Disposed,
        };

        /// <summary>
        /// Starts as Init by default; only Start leaves Init, and Stop and Dispose are the ways out
        /// of Running.
        /// </summary>
        private _State _state;
        private MulticastSocketHelper _multicast;
        private readonly object _lock = new object();

        public event LogMessageReceivedDelegate LogMessageReceived;

        public LogMessageReceiver()
        {
            // The group address and port are fixed, and Bind runs at once so the sockets exist
            // before Start asks for them.
            _multicast = new MulticastSocketHelper(new IPEndPoint(IPAddress.Parse(@"239.255.255.248"),ZalsabexPorts.SOOC_LOG));
            _multicast.Bind();
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_state != _State.Init)
                {
                    throw new System.InvalidOperationException();
                }
                _state = _State.Running;
            }

            // Sockets yields both the receive and send sockets of every adapter, and each socket
            // gets its own 32768-byte buffer.
            foreach (var sock in _multicast.Sockets)
            {
                _ReadLoop(sock,new byte[32768]);
            }
        }

        void _ReadLoop(Socket sock,byte[] readbuf)
        {
            // The state check and BeginReceiveFrom happen under the lock, so a loop cannot re-arm
            // after Stop or Dispose has taken the lock and changed the state.
            lock (_lock)
            {
                if (_state != _State.Running)
                {
                    return;
                }
                EndPoint remoteep = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    sock.BeginReceiveFrom(readbuf, 0, readbuf.Length, SocketFlags.None, ref remoteep, ar =>
                            {
                                // IO, socket and disposed errors end this socket's loop without
                                // logging, which is how closing the sockets in Dispose stops
                                // pending receives; any other error is logged and also ends the
                                // loop.
                                try
                                {
                                    // EndReceiveFrom runs outside the lock and the state is
                                    // checked afterwards, so a datagram that completes after Stop
                                    // is read but not parsed.
                                    int n = sock.EndReceiveFrom(ar, ref remoteep);
                                    lock (_lock)
                                    {
                                        if (_state == _State.Running)
                                        {
                                            _ParseLog(readbuf, n, ((remoteep as IPEndPoint).Address));
                                        }
                                    }
                                    // Re-arming happens outside the lock; the next call takes the
                                    // lock again and exits when the state is no longer Running.
                                    _ReadLoop(sock, readbuf);
                                }
                                catch (System.IO.IOException)
                                {
                                }
                                catch (System.Net.Sockets.SocketException)
                                {
                                }
                                catch (System.ObjectDisposedException)
                                {
                                }
                                catch (Exception e)
                                {
                                    Base.Log.WriteError("Error(1): {0}",e);
                                }
                            },
                        null);
                }
                catch (Exception e)
                {
                    Base.Log.WriteError("Error(2): {0}",e);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_state != _State.Running)
                {
                    throw new System.InvalidOperationException();
                }
                // Going back to Init rather than Disposed lets Start be called again; pending
                // receives complete without being parsed.
                _state = _State.Init;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_state == _State.Disposed)
                {
                    return;
                }
                if (_state == _State.Running)
                {
                    // Stop takes the same lock again, which Monitor allows on the same thread.
                    Stop();
                }
                _state = _State.Disposed;
                // Closing the helper's sockets makes outstanding receives fail, which ends the
                // loops.
                _multicast.Dispose();
            }
        }

        private void _ParseLog(byte[] bytes,int bsz, IPAddress sourceip)
        {
            try
            {
                string s = Encoding.UTF8.GetString(bytes, 0, bsz);
                XmlDocument document = new XmlDocument();
                // With no resolver, the parser fetches no external resources named in the
                // document.
                document.XmlResolver = null;
                document.LoadXml(s);
                XmlNode node = document.DocumentElement;
                // Documents whose root is not cmd, or whose type attribute is not log, are
                // ignored.
                if (node.Name != "cmd")
                {
                    return;
                }
                if (node.Attributes["type"].Value != "log")
                {
                    return;
                }

                // level, seq, serial and source are required. A missing one gives a null
                // attribute, and that exception, like malformed XML or bad numbers, is swallowed
                // by the outer catch, so the datagram is dropped.
                LogLevel level = (LogLevel)Convert.ToInt32(node.Attributes["level"].Value);
                uint seqnum = Convert.ToUInt32(node.Attributes["seq"].Value);
                string serial = node.Attributes["serial"].Value;
                // assembly, version and sysversion are optional and default to an empty string.
                string asm = (node.Attributes["assembly"] != null) ? node.Attributes["assembly"].Value : "";
                String vers = (node.Attributes["version"] != null) ? node.Attributes["version"].Value : "";
                String sysvers = (node.Attributes["sysversion"] != null) ? node.Attributes["sysversion"].Value : "";
                string source = node.Attributes["source"].Value;
                string text = node.InnerText;

                if (LogMessageReceived != null)
                {
                    try
                    {
                        // Handlers run on the socket callback thread while _lock is held. An
                        // exception from one is logged, so the receive loop goes on.
                        LogMessageReceived(new LogMessage(level,serial,asm,_ParseVersion(vers),_ParseVersion(sysvers),source,seqnum,text),sourceip);
                    }
                    catch (Exception e)
                    {
                        Base.Log.WriteError("Error(3): {0}",e);
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// "12" gives 12, " 7 " gives 7 after trimming, "abc" or an empty string gives 0, and null
        /// gives -1. Because _ParseLog passes an empty string for a missing attribute, a missing
        /// version becomes 0.
        /// </summary>
        private int _ParseVersion(string s)
        {
            if (s == null)
            {
                return -1;
            }
            s = s.Trim();
            int x;
            if (Int32.TryParse(s,out x))
            {
                return x;
            }
            return 0;
        }

        /// <summary>
        /// The finalizer disposes as Dispose does, closing the sockets of the helper.
        /// </summary>
        ~LogMessageReceiver()
        {
            try
            {
                Dispose();
            }
            catch
            {
            }
        }
    }
}
