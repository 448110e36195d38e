using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class FileLogWriterTests : IDisposable
    {
        /// <summary>
        /// Every instance logs into its own fresh directory, so theories and parallel classes never
        /// see each other's files.
        /// </summary>
        private readonly string _dir = Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "LogTests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A -logfiles argument set by a test stays in the static command line, so it is reset
            // here.
            EldelinCommandLine.Init(new string[0]);
            Directory.Delete(_dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_dir, name);
        }

        private string Read(string name)
        {
            using (var s = File.OpenRead(PathOf(name)))
            using (var r = new StreamReader(name.EndsWith(".gz") ? new GZipStream(s, CompressionMode.Decompress) : s))
            {
                return r.ReadToEnd();
            }
        }

        private string Messages(string name)
        {
            // Only "Info: line NN" entries ending in a newline are picked up, in file order. Any
            // prefix the writer adds before them is ignored.
            return string.Join(",", Regex.Matches(Read(name), @"Info: (line \d+)\n").Select(m => m.Groups[1].Value));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RollsPastMaxSizeKeepingNumlogsFiles(bool gzip)
        {
            // An earlier run's log is rolled away at start, and its size does not count.
            Directory.CreateDirectory(_dir);
            File.WriteAllText(PathOf("app_log.txt"), new string('x', 90));
            var w = new FileLogWriter("app", _dir, 100, 3, gzip);
            // Each line is 37 characters, so every third line passes 100 and rolls: 6 rolls, 3 kept.
            for (int i = 1; i <= 15; i++)
            {
                w.WriteInfo("line " + i.ToString("00"));
            }

            var ext = gzip ? ".txt.gz" : ".txt";
            // app_log.txt is absent: the 15th line's roll moved it away, and the file only comes
            // back on the next write.
            Assert.Equal(new[] { "app_log.01" + ext, "app_log.02" + ext, "app_log.03" + ext },
                Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal("line 13,line 14,line 15", Messages("app_log.01" + ext));
            Assert.Equal("line 10,line 11,line 12", Messages("app_log.02" + ext));
            Assert.Equal("line 07,line 08,line 09", Messages("app_log.03" + ext));

            w.WriteInfo("line 16");
            Assert.Equal("line 16", Messages("app_log.txt"));
        }

        [Theory]
        [InlineData("-logfiles=2", 3)]
        [InlineData("-logfiles=x", 4)]
        [InlineData("-other", 4)]
        [InlineData("-logfiles=1", 0)]
        public void AnEarlierRunsLogIsRolledAtStartKeepingLogfilesFiles(string arg, int files)
        {
            EldelinCommandLine.Init(new[] { arg });
            var names = new[] { "app_log.txt", "app_log.01.txt", "app_log.02.txt", "app_log.03.txt" };
            Directory.CreateDirectory(_dir);
            for (int i = 0; i < 3; i++)
            {
                // app_log.txt holds run 4, .01 run 3 and .02 run 2. No .03 exists yet.
                File.WriteAllText(PathOf(names[i]), "run " + (4 - i) + "\n");
            }
            if (files == 0)
            {
                // A value of 1 is refused when the writer is built.
                Assert.Throws<ArgumentException>(() => new FileLogWriter("app", _dir));
                return;
            }

            new FileLogWriter("app", _dir).WriteInfo("run 5");

            // The files kept are the live log plus that many rolled ones, so 2 gives 3. A bad or
            // absent value keeps all three earlier runs here.
            Assert.Equal(names.Take(files).OrderBy(x => x, StringComparer.Ordinal),
                Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            // Each earlier run has moved down one place. [^5..] keeps just "run N" of each file.
            Assert.Equal(new[] { "run 5", "run 4", "run 3", "run 2" }.Take(files), names.Take(files).Select(n => Read(n).Trim()[^5..]));
        }

        [Fact]
        public void FreezeHoldsFileWritersUntilUnfreezeWhileOthersGoOn()
        {
            var others = new LogCapture();
            var multi = new MultiLogWriter(new ILogWriter[] { new PassThroughDebugWriter(others), new FileLogWriter("app", _dir) });
            multi.WriteInfo("line 1");

            multi.Freeze();
            var write = Task.Run(() => multi.WriteInfo("line 2"));
            Assert.True(others.WaitFor("Info: line 2"));
            Assert.False(write.Wait(200));
            // After Unfreeze the held line must go to a new app_log.txt, not to the moved file.
            File.Move(PathOf("app_log.txt"), PathOf("moved.txt"));
            multi.Unfreeze();

            Assert.True(write.Wait(5000));
            Assert.Equal("line 1", Messages("moved.txt"));
            Assert.Equal("line 2", Messages("app_log.txt"));
            Assert.Equal("Info: line 1" + Environment.NewLine + "Info: line 2" + Environment.NewLine, others.ToString());
        }
    }
}
