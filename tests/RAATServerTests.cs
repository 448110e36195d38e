/*
 * Tests how RAATServer picks its refcount port and how ConnectOrStartAndWaitForExit works. That
 * method connects to a server already listening on the port or starts one from the given
 * executable, reports Connected or Started through the callback, and returns once the connection
 * closes. The tests change the global application name and command line, and Dispose restores the
 * saved name and clears the command line after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class RAATServerTests : IDisposable
    {
        /// <summary>
        /// Captured when the test instance is created so that Dispose can restore the name each
        /// test overrides.
        /// </summary>
        readonly string _appname = Base.Utils.AppName;
        readonly string _modifier = Base.Utils.AppNameModifier;

        public void Dispose()
        {
            EldelinCommandLine.Init(new string[0]);
            // A null saved name falls back to "Eldelin", and the saved modifier is appended to
            // form the full name.
            string name = _appname ?? "Eldelin";
            Base.Utils.SetApplicationName(name, name + _modifier);
        }

        internal static string Stub(string name)
        {
            // Goes four levels up from the test output directory and then into stubs/bin.
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/bin", name));
        }

        // A program named with a modifier of its own has no fixed refcount port: it comes from the
        // command line.
        static int UseFreePort()
        {
            // A free port avoids clashing with any fixed port, and the "-test" modifier makes
            // RefCountPort read -refcountport from the command line.
            int port = HttpEchoServer.FreePort();
            Base.Utils.SetApplicationName("Eldelin", "Eldelin-test");
            EldelinCommandLine.Init(new[] { "-refcountport=" + port });
            return port;
        }

        [Fact]
        public void ConnectOrStart_StartsTheServer_AndWaitsUntilItClosesTheConnection()
        {
            UseFreePort();
            var statuses = new List<RAATStartStatus>();
            var sw = Stopwatch.StartNew();

            // Nothing listens on the fresh port, so the executable is started and p receives the
            // child process.
            RAATServer.ConnectOrStartAndWaitForExit(Stub("raatserver"), "", statuses.Add, out ChildProcess p);

            Assert.Equal(new[] { RAATStartStatus.Started }, statuses);
            Assert.NotNull(p);
            // The library gives the server 6 s to listen; the stand-in holds the connection 1 s.
            Assert.True(sw.Elapsed >= TimeSpan.FromSeconds(6.8), "returned after " + sw.Elapsed);

            // The started server runs on: the next caller connects to it.
            statuses.Clear();
            // A path that cannot exist shows that nothing is started: the call must connect to the
            // server left running above.
            RAATServer.ConnectOrStartAndWaitForExit("/nonexistent", "", statuses.Add, out p);
            Assert.Equal(new[] { RAATStartStatus.Connected }, statuses);
            Assert.Null(p);
        }

        [Fact]
        public async Task ConnectOrStart_ConnectsToARunningServer_AndReturnsWhenItCloses()
        {
            var server = new TcpListener(IPAddress.Loopback, UseFreePort());
            server.Start();
            bool closing = false;
            // The accepted client is held for 200 ms, and the flag is set before the connection is
            // disposed, so a caller that returns only after the close must see closing as true.
            var serve = Task.Run(() =>
            {
                using (server.AcceptTcpClient())
                {
                    Thread.Sleep(200);
                    Volatile.Write(ref closing, true);
                }
                server.Stop();
            });
            var statuses = new List<RAATStartStatus>();

            RAATServer.ConnectOrStartAndWaitForExit("/nonexistent", "", statuses.Add, out ChildProcess p);

            Assert.True(Volatile.Read(ref closing));
            Assert.Equal(new[] { RAATStartStatus.Connected }, statuses);
            Assert.Null(p);
            await serve;
        }

        [Theory]
        [InlineData("", 9004)]
        [InlineData("-dev", 9005)]
        [InlineData("-dsd2", 9999)]
        [InlineData("-test", 12345)]
        public void RefCountPort_IsFixedForTheKnownModifiers_ElseTakenFromTheCommandLine(string modifier, int port)
        {
            // "", "-dev" and "-dsd2" map to fixed ports and ignore -refcountport=12345, while
            // "-test" takes the port from the command line.
            Base.Utils.SetApplicationName("Eldelin", "Eldelin" + modifier);
            EldelinCommandLine.Init(new[] { "-refcountport=12345" });

            Assert.Equal(port, RAATServer.RefCountPort);
        }
    }
}
