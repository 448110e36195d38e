using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldelin
{
    /// <summary>
    /// Options given as "-name" or "-name=value". The value is everything after the first '=';
    /// a bare "-name" reads as "". Other arguments are ignored, and a later option wins over an
    /// earlier one of the same name.
    /// </summary>
    public static class EldelinCommandLine
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, string> _commandline;

        /// <summary>
        /// Uses args (without the program path) instead of the process command line.
        /// </summary>
        public static void Init(string[] args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }
            var d = _Parse(args);
            lock (_lock)
            {
                _commandline = d;
            }
        }

        /// <summary>
        /// Read from Environment.GetCommandLineArgs() on first use unless Init was called.
        /// </summary>
        public static Dictionary<string, string> CommandLine
        {
            get
            {
                lock (_lock)
                {
                    if (_commandline == null)
                    {
                        _commandline = _Parse(Environment.GetCommandLineArgs().Skip(1));
                    }
                    return _commandline;
                }
            }
        }

        /// <summary>
        /// The value of option name, or null when it was not given.
        /// </summary>
        public static string Get(string name)
        {
            string value;
            if (CommandLine.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        private static Dictionary<string, string> _Parse(IEnumerable<string> args)
        {
            var d = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                if (arg == null || arg.Length < 2 || arg[0] != '-')
                {
                    continue;
                }
                string option = arg.Substring(1);
                int eq = option.IndexOf('=');
                if (eq < 0)
                {
                    d[option] = "";
                }
                else if (eq > 0)
                {
                    d[option.Substring(0, eq)] = option.Substring(eq + 1);
                }
            }
            return d;
        }
    }
}
