/*
 * Checks that prefixed Logger text reaches both the shared log, captured through Log.Init, and the
 * Message event of the logger and its parents. It also checks that debug text reaches the log only
 * when a command-line flag, a test bit or the debug argument turns it on. Dispose resets both
 * statics, so later tests see neither these arguments nor the capture.
 */
using System;
using System.Collections.Generic;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly LogCapture _log = new LogCapture();

        public LoggerTests()
        {
            Log.Init(new PassThroughDebugWriter(_log));
        }

        public void Dispose()
        {
            EldelinCommandLine.Init(new string[0]);
            Log.Init(new NullLogWriter());
        }

        [Fact]
        public void PrefixedMessagesReachTheLogAndTheMessageEventOfEveryParent()
        {
            var parent = new Logger("net");
            var child = parent.WithPrefix("sood");
            var seen = new List<string>();
            // Records the level, the prefixed text and a trailing ! when an exception came with
            // the message.
            parent.Message += (level, msg, e) => seen.Add(level + " " + msg + (e == null ? "" : " !"));

            child.WriteInfo("found {0} devices", 2);
            // With no arguments the braces are written as they stand, not read as a format.
            child.WriteWarning("{not a format}");
            parent.WriteException("failed", new InvalidOperationException("boom"));
            // This logger has no handlers, so its line shows only in the log.
            new Logger(prefixes: new[] { "a", "b" }).WriteCritical("both");

            Assert.Equal(new[] { "Info [net] [sood] found 2 devices", "Warning [net] [sood] {not a format}", "Exception [net] failed !" }, seen);
            // The log names levels differently from the event (Warn, Error) and appends the
            // exception's type and message.
            Assert.Equal(new[] { "Info: [net] [sood] found 2 devices", "Warn: [net] [sood] {not a format}",
                "Error: [net] failed System.InvalidOperationException: boom" }, _log.Lines("[net]"));
            Assert.Equal(new[] { "Critical: [a] [b] both" }, _log.Lines("[a]"));
            // Each option accepts either its single or its plural form, and passing both throws.
            Assert.Throws<ArgumentException>(() => new Logger(prefix: "a", prefixes: new[] { "b" }));
            Assert.Throws<ArgumentException>(() => new Logger(debugflag: "a", debugflags: new[] { "b" }));
            Assert.Throws<ArgumentException>(() => new Logger(bit: "a", bits: new[] { "b" }));
        }

        [Theory]
        [InlineData("", false, false, false)]
        [InlineData("-sooddebug", false, false, true)]
        [InlineData("-other", false, false, false)]
        [InlineData("", true, false, true)]
        [InlineData("-other", false, true, true)]
        public void DebugTextReachesTheLogOnlyWhenItsBitOrFlagIsOn(string arg, bool bit, bool debug, bool logged)
        {
            EldelinCommandLine.Init(new[] { arg });
            var logger = new Logger("sood", debugflag: "sooddebug", bit: "eldelin.test.sood_debug", debug: debug);
            // The bit is set only after the logger exists, and the row with it on still expects a
            // log line.
            TestBits.Set("eldelin.test.sood_debug", bit);
            var seen = new List<string>();
            logger.Message += (level, msg, e) => seen.Add(level + " " + msg);

            logger.WriteDebug("state {0}", 1);

            // In every row the Message event gets the debug text; only the log depends on the
            // switches.
            Assert.Equal(new[] { "Debug [sood] state 1" }, seen);
            Assert.Equal(logged ? new[] { "Debug: [sood] state 1" } : new string[0], _log.Lines("[sood]"));
        }
    }
}
