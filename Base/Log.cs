using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Base
{
    public interface ILogWriter
    {
        void WriteDebug(string s);
        void WriteTrace(string s);
        void WriteInfo(string s);
        void WriteWarning(string s);
        void WriteError(string s);
        void WriteCritical(string s);
    }

    /// <summary>
    /// The process-wide log. Until Init is called messages are dropped.
    /// </summary>
    public static class Log
    {
        private static volatile ILogWriter _writer = new NullLogWriter();

        public static void Init(ILogWriter writer)
        {
            _writer = writer ?? new NullLogWriter();
        }

        public static void WriteTrace(string s)
        {
            _writer.WriteTrace(s);
        }

        public static void WriteDebug(string s)
        {
            _writer.WriteDebug(s);
        }

        public static void WriteInfo(string s)
        {
            _writer.WriteInfo(s);
        }

        public static void WriteWarning(string s)
        {
            _writer.WriteWarning(s);
        }

        public static void WriteError(string s)
        {
            _writer.WriteError(s);
        }

        public static void WriteCritical(string s)
        {
            _writer.WriteCritical(s);
        }

        public static void WriteTrace(string s, params object[] args)
        {
            WriteTrace(_Format(s, args));
        }

        public static void WriteDebug(string s, params object[] args)
        {
            WriteDebug(_Format(s, args));
        }

        public static void WriteWarning(string s, params object[] args)
        {
            WriteWarning(_Format(s, args));
        }

        public static void WriteError(string s, params object[] args)
        {
            WriteError(_Format(s, args));
        }

        /// <summary>
        /// Logs at Error level: the message, then the exception with its stack trace.
        /// </summary>
        public static void WriteException(string s, Exception e)
        {
            WriteError(s + " " + e);
        }

        private static string _Format(string s, object[] args)
        {
            if (args == null || args.Length == 0)
                return s;
            return string.Format(s, args);
        }
    }

    /// <summary>
    /// Level names shared by the writers; they match the prefixes PassThroughDebugWriter reads.
    /// </summary>
    internal static class LogLevelTags
    {
        public const string Debug = "Debug";
        public const string Trace = "Trace";
        public const string Info = "Info";
        public const string Warning = "Warn";
        public const string Error = "Error";
        public const string Critical = "Critical";
    }

    public class NullLogWriter : ILogWriter
    {
        public void WriteDebug(string s) { }
        public void WriteTrace(string s) { }
        public void WriteInfo(string s) { }
        public void WriteWarning(string s) { }
        public void WriteError(string s) { }
        public void WriteCritical(string s) { }
    }

    /// <summary>
    /// Writes "Level: message" lines to standard output, the form a parent process reads back with
    /// PassThroughDebugWriter.PassThroughToDebugLog.
    /// </summary>
    public class ConsoleLogWriter : ILogWriter
    {
        private static readonly object _lock = new object();

        public void WriteDebug(string s) { _Write(LogLevelTags.Debug, s); }
        public void WriteTrace(string s) { _Write(LogLevelTags.Trace, s); }
        public void WriteInfo(string s) { _Write(LogLevelTags.Info, s); }
        public void WriteWarning(string s) { _Write(LogLevelTags.Warning, s); }
        public void WriteError(string s) { _Write(LogLevelTags.Error, s); }
        public void WriteCritical(string s) { _Write(LogLevelTags.Critical, s); }

        private static void _Write(string level, string s)
        {
            lock (_lock)
            {
                Console.Out.WriteLine(level + ": " + s);
                Console.Out.Flush();
            }
        }
    }

    /// <summary>
    /// Like ConsoleLogWriter, with a colour per level. On the console the colour is only shown on
    /// a terminal; any other writer gets ANSI colour codes.
    /// </summary>
    public class ColorConsoleLogWriter : ILogWriter
    {
        private static readonly object _lock = new object();
        private readonly TextWriter _tw;

        public ColorConsoleLogWriter(TextWriter tw)
        {
            _tw = tw;
        }

        public void WriteDebug(string s) { _Write(LogLevelTags.Debug, ConsoleColor.Cyan, "36", s); }
        public void WriteTrace(string s) { _Write(LogLevelTags.Trace, ConsoleColor.Gray, "37", s); }
        public void WriteInfo(string s) { _Write(LogLevelTags.Info, ConsoleColor.Green, "32", s); }
        public void WriteWarning(string s) { _Write(LogLevelTags.Warning, ConsoleColor.Yellow, "33", s); }
        public void WriteError(string s) { _Write(LogLevelTags.Error, ConsoleColor.Red, "31", s); }
        public void WriteCritical(string s) { _Write(LogLevelTags.Critical, ConsoleColor.Magenta, "35", s); }

        private void _Write(string level, ConsoleColor color, string ansi, string s)
        {
            var line = level + ": " + s;
            lock (_lock)
            {
                if (_tw == null)
                {
                    Console.ForegroundColor = color;
                    Console.Out.WriteLine(line);
                    Console.ResetColor();
                    Console.Out.Flush();
                }
                else
                {
                    _tw.WriteLine("\u001b[" + ansi + "m" + line + "\u001b[0m");
                    _tw.Flush();
                }
            }
        }
    }

    /// <summary>
    /// Writes "yyyy-MM-dd HH:mm:ss.fff Level: message" lines (local time) to a stream given by
    /// the subclass through Init. Lines written while no stream is open are dropped.
    /// </summary>
    public abstract class StreamLogWriter : ILogWriter
    {
        private readonly object _lock = new object();
        private StreamWriter _writer;

        protected Stream Stream { get; private set; }

        protected void Init(Stream stream)
        {
            lock (_lock)
            {
                _CloseLocked();
                Stream = stream;
                _writer = new StreamWriter(stream, new UTF8Encoding(false));
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                _CloseLocked();
            }
        }

        private void _CloseLocked()
        {
            if (_writer != null)
            {
                try
                {
                    _writer.Dispose();
                }
                catch (IOException)
                {
                }
            }
            _writer = null;
            Stream = null;
        }

        protected virtual void WriteLine(string s)
        {
            lock (_lock)
            {
                if (_writer == null)
                    return;
                _writer.Write(s);
                _writer.Write('\n');
                _writer.Flush();
            }
        }

        public void WriteDebug(string s) { WriteLine(_Line(LogLevelTags.Debug, s)); }
        public void WriteTrace(string s) { WriteLine(_Line(LogLevelTags.Trace, s)); }
        public void WriteInfo(string s) { WriteLine(_Line(LogLevelTags.Info, s)); }
        public void WriteWarning(string s) { WriteLine(_Line(LogLevelTags.Warning, s)); }
        public void WriteError(string s) { WriteLine(_Line(LogLevelTags.Error, s)); }
        public void WriteCritical(string s) { WriteLine(_Line(LogLevelTags.Critical, s)); }

        private static string _Line(string level, string s)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + ": " + s;
        }
    }
}
