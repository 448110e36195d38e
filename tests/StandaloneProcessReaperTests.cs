/*
 * Tests that a child started with reaping enabled is handed to the configured reaper exactly once,
 * with the current process as parent, and that disposing it ends the child; with reaping off
 * nothing is handed on. A child's end is seen as its redirected standard output reaching end of
 * stream. Dispose clears the static reaper and the environment variable so that these process-wide
 * settings do not carry over into the next test. A reaper path that cannot be started must still
 * leave the child starting normally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class StandaloneProcessReaperTests : IDisposable
    {
        public void Dispose()
        {
            ChildProcess.ProcessReaper = null;
            Environment.SetEnvironmentVariable("ELDELIN_PROCESS_REAPER", null);
        }

        // Counts what it is handed, and hands it on to the standalone reaper.
        class CountingReaper : IProcessReaper
        {
            public readonly List<int> Parents = new List<int>();
            readonly StandaloneProcessReaper _reaper = new StandaloneProcessReaper();

            public IDisposable ReapProcess(int parentpid, int childpid)
            {
                lock (Parents)
                {
                    Parents.Add(parentpid);
                    // A second hand-off throws, so anything beyond the one child started shows up
                    // as an error instead of only as a larger count.
                    if (Parents.Count > 1)
                        throw new InvalidOperationException("handed on more than one process");
                }
                return _reaper.ReapProcess(parentpid, childpid);
            }
        }

        static ChildProcess Start(string file, string args, bool reap = true)
        {
            // Standard output is redirected so the tests can watch for its end; reap sets
            // EnableProcessReaper and defaults to on.
            var p = new ChildProcess { StartInfo = { FileName = file, Arguments = args, RedirectStandardOutput = true, EnableProcessReaper = reap } };
            p.Start();
            return p;
        }

        // The child's standard output reaches its end once the child has gone.
        static async Task<bool> EndsWithin(Stream output, int ms)
        {
            // A read of one byte that returns 0 means end of stream. WhenAny yields whichever
            // finishes first, so the read must finish within ms and also return 0; a byte of
            // output counts as not ended.
            var end = output.ReadAsync(new byte[1], 0, 1);
            return await Task.WhenAny(end, Task.Delay(ms)) == end && end.Result == 0;
        }

        [Fact]
        public async Task ReapedChild_EndsWhenItIsDisposed()
        {
            ChildProcess.ProcessReaper = new StandaloneProcessReaper();
            var p = Start("sleep", "30");
            // The stream is taken before Dispose so the test still holds it afterwards.
            var output = p.StandardOutput;

            p.Dispose();

            // Left alone, sleep 30 would keep output open well past 5000 ms, so an end within that
            // time shows that disposing ended the child.
            Assert.True(await EndsWithin(output, 5000));
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void OnlyTheChildIsHandedToTheReaper_WhenEnabled(bool enabled, int handedOn)
        {
            var reaper = new CountingReaper();
            ChildProcess.ProcessReaper = reaper;

            using (Start("sleep", "2", enabled))
            {
                // Checked while the child (sleep 2) is still running: one hand-off with reaping on
                // and none with it off, and every parent pid is this process's id.
                Assert.Equal(handedOn, reaper.Parents.Count);
                Assert.All(reaper.Parents, pid => Assert.Equal(Environment.ProcessId, pid));
            }
        }

        [Fact]
        public void ChildStillStarts_WhenItsReaperCannotBeStarted()
        {
            // Points the reaper at a path that does not exist; the echo child must still start and
            // its whole output must arrive.
            Environment.SetEnvironmentVariable("ELDELIN_PROCESS_REAPER", "/nonexistent/processreaper");
            ChildProcess.ProcessReaper = new StandaloneProcessReaper();

            using (var p = Start("echo", "started"))
                Assert.Equal("started\n", new StreamReader(p.StandardOutput).ReadToEnd());
        }
    }
}
