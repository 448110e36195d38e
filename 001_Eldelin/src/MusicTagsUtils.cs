/*
 * Guesses a medium (disc) number and a track number for an audio file from its path. The parent
 * folder's name is tried first for the medium, then the file name without extension is tested
 * against a series of patterns, the later ones running only while no track number has been found.
 * Parsed zeros and negatives become null.
 */
using System;
using System.Text.RegularExpressions;

using Base;
using Base.IO;

namespace Eldelin
{
    public static partial class MusicTagsUtils
    {
        private static Regex _title_regex = new Regex (@"(?:[(<\[{]|\b)(?i:disc|disk|cd)[\s-]*([\w\-]+)(?:[)>\]}]|\b)");
        /// <summary>
        /// Optional one- or two-digit medium and separator, then a one- or two-digit track, then
        /// nothing or a non-digit: "1-05 Song" gives medium 1, track 5, and "05 Song" gives track 5
        /// only.
        /// </summary>
        private static Regex _path_regex = new Regex (@"^\s*(?:(\d{1,2})[\s_\-\.]+)?(\d{1,2})(?:\D.*)?$");

        public static bool TryGetMediaTrackNumbersFromPath (string path, out int? medianum, out int? tracknum)
        {
            tracknum = medianum = null;

            var name = LongPath.GetFileNameWithoutExtension (path);

            string ignore;
            TryGetMediaNumberFromTitle (LongPath.GetFileName (LongPath.GetDirectoryName (path)), out ignore, out medianum, false);

            // single numeral filenames
            if (name.Length == 1 && char.IsDigit (name [0]) ||
                name.Length == 2 && char.IsDigit (name [0]) && char.IsDigit (name [1])) {
                // Names of one or two digits return here, so "00" yields false without trying the
                // other patterns.
                tracknum = _IntTryParse (name);
                if (tracknum == 0) tracknum = null;
                return tracknum.HasValue;
            }

            // basic case - "#(.. )#.*" or "##(.. )#.*"
            var m = _path_regex.Match (name);
            if (m.Success) {
                // A medium number taken from the folder name takes priority over one in the file
                // name.
                if (!medianum.HasValue && m.Groups [1].Success)
                    medianum = _IntTryParse (m.Groups [1].Value);
                if (m.Groups [2].Success)
                    tracknum = _IntTryParse (m.Groups [2].Value);

                if (tracknum == 0) tracknum = null;
                if (medianum == 0) medianum = null;
            }

            // #(.. )#.* - Basic 3-digit form (e.g., "102 Track name.mp3" for medium 1, track 2)
            // ##(.. )#.* - Basic 4-digit, 2-medium-digit format (e.g., "0102 Track name.mp3" for medium 1, track 2)
            if (!tracknum.HasValue) {
                int nleftspaces = 0;
                int ndigits = 0;
                foreach (var ch in name) {
                    if (ndigits == 0 && char.IsWhiteSpace (ch))
                        ++nleftspaces;
                    else if (char.IsDigit (ch))
                        ++ndigits;
                    else break;
                }
                // Reached by names the regex rejects, such as "102 Song": three leading digits
                // give medium 1, track 2, and "0102 Song" gives the same through the four-digit
                // form. This branch replaces any medium taken from the folder.
                if (ndigits == 3) {
                    medianum = _IntTryParse (name.Substring (nleftspaces, 1));
                    tracknum = _IntTryParse (name.Substring (nleftspaces + 1, 2));
                }
                else if (ndigits == 4) {
                    medianum = _IntTryParse (name.Substring (nleftspaces, 2));
                    tracknum = _IntTryParse (name.Substring (nleftspaces + 2, 2));
                }
            }

            // [\s(track|title|)\s]#..*\.
            if (!tracknum.HasValue) {
                // Falls back to one or two digits at the end of the name, ignoring trailing
                // whitespace, so "Song 12 " gives track 12.
                int i = name.Length;
                while (i > 0 && char.IsWhiteSpace (name, i - 1)) --i;
                if (i > 0 && char.IsDigit (name, i - 1)) {
                    if (i > 1 && char.IsDigit (name, i - 2))
                        tracknum = _IntTryParse (name.Substring (i - 2));
                    else
                        tracknum = _IntTryParse (name.Substring (i - 1));
                }
                if (tracknum == 0) tracknum = null;
            }

            if (!tracknum.HasValue) {
                var index = name.IndexOf ("track", StringComparison.OrdinalIgnoreCase);
                // Requires two characters after "track" so both digit checks stay in range:
                // "Track07 Intro" gives track 7.
                if (index != -1 && name.Length >= index + 5 + 2 &&
                    char.IsDigit (name, index + 5)) {
                    if (char.IsDigit (name, index + 6))
                        tracknum = _IntTryParse (name.Substring (index + 5, 2));
                    else
                        tracknum = _IntTryParse (name.Substring (index + 5, 1));
                }
            }

            if (tracknum <= 0)
                tracknum = null;

            return tracknum.HasValue;
        }

        private static int? _IntTryParse (string s)
        {
            int outval;
            if (!int.TryParse (s, out outval))
                return null;
            return outval;
        }
    }
}
