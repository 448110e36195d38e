using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace Base
{
    /// <summary>
    /// Process-wide facts: application name, platform, OS version and the local data directory.
    /// </summary>
    public static class Utils
    {
        private const string DefaultAppName = "Eldelin";

        private static readonly object _lock = new object();
        private static string _appname;
        private static string _appnamemodifier;

        /// <summary>
        /// True only when the environment variable ELDELIN_DEV_ENVIRONMENT is "1".
        /// </summary>
        public static bool IsDevEnvironment
        {
            get { return Environment.GetEnvironmentVariable("ELDELIN_DEV_ENVIRONMENT") == "1"; }
        }

        public static string OSVersion
        {
            get { return RuntimeInformation.OSDescription; }
        }

        /// <summary>
        /// Operating system and architecture in runtime-identifier form, e.g. "linux-x64".
        /// </summary>
        public static string Platform
        {
            get
            {
                string os;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    os = "osx";
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    os = "win";
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
                    os = "freebsd";
                else
                    os = "linux";
                return os + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Null until SetApplicationName is called.
        /// </summary>
        public static string AppName
        {
            get { lock (_lock) return _appname; }
        }

        /// <summary>
        /// The part of the name that follows AppName, e.g. "-dev" for "Zalsabex-dev"; "" when there
        /// is none, null until SetApplicationName is called.
        /// </summary>
        public static string AppNameModifier
        {
            get { lock (_lock) return _appnamemodifier; }
        }

        public static string AppNameWithModifier
        {
            get
            {
                lock (_lock)
                {
                    if (_appname == null)
                        return null;
                    return _appname + _appnamemodifier;
                }
            }
        }

        /// <summary>
        /// The modifier is what appnamewithmodifier adds after appname; a name that does not start
        /// with appname gives no modifier.
        /// </summary>
        public static void SetApplicationName(string appname, string appnamewithmodifier)
        {
            if (appname == null)
                throw new ArgumentNullException("appname");
            lock (_lock)
            {
                _appname = appname;
                if (appnamewithmodifier != null && appnamewithmodifier.StartsWith(appname, StringComparison.Ordinal))
                    _appnamemodifier = appnamewithmodifier.Substring(appname.Length);
                else
                    _appnamemodifier = "";
            }
        }

        /// <summary>
        /// The per-user data folder (XDG_DATA_HOME on Linux) plus the application name, created if
        /// missing.
        /// </summary>
        public static string GetLocalApplicationDataDirectory()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            var dir = Path.Combine(root, AppName ?? DefaultAppName);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Exit(int exitcode)
        {
            Environment.Exit(exitcode);
        }

        /// <summary>
        /// IPv4 addresses become IPv4-mapped IPv6 addresses; others are returned unchanged.
        /// </summary>
        public static IPAddress MapToIPv6(IPAddress addr)
        {
            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return addr.MapToIPv6();
            return addr;
        }
    }
}
