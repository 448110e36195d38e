// Stand-in for the macOS main bundle: its path is a setting, else the program's base directory.
using System;
using System.IO;

namespace OSXUtils
{
    public static class CFBundle
    {
        /// <summary>
        /// The environment variable ELDELIN_MAIN_BUNDLE_PATH when set, else
        /// AppContext.BaseDirectory; without a trailing separator.
        /// </summary>
        public static string MainBundlePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("ELDELIN_MAIN_BUNDLE_PATH");
                if (string.IsNullOrEmpty(path))
                    path = AppContext.BaseDirectory;
                return Path.TrimEndingDirectorySeparator(path);
            }
        }
    }
}
