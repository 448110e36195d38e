using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Eldelin
{
    /// <summary>
    /// Small helpers for parsing, encoding, files and child process output.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// A shared, thread-safe random number generator.
        /// </summary>
        public static Random Random
        {
            get { return System.Random.Shared; }
        }

        /// <summary>
        /// Percent-encodes everything but the RFC 3986 unreserved characters (space gives "%20").
        /// A null string throws.
        /// </summary>
        public static string UrlEncode(this string s)
        {
            return Uri.EscapeDataString(s);
        }

        /// <summary>
        /// Two lowercase hex digits per byte.
        /// </summary>
        public static string ConvertToBase16(byte[] data)
        {
            return Convert.ToHexStringLower(data);
        }

        /// <summary>
        /// Accepts either case; an odd length or a non-hex character throws FormatException.
        /// </summary>
        public static byte[] ConvertFromBase16(string s)
        {
            return Convert.FromHexString(s);
        }

        public static void CopyStream(Stream from, Stream to)
        {
            from.CopyTo(to);
        }

        /// <summary>
        /// Reads a version stored in Version.Serialize form. A relative path is taken from the
        /// program's directory. When the file is missing or unreadable, version is null and false
        /// is returned.
        /// </summary>
        public static bool GetVersionFromAsset(string path, out Version version)
        {
            version = null;
            string fullpath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
            string text;
            try
            {
                text = File.ReadAllText(fullpath, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Debug.WriteWarning("could not read version asset {0}: {1}", fullpath, e.Message);
                return false;
            }
            version = Version.Deserialize(text);
            return version != null;
        }

        public static bool TryParseInt(string s, out int value)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParseDouble(string s, out double value)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Throws FormatException or OverflowException when s is not a 64-bit integer.
        /// </summary>
        public static long ParseLong(string s)
        {
            return long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Renames source to target in one step, replacing an existing target.
        /// </summary>
        public static void AtomicFileMove(string source, string target)
        {
            File.Move(source, target, true);
        }

        /// <summary>
        /// Reads the stream as UTF-8 text and hands each line to online until the end of the
        /// stream. The stream is left open.
        /// </summary>
        public static void DumpProcessStream(Stream stream, Action<string> online)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    online(line);
                }
            }
        }

        /// <summary>
        /// Same as DumpProcessStream, on a dedicated background thread; returns at once.
        /// </summary>
        public static void DumpProcessStreamLongRunning(Stream stream, Action<string> online)
        {
            ThreadUtil.QueueUserWorkItemLongRunning(o => DumpProcessStream(stream, online), "DumpProcessStream", null);
        }
    }
}
