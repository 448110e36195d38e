/*
 * Extension helpers for string lists and tag multi-dictionaries: adding without duplicates,
 * reading trimmed tag values (optionally split on delimiters), and stripping a fixed set of
 * technical tags before tags are shown. MusicTagDelimiters supplies the delimiter sets passed to
 * the splitting GetValues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Base;

namespace Eldelin
{
    public static class Extensions
    {
        /// <summary>
        /// Names are uppercase; the two CleanFileTagsForDisplay overloads also try each key in
        /// lower or upper case respectively.
        /// </summary>
        static readonly string[] BannedFileTags = {
            // File tags banned by standard
            "TIDALTRACKCOPYRIGHT", "TIDALIMPORTDATE", "QOBUZIMPORTDATE", "SAMPLERATE", "BITSPERSAMPLE", "CHANNELS", 
            // File tags banned by us
            "FORMAT", "FILE_SIGNATURE", "AUDIO_SIGNATURE", "COVER_SIGNATURE", "FRAMECOUNT", "COVER_SIZE", "IMAGEFILEKEYS",
            "FILE_SIGNATURE", "LENGTHMS", "BITRATE", "LENGTH", "COVER", "ORIGINALPATH", "FORMATDETECTVERSION", "CHANNELLAYOUT",
        };

        public static void AddNoDups(this IList<string> items, string item)
        {
            if (!items.Contains(item))
                items.Add(item);
        }

        /// <summary>
        /// Keys are read in the order given; each value is split on any delimiter and empty or
        /// whitespace parts are dropped, so "Rock; ; Pop" with SemiLine yields "Rock" and "Pop".
        /// </summary>
        public static IEnumerable<string> GetValues(this MultiDictionary<string, string> d, string[] delimiters, params string[] ss)
        {
            foreach (var k in ss)
            foreach (var v in d.GetValues(k))
            foreach (var part in v.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))
                if (!string.IsNullOrWhiteSpace(part))
                    yield return part.Trim();
        }

        public static IEnumerable<string> GetValues(this MultiDictionary<string, string> d, params string[] ss)
        {
            foreach (var s in ss)
            foreach (var t in d.GetValues(s))
                if (!string.IsNullOrWhiteSpace(t))
                    yield return t.Trim();
        }

        public static MultiDictionary<string, string> CleanFileTagsForDisplay(this MultiDictionary<string, string> tags)
        {
            // Works on a copy so the caller's dictionary keeps its tags; each banned name is
            // removed as written and in lower case.
            var copy = new MultiDictionary<string, string>(tags);

            foreach (var t in BannedFileTags)
            {
                copy.Remove(t);
                copy.Remove(t.ToLowerInvariant());
            }

            return copy;
        }

        public static IList<Tuple<string, string>> CleanFileTagsForDisplay(this IList<Tuple<string, string>> tags)
        {
            return tags.Where(t => !(BannedFileTags.Contains(t.Item1) || BannedFileTags.Contains(t.Item1.ToUpperInvariant()))).ToList();
        }
    }

    public static class MusicTagDelimiters
    {
        public static readonly string[] SemiLine = { ";", "\n" };
        public static readonly string[] SemiCommaLine = { ";", ",", "\n" };
    }
}
