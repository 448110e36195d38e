/*
 * Pairs a writer that tags each line with its level and a reader that parses those tags back. The
 * writer sends "Level: text" lines to a TextWriter. PassThroughToDebugLog reads such lines from a
 * stream and replays them through Debug at the matching level, with a prefix from the caller. The
 * tags must match exactly in both halves, including the short "Warn: " used for warnings.
 */
namespace Eldelin
{
    using System;
    using System.IO;
    using Base;

    public class PassThroughDebugWriter : ILogWriter
    {
        private readonly TextWriter _tw;

        public PassThroughDebugWriter(TextWriter tw)
        {
            _tw = tw;
        }

        public void WriteDebug(string s)
        {
            _tw.WriteLine("Debug: " + s);
        }

        public void WriteTrace(string s)
        {
            _tw.WriteLine("Trace: " + s);
        }

        public void WriteInfo(string s)
        {
            _tw.WriteLine("Info: " + s);
        }

        public void WriteWarning(string s)
        {
            _tw.WriteLine("Warn: " + s);
        }

        public void WriteError(string s)
        {
            _tw.WriteLine("Error: " + s);
        }

        public void WriteCritical(string s)
        {
            _tw.WriteLine("Critical: " + s);
        }

        private delegate void _logger(string s);

        /// <summary>
        /// Takes lastlogger by ref because it is a local captured by the line callback and must be
        /// updated there.
        /// </summary>
        private static void _Do(ref _logger lastlogger, _logger logger, string str)
        {
            logger(str);
            lastlogger = logger;
        }

        public static void PassThroughToDebugLog(string prefix, Stream stream)
        {
            // An unprefixed line goes to the level of the line before it (Trace at first).
            _logger lastlogger = Debug.WriteTrace;
            Utils.DumpProcessStreamLongRunning(stream, delegate(string line)
                {
                    // Trimming before matching lets a tag after leading whitespace still match,
                    // and blank lines are dropped. With prefix "[child]", the line "Warn: disk
                    // full" becomes Debug.WriteWarning("[child] disk full").
                    line = line.Trim();
                    if (line == "")
                    {
                        return;
                    }
                    if( line.StartsWith("Trace: "))
                    {
                        // The method groups bind to Debug's single-string overloads, so relayed
                        // text that contains braces is not formatted.
                        _Do(ref lastlogger, Debug.WriteTrace, prefix + " " + line.Substring("Trace: ".Length));
                    }
                    else if (line.StartsWith("Debug: "))
                    {
                        _Do(ref lastlogger, Debug.WriteDebug, prefix + " " + line.Substring("Debug: ".Length));
                    }
                    else if(line.StartsWith("Info: " ))
                    {
                        _Do(ref lastlogger, Debug.WriteInfo, prefix + " " + line.Substring("Info: ".Length));
                    }
                    else if (line.StartsWith("Warn: "))
                    {
                        _Do(ref lastlogger, Debug.WriteWarning, prefix + " " + line.Substring("Warn: ".Length));
                    }
                    else if (line.StartsWith("Error: "))
                    {
                        _Do(ref lastlogger, Debug.WriteError, prefix + " " + line.Substring("Error: ".Length));
                    }
                    else if (line.StartsWith("Critical: "))
                    {
                        _Do(ref lastlogger, Debug.WriteCritical, prefix + " " + line.Substring("Critical: ".Length));
                    }
                    else
                    {
                        lastlogger(prefix + " " + line);
                    }
                });
        }
    }
}
