// Stand-in for macOS CoreFoundation functions, over the managed handle table.
using System;
using System.Collections.Generic;

namespace OSXUtils
{
    public static class CoreFoundation
    {
        public enum CFURLPathStyle
        {
            POSIXPathStyle = 0,
        }

        static readonly IntPtr _default_mode = CFHandles.Add("kCFRunLoopDefaultMode");

        public static IntPtr kCFRunLoopDefaultMode
        {
            get { return _default_mode; }
        }

        /// <summary>
        /// The unescaped path of a URL (held as a string, e.g. a CFString's handle), without a
        /// trailing slash, as a new string the caller releases; IntPtr.Zero when the handle holds
        /// no absolute URL.
        /// </summary>
        public static IntPtr CFURLCopyFileSystemPath(IntPtr url, CFURLPathStyle style)
        {
            var s = CFHandles.Get(url) as string;
            Uri uri;
            if (s == null || !Uri.TryCreate(s, UriKind.Absolute, out uri))
                return IntPtr.Zero;
            var path = Uri.UnescapeDataString(uri.AbsolutePath);
            if (path.Length > 1)
                path = path.TrimEnd('/');
            return CFHandles.Add(path);
        }

        /// <summary>
        /// Records the source in the run loop (which retains it). A power source notification
        /// fires only once it is in a run loop.
        /// </summary>
        public static void CFRunLoopAddSource(IntPtr runloop, IntPtr source, IntPtr mode)
        {
            var rl = CFHandles.Get(runloop) as RunLoop;
            var src = CFHandles.Get(source) as RunLoopSource;
            if (rl == null || src == null)
                return;
            lock (rl)
            {
                if (rl.Sources.Contains(new KeyValuePair<IntPtr, IntPtr>(source, mode)))
                    return;
                CFHandles.Retain(source);
                rl.Sources.Add(new KeyValuePair<IntPtr, IntPtr>(source, mode));
            }
            src.Scheduled = true;
        }

        public static void CFRelease(IntPtr cf)
        {
            CFHandles.Release(cf);
        }
    }
}
