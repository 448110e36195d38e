/*
 * Holds process-wide settings and logging entry points: InitAsync records the source name, picks a
 * single log writer and writes a startup banner, and the Write methods then forward to Log. The
 * writer is either one passed in, a console writer chosen by a command-line flag, or a rolling
 * file log. Version, OnlyConnectToLocalDevices, SerialNumber and SupportId are worked out on first
 * read and kept in static fields. SerialNumber and SupportId stay empty until InitAsync has set
 * Source, and Version must resolve during InitAsync because the banner prints it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;
using Base;

namespace Eldelin
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Name legacy from Fusion days")]
    public static class Debug
    {
        private static string _serial = "";
        private static string _supportid = "";

        private static EldelinRegistry _prop_local = null;
        private static bool _local = false;
        public static bool OnlyConnectToLocalDevices
        {
            get
            {
                // Checked only once: after the first read _prop_local is non-null, so whether the
                // entry exists is cached for the rest of the process.
                if (_prop_local == null)
                {
                    _prop_local = new EldelinRegistry("Core", "local");
                    _local = _prop_local.Exists;
                }
                return _local;
            }
        }

        private static Version _version = null;
        public static Version Version
        {
            get
            {
                if (_version == null)
                {
                    // An override such as "12:a:b" becomes Version(12, "a", "b"). Any other number
                    // of parts, or a revision that is not an integer, only logs a warning and
                    // falls through to the VERSION asset.
                    if ( EldelinCommandLine.Get("version") != null )
                    {
                        var s = EldelinCommandLine.Get("version");
                        var parts = s.Split(':');
                        if (parts.Length == 3)
                        {
                            int revision;
                            if (int.TryParse(parts[0], out revision))
                            {
                                _version = new Version(revision, parts[1], parts[2]);
                            }
                            else
                            {
                                Log.WriteWarning("Invalid machine version specified: {0}", parts[0]);
                            }
                        }
                        else
                        {
                            Log.WriteWarning("Invalid version override specified: {0}", s);
                        }
                    }
                    // If reading the asset also leaves _version null, the next read of Version
                    // tries everything again.
                    if (_version == null)
                    {
                        Utils.GetVersionFromAsset("../Resources/VERSION", out _version);
                    }
                }

                return _version;
            }
        }

        public static string Token { get; set; }
        public static string UserId { get; set; }
        public static string LicenseId { get; set; }
        public static string Product { get; set; }

        public static string SerialNumber
        {
            get
            {
                // Stays empty until InitAsync has set Source. A stored "id" is upper-cased; if
                // there is none, a new upper-case GUID is written back so later runs reuse it.
                // Once the value is non-empty it is cached.
                if (_serial == "" && Source != null)
                {
                    _serial = EldelinRegistry.Get("", "id").String.ToUpper();
                    if (_serial == "")
                    {
                        _serial = Guid.NewGuid().ToString().ToUpper();
                        EldelinRegistry.Get("", "id").String = _serial;
                    }
                }
                return _serial;
            }
        }

        public static string SupportId
        {
            get
            {
                // Same read-or-create scheme as SerialNumber, but using the "supportid" entry.
                if (_supportid == "" && Source != null)
                {
                    _supportid = EldelinRegistry.Get("", "supportid").String.ToUpper();
                    if (_supportid == "")
                    {
                        _supportid = Guid.NewGuid().ToString().ToUpper();
                        EldelinRegistry.Get("", "supportid").String = _supportid;
                    }
                }
                return _supportid;
            }

            set
            {
                // Stored as given, without upper-casing, and written even before Source is set.
                // Setting an empty value makes the next read go back to the registry.
                _supportid = value;
                EldelinRegistry.Get("", "supportid").String = _supportid;
            }
        }

        public static string Source { get; private set; }
        public static DateTime StartTime { get; set; } = DateTime.UtcNow;

        public static bool IsColorConsole { get; private set; }
        public static bool IsLogToConsole { get; private set; }

        public static void Init(string source)
        {
            // The task returned by InitAsync(source) is already complete. This returns right after
            // the synchronous setup and does not wait for the certificate callback task.
            InitAsync(source).Wait();
        }

        public static void Init(string source, ILogWriter logwriter)
        {
            InitAsync(source, logwriter).Wait();
        }

        public static Task InitAsync(string source)
        {
            // A null source gets a NullLogWriter, so the writer choice never falls to a file log
            // named from a null source. The two-argument overload does its setup before it
            // returns, so only its background task is discarded here.
            if ( source == null )
            {
                global::Extensions.Forget(InitAsync(null, new NullLogWriter()));
            }
            else
            {
                global::Extensions.Forget(InitAsync(source, null));
            }
            return Task.FromResult(true);
        }

        public static Task InitAsync(string source, ILogWriter logwriter)
        {
            // Runs on the thread pool, and the returned task ends once the callback is added;
            // every later step runs on the calling thread. The callback accepts a certificate only
            // when there are no SSL policy errors.
            Task t = Task.Run(delegate()
            {
                // this just ensures that that library has loaded.
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, errors) =>
                {
                    return errors == SslPolicyErrors.None;
                };
            });

            Source = source;

            if (Source != null && Base.Utils.AppName == null)
            {
                Base.Utils.SetApplicationName(source, source);
            }

            // The first match wins: an explicit writer, then the "logtoconsole" flag, then the
            // "colorconsole" flag, and otherwise a file log in Logs under the local application
            // data directory.
            if (logwriter != null)
            {
                Log.Init(logwriter);
            }
            else if ( EldelinCommandLine.Get("logtoconsole") != null )
            {
                Log.Init(new ConsoleLogWriter());
                IsLogToConsole = true;
            }
            else if ( EldelinCommandLine.Get("colorconsole") != null )
            {
                Log.Init(new ColorConsoleLogWriter(null));
                IsColorConsole = true;
            }
            else
            {
                try
                {
                    Log.Init(new FileLogWriter(source, System.IO.Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Logs")));
                }
                catch (Exception e)
                {
                    Console.WriteLine("could not open log (app may be open already):" + e);
                    // NOTE: quiet exit to avoid using up launchd's crutch and just leaving to relaunch us
                    Base.Utils.Exit(1);
                }
            }

            EasyHttp.DefaultUserAgent = UserAgentStrings.ZalsabexExternal;

            // Must come after Log.Init so the banner reaches the chosen writer. Reading Version
            // here also triggers its lazy resolution.
            WriteInfo("Starting {0} v{1} on {2}", source, Version.ToString(), Base.Utils.Platform);
            WriteInfo("Local time is {0}, UTC time is {1}", DateTime.Now, DateTime.UtcNow);

            return t;
        }

        public static void WriteDebug(string s)
        {
            Log.WriteDebug(s);
        }

        public static void WriteTrace(string s)
        {
            Log.WriteTrace(s);
        }

        public static void WriteInfo(string s)
        {
            Log.WriteInfo(s);
        }

        public static void WriteWarning(string s)
        {
            Log.WriteWarning(s);
        }

        public static void WriteError(string s)
        {
            Log.WriteError(s);
        }

        public static void WriteCritical(string s)
        {
            Log.WriteCritical(s);
        }

        /// <summary>
        /// A call with no extra arguments binds to the single-string overload, so only there are
        /// literal braces logged as they are. Here, an invalid placeholder makes String.Format
        /// throw FormatException.
        /// </summary>
        public static void WriteDebug(string s, params object[] args)
        {
            WriteDebug(String.Format(s, args));
        }

        public static void WriteTrace(string s, params object[] args)
        {
            WriteTrace(String.Format(s, args));
        }

        public static void WriteInfo(string s, params object[] args)
        {
            WriteInfo(String.Format(s, args));
        }

        public static void WriteWarning(string s, params object[] args)
        {
            WriteWarning(String.Format(s, args));
        }

        public static void WriteError(string s, params object[] args)
        {
            WriteError(String.Format(s, args));
        }

        public static void WriteCritical(string s, params object[] args)
        {
            WriteCritical(String.Format(s, args));
        }

        /// <summary>
        /// Each read increments the counter and returns the new value: 1, then 2, and so on,
        /// starting from zero.
        /// </summary>
        public static long StartTime_Ticks { get { return ++_StartTime_Ticks; } }
        public static long _StartTime_Ticks;
        public static Action Refresh { get; set; }
    }
}
