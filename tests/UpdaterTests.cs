/*
 * Tests the updater against a local update server. UpdateTestBase builds a temporary folder with a
 * bundle folder and a download folder, points the update url bit and environment variables at
 * them, puts stub programs first on PATH, and undoes each setting in Dispose. Updater.Instance is
 * a singleton, so UpdaterTests swaps its private delegate fields for its own handlers and restores
 * them afterwards; each handler queues an event with its thread id. Next pumps work posted to the
 * test thread through Until until an event arrives, so tests can check that events are raised on
 * the caller's context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Eldelin.Stubs;
using Xunit;

namespace Eldelin.Tests
{
    /// <summary>
    /// An update server, a bundle "Eldelin.app" and a download folder in a temporary folder,
    /// stubs/bin first on PATH (hdiutil); Pumping puts a context on the test thread that Until
    /// runs (in the test method: xunit may construct and dispose on other threads).
    /// </summary>
    public abstract class UpdateTestBase : IDisposable
    {
        protected const string UrlBit = "zalsabex.broker.update_url";
        protected readonly UpdateService Server = new UpdateService();
        protected readonly string Tmp = Directory.CreateTempSubdirectory("eldelin-update").FullName;
        protected string Bundle => Path.Combine(Tmp, "Eldelin.app");
        /// <summary>
        /// The value each variable had before Env first changed it, restored in Dispose.
        /// </summary>
        readonly Dictionary<string, string> _env = new Dictionary<string, string>();
        /// <summary>
        /// Saved so Dispose can put it back after the constructor changes it.
        /// </summary>
        readonly string _product = Debug.Product;
        QueueContext _pump;

        protected UpdateTestBase()
        {
            TestBits.Set(UrlBit, Server.Url);
            Directory.CreateDirectory(Bundle);
            Env("ZALSABEX_INSTALL_TMPDIR", Directory.CreateDirectory(Path.Combine(Tmp, "dl")).FullName);
            Env("ELDELIN_MAIN_BUNDLE_PATH", Bundle);
            // The stubs folder is found from the path of one stub and put ahead of the existing
            // PATH.
            Env("PATH", Path.GetDirectoryName(RAATServerTests.Stub("hdiutil")) + ":" + Environment.GetEnvironmentVariable("PATH"));
            Debug.Product = "Eldelin";
            // The test thread may be a pool thread that Until blocks, and the code waits on HTTP
            // from pool threads: room for both on a machine with few cores.
            ThreadPool.SetMinThreads(16, 16);
        }

        public virtual void Dispose()
        {
            Server.Dispose();
            TestBits.Set(UrlBit, null, true);
            foreach (var kvp in _env)
                Environment.SetEnvironmentVariable(kvp.Key, kvp.Value);
            Debug.Product = _product;
            Directory.Delete(Tmp, true);
        }

        protected void Env(string name, string value)
        {
            // TryAdd keeps only the first value, so setting a name twice still restores what it
            // had before the test.
            _env.TryAdd(name, Environment.GetEnvironmentVariable(name));
            Environment.SetEnvironmentVariable(name, value);
        }

        protected IDisposable Pumping()
        {
            // Until reads _pump.Posted, so Pumping must come first; without it, Until throws as
            // soon as done returns false.
            return _pump = new QueueContext();
        }

        /// <summary>
        /// Runs what is posted to the test thread until done.
        /// </summary>
        protected void Until(Func<bool> done)
        {
            // Thirty-second ceiling; each pass waits up to 20 ms for posted work, so done is
            // checked again often.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                if (_pump.Posted.TryTake(out var a, 20))
                    a();
            }
        }

        /// <summary>
        /// A tar archive holding Eldelin.app/Contents/VERSION with the given text.
        /// </summary>
        protected static byte[] Archive(string text)
        {
            var ms = new MemoryStream();
            // true leaves ms open after the writer is disposed, so ToArray can still read it.
            using (var w = new TarWriter(ms, true))
                w.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "Eldelin.app/Contents/VERSION") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
            return ms.ToArray();
        }
    }

    public class UpdaterTests : UpdateTestBase
    {
        static readonly Version V100 = new Version(100, "1.0", "test");
        static Updater U => Updater.Instance;
        /// <summary>
        /// Every private instance field of Updater whose type is a delegate, which takes in the
        /// fields backing its events.
        /// </summary>
        readonly FieldInfo[] _fields = typeof(Updater).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)).ToArray();
        readonly object[] _saved;
        readonly BlockingCollection<(string What, object Arg, int Thread)> _events = new BlockingCollection<(string, object, int)>();

        public UpdaterTests()
        {
            // Only this test's handlers: Updates, once watching, keeps its own on the singleton.
            _saved = _fields.Select(f => f.GetValue(U)).ToArray();
            // Cleared so handlers added elsewhere do not fire during this test.
            foreach (var f in _fields)
                f.SetValue(U, null);
            U.UpdateAvailable += u => Add("available", u);
            U.UpdateNotNeeded += () => Add("notneeded", null);
            U.ScanFailed += e => Add("scanfailed", e);
            U.DownloadProgressChanged += (u, p) => Add("progress", p);
            U.DownloadCompleted += u => Add("downloaded", u);
            U.DownloadFailed += (u, e) => Add("downloadfailed", e);
            U.InstallCompleted += u => Add("installed", u);
            U.InstallFailed += (u, e) => Add("installfailed", e);
        }

        public override void Dispose()
        {
            // Puts the saved delegates back, field by field.
            for (int i = 0; i < _fields.Length; i++)
                _fields[i].SetValue(U, _saved[i]);
            base.Dispose();
        }

        void Add(string what, object arg)
        {
            _events.Add((what, arg, Environment.CurrentManagedThreadId));
        }

        (string What, object Arg, int Thread) Next(string skip = null)
        {
            (string What, object Arg, int Thread) e = default;
            // Events named skip are dropped; between tries Until runs posted work, so handlers
            // posted to this thread get to run.
            Until(() => _events.TryTake(out e) && e.What != skip);
            return e;
        }

        Update Scan()
        {
            U.ScanOnce("S", null, null, "D", "", "test", V100);
            var e = Next();
            Assert.Equal("available", e.What);
            return (Update)e.Arg;
        }

        Update Download()
        {
            var u = Scan();
            U.DownloadUpdate(u);
            // Progress events before it are skipped.
            Assert.Equal("downloaded", Next("progress").What);
            return u;
        }

        [Fact]
        public void ScanOnceReportsOnTheCallersContext()
        {
            using var cx = Pumping();
            // The 3.0 release is on the beta branch, so a scan on the test branch at version 100
            // gets 2.0.
            Server.Add(200, "2.0", "test", "Recommended", Archive("2.0"));
            Server.Add(300, "3.0", "beta", "Optional", Archive("3.0"));
            var u = Scan();
            Assert.Equal(new object[] { 200, "2.0", "test", UpdatePriority.Recommended, false },
                new object[] { u.Version.MachineValue, u.Version.DisplayValue, u.Version.Branch, u.Priority, u.IsDownloaded });

            // At version 200 on the same branch there is nothing newer, and notneeded arrives on
            // this thread.
            U.ScanOnce("S", "user", "core", "D", "", "test", new Version(200, "2.0", "test"));
            var e = Next();
            Assert.Equal(("notneeded", Environment.CurrentManagedThreadId), (e.What, e.Thread));

            // A url the scan cannot reach; that failure is also reported on this thread.
            TestBits.Set(UrlBit, "http://127.0.0.1:1/update/");
            U.ScanOnce("S", null, null, "D", "", "test", V100);
            e = Next();
            Assert.Equal(("scanfailed", Environment.CurrentManagedThreadId), (e.What, e.Thread));
        }

        [Fact]
        public void ScanInBackgroundAsksItsCallbackAndScansOnItsInterval()
        {
            using var cx = Pumping();
            Server.Add(200, "2.0", "test", "Optional", Archive("2.0"));
            int calls = 0;
            GetApplicationInfoDelegate info = (out string serial, out string userid, out string coredeviceid, out string deviceid, out string product, out string branding, out string branch, out Version version) =>
            {
                serial = "S"; userid = coredeviceid = null; deviceid = "D"; product = "Eldelin"; branding = ""; branch = "test"; version = V100;
                // Returns false on the first call and true after that.
                return Interlocked.Increment(ref calls) > 1;
            };
            // 800 ms between rounds.
            U.ScanInBackground(info, TimeSpan.FromMilliseconds(800));
            try
            {
                // The first round is skipped by the callback; the same update is reported once.
                Assert.Equal("available", Next().What);
                Assert.Equal(2, calls);
                // The next round finds the same update and reports notneeded, not available again.
                Assert.Equal("notneeded", Next().What);
                Assert.Equal(3, calls);
            }
            finally
            {
                // An infinite interval is passed to halt background scans, and ResetUpdate clears
                // the update found, so later tests start afresh.
                U.ScanInBackground(info, Timeout.InfiniteTimeSpan);
                U.ResetUpdate();
            }
        }

        [Fact]
        public void DownloadedUpdateInstallsItsContentsIntoTheBundle()
        {
            using var cx = Pumping();
            var archive = Archive("2.0");
            Server.Add(200, "2.0", "test", "Optional", archive);
            var u = Scan();
            U.DownloadUpdate(u);
            var progress = new List<object>();
            (string What, object Arg, int Thread) e;
            while ((e = Next()).What == "progress")
                progress.Add(e.Arg);
            Assert.Equal("downloaded", e.What);
            // The last progress report is 100, and the downloaded file equals the served archive
            // byte for byte.
            Assert.Equal(100, progress.Last());
            Assert.Equal(archive, File.ReadAllBytes(u.PathOnDisk));

            U.InstallUpdate(u);
            Assert.Equal("installed", Next().What);
            // The contents land in an update folder inside the bundle, and the downloaded file is
            // then removed.
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(Bundle, "update", "Contents", "VERSION")));
            Assert.False(File.Exists(u.PathOnDisk));
        }

        [Fact]
        public void FailedDownloadsAndInstallsAreReportedOnce()
        {
            using var cx = Pumping();
            // Nothing answers at the update's url any more.
            var gone = new UpdateService();
            gone.Add(200, "2.0", "test", "Optional", Archive("2.0"));
            TestBits.Set(UrlBit, gone.Url);
            var g = Scan();
            gone.Dispose();
            U.DownloadUpdate(g);
            Assert.Equal("downloadfailed", Next().What);

            TestBits.Set(UrlBit, Server.Url);
            Server.Add(200, "2.0", "test", "Optional", Encoding.UTF8.GetBytes("not an archive"));
            var u = Download();
            // With the bundle path set to the temporary folder itself, the install is refused with
            // a message starting "unexpected bundlepath".
            Env("ELDELIN_MAIN_BUNDLE_PATH", Tmp);
            U.InstallUpdate(u);
            var e = Next();
            Assert.Equal("installfailed", e.What);
            Assert.StartsWith("unexpected bundlepath", ((Exception)e.Arg).Message);

            // hdiutil cannot attach the image.
            Env("ELDELIN_MAIN_BUNDLE_PATH", Bundle);
            U.InstallUpdate(u);
            Assert.Equal("update installer exited with 3", ((Exception)Next().Arg).Message);
            Assert.False(Directory.Exists(Path.Combine(Bundle, "update")));

            // The script cannot be written.
            Directory.Delete(Path.Combine(Tmp, "dl"), true);
            U.InstallUpdate(u);
            Assert.IsType<DirectoryNotFoundException>(Next().Arg);
            // No second event comes within 500 ms, so each failure is reported once.
            Assert.False(_events.TryTake(out e, 500), e.What);
        }
    }
}
