/*
 * Finds the iTunes library XML file and pulls the file paths listed in it, and checks through
 * macOS LaunchServices whether iTunes is installed. GetITunesXmlPath() builds the default library
 * folder under the user's Music folder and hands it to the overload that picks the XML file.
 * GetPathsFromITunesXml then scans that file line by line.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using Eldelin.Web;
using OSXUtils;

namespace Eldelin
{
    public static class ITunes
    {
        public static string GetStandardITunesLibraryPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes");
        }

        public static bool IsITunesInstalled()
        {
            return LaunchServices.GetPathForAppBundle("com.apple.iTunes") != null;
        }

        /// <summary>
        /// Resolves aliases and returns the most recently written file matching iTunes*.xml. It
        /// returns null when the folder is missing or nothing matches; because time starts at 0,
        /// any file with a positive write time wins.
        /// </summary>
        public static string GetITunesXmlPath(string basedir) 
        {
            if (!Directory.Exists(basedir)) return null;
            string path = null;
            long time = 0;
            foreach (string file in Directory.GetFiles(basedir, "iTunes*.xml"))
            {
                string resolved = OSXUtils.PathTools.ResolveAlias(file);
                long writetime = new FileInfo(resolved).LastWriteTimeUtc.Ticks;
                if (writetime > time)
                {
                    time = writetime;
                    path = resolved;
                }
            }
            return path;
        }

        // This actually only works on OS X.
        public static string GetITunesXmlPath() 
        {
            string basedir = GetStandardITunesLibraryPath();
            if (basedir == null) return null;
            return GetITunesXmlPath(basedir);
        }

        /// <summary>
        /// Simple iTunes XML parser which only gets required file paths.
        /// WARNING: this is only very vaguely XML.  Don't expect any kind of correctness.
        /// </summary>
        /// <param name="xmlpath">Filesystem path to an iTunes XML file.</param>
        /// <returns>Paths iTunes knows to exist.</returns>
        public static IEnumerable<string> GetPathsFromITunesXml(string xmlpath)
        {
            string line;
            // The enumeration is lazy, so the file stays open until it ends or is disposed.
            using (var reader = new StreamReader(xmlpath))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    int start = line.IndexOf("<string>file://");
                    if (start == -1) continue;
                    int end = line.IndexOf("</string>", start);
                    if (end == -1) continue;
                    start = start + "<string>file://".Length;
                    yield return HttpUtility.UrlDecode(line.Substring(start, end - start));
                }
            }
        }

        static class LaunchServices {
            const string LibraryPath = "/System/Library/Frameworks/ApplicationServices.framework/Versions/Current/ApplicationServices";

            [DllImport(LibraryPath, EntryPoint = "LSFindApplicationForInfo")]
            static extern int LSFindApplicationForInfo(IntPtr inCreator, IntPtr inBundleID, IntPtr inName, IntPtr outAppRef, out IntPtr outAppURL);

            public static string GetPathForAppBundle(string bundleidentifier) {
                using (var bundleid = new CFString(bundleidentifier)) {
                    IntPtr urlref;
                    // Only a status of 0 counts as success. The creator, name and
                    // application-reference arguments are null pointers, so the lookup uses the
                    // bundle identifier alone.
                    int err = LSFindApplicationForInfo(IntPtr.Zero, bundleid.NativePointer, IntPtr.Zero, IntPtr.Zero, out urlref);
                    if(err == 0) {
                        // The second argument false is passed because the copied string is owned
                        // here and released by this wrapper. The URL is owned here too.
                        try {
                            using (var path = new CFString(CoreFoundation.CFURLCopyFileSystemPath(urlref, CoreFoundation.CFURLPathStyle.POSIXPathStyle), false))
                                return path.ToString();
                        } finally {
                            // Runs even when converting the path throws, so the URL reference is
                            // released in every case.
                            CoreFoundation.CFRelease(urlref);
                        }
                    } else {
                        return null;
                    }
                }
            }
        }

    }
}
