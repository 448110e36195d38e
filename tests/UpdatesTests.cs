using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eldelin.Stubs;
using Xunit;
using Status = Eldelin.Updates.UpdateStatus;

namespace Eldelin.Tests
{
    // Updates is one per process and watches for good once started, so each test starts from
    // whatever status the last one left.
    public class UpdatesTests : UpdateTestBase
    {
        static Updates U => Updates.Instance;
        static readonly FieldInfo VersionField = typeof(Debug).GetField("_version", BindingFlags.NonPublic | BindingFlags.Static);
        readonly object _version = VersionField.GetValue(null);
        readonly List<Status> _seen = new List<Status>();
        Status? _last;

        public UpdatesTests()
        {
            VersionField.SetValue(null, null);
            EldelinCommandLine.Init(new[] { "-version=100:1.0:test" });
            U.DeviceId = "D";
            U.IsSupported = true;
            U.Changed += _Changed;
        }

        // Its first scan is posted 30 s on to the context it starts under: to one that is no longer
        // run by then.
        IDisposable Watching()
        {
            var cx = Pumping();
            U.StartWatching();
            return cx;
        }

        public override void Dispose()
        {
            U.Changed -= _Changed;
            U.Mode = Updates.UpdateMode.AutoCompatible;
            EldelinCommandLine.Init(new string[0]);
            VersionField.SetValue(null, _version);
            base.Dispose();
        }

        // Each new status once (Changed also comes for progress and mode); install results
        // arrive on a pool thread.
        void _Changed(Updates u)
        {
            lock (_seen)
                if (_last != u.Status)
                    _seen.Add((_last = u.Status).Value);
        }

        void Expect(params Status[] statuses)
        {
            Until(() => { lock (_seen) return _seen.Count >= statuses.Length; });
            lock (_seen)
            {
                Assert.Equal(statuses, _seen);
                _seen.Clear();
            }
        }

        [Fact]
        public void CheckForUpdatesDownloadsInstallsAndRelaunches()
        {
            using var cx = Watching();
            Assert.True(U.IsSupported);
            U.CheckForUpdates();
            Expect(Status.Checking, Status.UpToDate);

            int relaunched = 0;
            U.SetRelaunch(() => Interlocked.Increment(ref relaunched));
            Server.Add(200, "2.0", "test", "Recommended", Archive("2.0"));
            U.CheckForUpdates();
            Expect(Status.Checking, Status.Available, Status.Downloading, Status.Installing, Status.Pending);
            Assert.Equal(200, U.AvailableVersion.MachineValue);
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(Bundle, "update", "Contents", "VERSION")));
            Assert.Equal(0, relaunched);

            U.DownloadAndInstallAndRelaunch();
            Assert.Equal(1, relaunched);
        }

        [Fact]
        public void FailedScanOrDownloadEndsInErrorAndClearsTheFlags()
        {
            using var cx = Watching();
            TestBits.Set(UrlBit, "http://127.0.0.1:1/update/");
            U.CheckForUpdates();
            // Asked for while checking: the flags wait for the check, whose failure clears them.
            U.DownloadAndInstallAndRelaunch();
            Expect(Status.Checking, Status.Error);

            // No download is left asked for: an optional update waits when asked always.
            var other = new UpdateService();
            other.Add(300, "3.0", "test", "Optional", Archive("3.0"));
            TestBits.Set(UrlBit, other.Url);
            U.Mode = Updates.UpdateMode.AskAlways;
            U.CheckForUpdates();
            Expect(Status.Checking, Status.Available);
            Assert.Equal(Status.Available, U.Status);

            other.Dispose();
            U.DownloadAndInstall();
            Expect(Status.Downloading, Status.Error);
        }
    }
}
