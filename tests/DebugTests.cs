using System;
using System.IO;
using System.Text;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class DebugTests : IDisposable
    {
        public void Dispose()
        {
            EldelinCommandLine.Init(new string[0]);
            Log.Init(new NullLogWriter());
        }

        [Fact]
        public void InitLogsToAFileUnderTheLocalApplicationData()
        {
            Debug.Init("EldelinTest");
            Debug.WriteInfo("plain {braces} kept");
            Debug.WriteWarning("{0} of {1} found", 3, 4);

            var text = File.ReadAllText(Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Logs", "EldelinTest_log.txt"));
            Assert.Contains(" Info: Starting EldelinTest v" + Debug.Version + " on ", text);
            Assert.Contains(" Info: plain {braces} kept\n", text);
            Assert.Contains(" Warn: 3 of 4 found\n", text);
        }

        [Theory]
        [InlineData("-logtoconsole", false)]
        [InlineData("-colorconsole", false)]
        [InlineData("-logtoconsole", true)]
        public void ConsoleFlagsLogToTheConsoleUnlessAWriterIsGiven(string flag, bool writer)
        {
            EldelinCommandLine.Init(new[] { flag });
            var console = new StringWriter();
            var given = new LogCapture();
            var old = Console.Out;
            Console.SetOut(console);
            try
            {
                if (writer)
                {
                    Debug.Init("EldelinConsole", new PassThroughDebugWriter(given));
                }
                else
                {
                    Debug.Init("EldelinConsole");
                }
                Debug.WriteError("disk {0} full", "C");
            }
            finally
            {
                Console.SetOut(old);
            }

            var text = (writer ? given : console).ToString();
            Assert.Contains("Info: Starting EldelinConsole v", text);
            Assert.Contains("Error: disk C full", text);
            Assert.DoesNotContain("EldelinConsole", (writer ? console : given).ToString());
            Assert.True(flag == "-logtoconsole" ? Debug.IsLogToConsole : Debug.IsColorConsole);
        }

        [Theory]
        [InlineData("-version=1234:1.2 (build 34):earlyaccess", "1234\n1.2 (build 34)\nearlyaccess", null)]
        [InlineData("-version=beta:1.2:earlyaccess", null, "Invalid machine version specified: beta")]
        [InlineData("-version=1234:1.2", null, "Invalid version override specified: 1234:1.2")]
        [InlineData("-other", null, null)]
        public void VersionFromTheCommandLineElseFromTheShippedAsset(string arg, string expected, string warning)
        {
            var log = new LogCapture();
            Log.Init(new PassThroughDebugWriter(log));
            var core = new FreshCore(arg);

            dynamic version = core.Get("Debug", "Version");

            expected = expected ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../Resources/VERSION")).TrimEnd('\n');
            Assert.Equal(expected, (string)version.Serialize('\n'));
            Assert.Equal(warning == null ? new string[0] : new[] { "Warn: " + warning }, log.Lines("version"));
        }

        [Fact]
        public void SerialNumberAndSupportIdAreMadeOnceAndKeptInTheRegistry()
        {
            var first = new FreshCore();
            Assert.Equal("", first.Get("Debug", "SerialNumber"));
            first.Call("Debug", "Init", "EldelinSerial", new NullLogWriter());
            var serial = (string)first.Get("Debug", "SerialNumber");
            var support = (string)first.Get("Debug", "SupportId");

            Assert.True(Guid.TryParse(serial, out _));
            Assert.Equal(serial.ToUpperInvariant(), serial);
            Assert.NotEqual(serial, support);
            Assert.Equal(serial, EldelinRegistry.Get("", "id").String);
            Assert.Equal(support, EldelinRegistry.Get("", "supportid").String);

            var next = new FreshCore();
            next.Call("Debug", "Init", "EldelinSerial", new NullLogWriter());
            Assert.Equal(serial, next.Get("Debug", "SerialNumber"));
            Assert.Equal(support, next.Get("Debug", "SupportId"));
        }

        [Fact]
        public void PassThroughToDebugLogReadsAChildsLinesBackIntoTheirLevels()
        {
            var child = new StringWriter();
            var childlog = new PassThroughDebugWriter(child);
            child.WriteLine("starting up");
            childlog.WriteInfo("ready");
            childlog.WriteDebug("state 1");
            childlog.WriteWarning("slow");
            child.WriteLine("   ");
            childlog.WriteError("failed: System.Exception: boom\n   at Child.Run()");
            childlog.WriteCritical("giving up");
            childlog.WriteTrace("exit");
            var log = new LogCapture();
            Log.Init(new PassThroughDebugWriter(log));

            PassThroughDebugWriter.PassThroughToDebugLog("[child]", new MemoryStream(Encoding.UTF8.GetBytes(child.ToString())));

            Assert.True(log.WaitFor("Trace: [child] exit"));
            Assert.Equal(new[]
            {
                "Trace: [child] starting up", "Info: [child] ready", "Debug: [child] state 1", "Warn: [child] slow",
                "Error: [child] failed: System.Exception: boom", "Error: [child] at Child.Run()",
                "Critical: [child] giving up", "Trace: [child] exit",
            }, log.Lines("[child]"));
        }
    }
}
