/*
 * Wraps Debug with a bracketed message prefix and raises a Message event for each write, so
 * subscribers see every message with its level. Debug-level output reaches the log only when debug
 * is enabled, either through Bits checked on each write or through a flag fixed at construction;
 * every other level always goes out. WithPrefix creates child loggers that add a prefix and report
 * to this logger's subscribers.
 */
using Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldelin
{
    public class Logger
    {
        private string _prefix;
        private Bit[] _bits;
        private bool _debugflag;
        public Logger(string prefix = null, string debugflag = null, string bit = null, IEnumerable<string> prefixes = null, IEnumerable<string> debugflags = null, IEnumerable<string> bits = null, bool debug = false)
        {
            // Each single/plural pair (prefix/prefixes, bit/bits, debugflag/debugflags) may not be
            // given together. A prefix "net" becomes "[net] ", and prefixes ["a", "b"] become "[a]
            // [b] ". With neither, _prefix stays null and messages go out unprefixed, because null
            // concatenates as empty.
            if (prefix != null && prefixes != null)
            {
                throw new ArgumentException("providing prefix and prefixes is not allowed");
            }
            if (prefix != null)
            {
                _prefix = "[" + prefix + "] ";
            }
            if (prefixes != null)
            {
                _prefix = String.Join(" ", prefixes.Select(x => "[" + x + "]")) + " ";
            }
            if (bit != null && bits != null)
            {
                throw new ArgumentException("providing bit and bits is not allowed");
            }
            if (bit != null)
            {
                _bits = new[] { Bits.Get(bit) };
            }
            if (bits != null)
            {
                _bits = bits.Select(x => Bits.Get(x)).ToArray();
            }
            if (debugflag != null && debugflags != null)
            {
                throw new ArgumentException("providing debugflag and debugflags is not allowed");
            }
            // Command-line flags are read only here, so the result is fixed for the life of this
            // logger; passing debug as true overrides both.
            if (debugflag != null)
            {
                if (EldelinCommandLine.Get(debugflag) != null)
                {
                    _debugflag = true;
                }
            }
            if (debugflags != null)
            {
                _debugflag = debugflags.Any(x => EldelinCommandLine.Get(x) != null);
            }
            if (debug)
            {
                _debugflag = true;
            }
        }

        private Logger(string prefix, Bit[] bits, bool debugflag)
        {
            _prefix = prefix;
            _bits = bits;
            _debugflag = debugflag;
        }

        public Logger WithPrefix(string prefix)
        {
            // The child copies the prefix, bits and flag. Its Message events are raised again
            // through this logger's OnMessage, so handlers added here later still see the child's
            // messages.
            var l = new Logger(_prefix + "[" + prefix + "] ", _bits, _debugflag);
            l.Message += (ll, msg, e) => OnMessage(ll, msg, e);
            return l;
        }

        public bool IsDebugEnabled
        {
            get
            {
                if (_bits != null)
                {
                    // Bits are read on every call, so a changed bit takes effect at the next
                    // write.
                    return _bits.Any(x => x.GetBool(false)) || _debugflag;
                }
                else
                {
                    return _debugflag;
                }
            }
        }

        public event Action<LogLevel, string, Exception> Message;
        private void OnMessage(LogLevel l, string msg, Exception e = null)
        {
            if (Message != null) Message(l, msg, e);
        }

        public void WriteDebug(string s, params object[] args) { WriteDebug(String.Format(s, args)); }
        public void WriteTrace(string s, params object[] args) { WriteTrace(String.Format(s, args)); }
        public void WriteInfo(string s, params object[] args) { WriteInfo(String.Format(s, args)); }
        public void WriteWarning(string s, params object[] args) { WriteWarning(String.Format(s, args)); }
        public void WriteError(string s, params object[] args) { WriteError(String.Format(s, args)); }
        public void WriteCritical(string s, params object[] args) { WriteCritical(String.Format(s, args)); }
        /// <summary>
        /// Message is raised even when debug output is suppressed, so subscribers receive debug
        /// messages whatever IsDebugEnabled returns.
        /// </summary>
        public void WriteDebug(string s) { if (IsDebugEnabled) Debug.WriteDebug(_prefix + s); OnMessage(LogLevel.Debug, _prefix + s, null); }
        public void WriteTrace(string s) { Debug.WriteTrace(_prefix + s); OnMessage(LogLevel.Trace, _prefix + s, null); }
        public void WriteInfo(string s) { Debug.WriteInfo(_prefix + s); OnMessage(LogLevel.Info, _prefix + s, null); }
        public void WriteWarning(string s) { Debug.WriteWarning(_prefix + s); OnMessage(LogLevel.Warning, _prefix + s, null); }
        public void WriteError(string s) { Debug.WriteError(_prefix + s); OnMessage(LogLevel.Error, _prefix + s, null); }
        public void WriteCritical(string s) { Debug.WriteCritical(_prefix + s); OnMessage(LogLevel.Critical, _prefix + s, null); }
        /// <summary>
        /// Exceptions go straight to Log rather than through Debug, and the exception itself is
        /// passed on to subscribers.
        /// </summary>
        public void WriteException(string s, Exception e) { Log.WriteException(_prefix + s, e); OnMessage(LogLevel.Exception, _prefix + s, e); }
    }
}
