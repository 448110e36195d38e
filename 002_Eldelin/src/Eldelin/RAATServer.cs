/*
 * Finds or launches a local server process and blocks while it runs, using a loopback TCP
 * "refcount" port to tell whether one is already listening. RefCountPort picks the port from the
 * app-name modifier, a command-line argument or a random draw. The command-line or random choice
 * is cached in _port, so the same number is passed to a started child and used to reconnect.
 * ConnectOrStartAndWaitForExit first tries to connect; only when that fails does it start the
 * executable, then it waits on the port again.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Zalsabex.Moo;
using Base;

namespace Eldelin
{
    public static class RAATServer
    {
        public static readonly Guid ZalsabexServiceId            = new Guid("d7634b85-8190-470f-aa51-6cb5538dc1b9");
        public static readonly Guid ZalsabexEssentialsServiceId  = new Guid("b0723d00-ba3e-4c3b-82b8-d9cf7ff2bb7b");

        /// <summary>
        /// Public and mutable. When it differs from the default id, the started process receives it
        /// through -serviceid.
        /// </summary>
        public static Guid ServiceId = ZalsabexServiceId;

        /// <summary>
        /// Set only in the command-line and random cases. When non-null it is passed to the child
        /// as -refcountport.
        /// </summary>
        private static int? _port;

        /// <summary>
        /// The modifier checks come first, so an empty modifier, "-dev" or "-dsd2" map to fixed
        /// ports and ignore the refcountport argument.
        /// </summary>
        public static int RefCountPort {
            get {
                if (String.IsNullOrEmpty(Base.Utils.AppNameModifier))
                {
                    return ZalsabexPorts.ROONBRIDGEREFCOUNT;
                }
                if (Base.Utils.AppNameModifier == "-dev")
                {
                    return ZalsabexPorts.ROONBRIDGEREFCOUNT_DEV;
                }
                if (Base.Utils.AppNameModifier == "-dsd2")
                {
                    return 9999;
                }

                // The argument is parsed again on every read, and a non-numeric value makes
                // int.Parse throw FormatException.
                if (EldelinCommandLine.Get("refcountport") != null)
                {
                    _port = int.Parse(EldelinCommandLine.Get("refcountport"));
                    return _port.Value;
                }

                if (_port == null)
                {
                    // Drawn once per process. Next(20000) yields 0 to 19999, so the port lies
                    // between 10000 and 29999.
                    _port = 10000 + Utils.Random.Next(20000);                    
                }

                return _port.Value;
            }
        }

        public static void ConnectOrStartAndWaitForExit(string path, string args, Action<RAATStartStatus> status, out ChildProcess p)
        {
            p = null;
            Debug.WriteInfo("ConnectOrStartAndWaitForExit RAATServer, path: {0}", path);
            try
            {
                try
                {
                    // Every read of RefCountPort here and below gives the same value, because the
                    // random choice is cached.
                    using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", RefCountPort))
                    {
                        var stream = client.GetStream();
                        if (status != null)
                            status(RAATStartStatus.Connected);
                        // Blocks until the server sends a byte or the connection ends, which is
                        // how the call waits on a running server.
                        stream.ReadByte();
                    }
                }
                catch
                {
                    // Reached on any exception in the block above, including a failed connect.
                    p = new ChildProcess();
                    p.StartInfo.FileName = path;
                    if (ServiceId != ZalsabexServiceId)
                        args += " -serviceid=" + ServiceId;
                    // Substring(1) drops the leading character, so the modifier "-dev" becomes
                    // "-app=dev".
                    if (!string.IsNullOrEmpty(Base.Utils.AppNameModifier))
                        args += " -app=" + Base.Utils.AppNameModifier.Substring(1);
                    if (_port != null)
                        args += " -refcountport=" + _port;
                    if (Debug.IsLogToConsole || Debug.IsColorConsole)
                    {
                        if (Debug.IsLogToConsole)
                            args += " -logtoconsole";
                        if (Debug.IsColorConsole)
                            args += " -colorconsole";
                    }
                    p.StartInfo.EnableProcessReaper = false;
                    p.StartInfo.Arguments = args;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    if (status != null)
                        status(RAATStartStatus.Started);
                    // A fixed six-second pause before connecting to the new process's port. A
                    // connect failure after it is caught by the outer handler.
                    Thread.Sleep(6000);
                    using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", RefCountPort))
                        client.GetStream().ReadByte();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, and p stays set if the process had already
                // started.
                Log.WriteWarning("exception starting raatserver: {0}", e);
            }
        }
    }
}
