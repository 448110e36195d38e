using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Eldelin
{
    public static partial class MusicTagsUtils
    {
        private static readonly char[] _title_separators = { ' ', '\t', '-', '\u2013', '\u2014', ':', ',', ';', '/', '_' };

        /// <summary>
        /// Finds a disc number in a title such as "Name (Disc 2)", "Name [CD 1]", "Name - Disk 3"
        /// or a folder named "CD2", and gives the title without it and the separators around it
        /// (the whole title when nothing else is left). With bracketedonly, only a number that
        /// follows an opening bracket counts. Returns false, leaving the title as it was and the
        /// number null, when there is none.
        /// </summary>
        public static bool TryGetMediaNumberFromTitle (string title, out string newtitle, out int? medianum, bool bracketedonly)
        {
            newtitle = title;
            medianum = null;
            if (string.IsNullOrEmpty (title))
                return false;

            foreach (Match m in _title_regex.Matches (title)) {
                int num;
                if (!int.TryParse (m.Groups [1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out num) || num <= 0)
                    continue;

                int opening = "(<[{".IndexOf (m.Value [0]);
                bool closed = ")>]}".IndexOf (m.Value [m.Value.Length - 1]) >= 0;
                if (bracketedonly && opening < 0)
                    continue;

                int start = m.Index;
                int end = m.Index + m.Length;
                if (opening >= 0 && !closed) {
                    // "(Disc 2 of 3)": drop up to the closing bracket
                    int close = title.IndexOf (")>]}" [opening], end);
                    if (close >= 0)
                        end = close + 1;
                } else if (opening < 0 && closed) {
                    // "(Remastered, Disc 2)": keep the bracket the match did not open
                    --end;
                }

                var left = title.Substring (0, start).TrimEnd (_title_separators);
                var right = title.Substring (end).TrimStart (_title_separators);
                var rest = left.Length > 0 && right.Length > 0 && ")>]}".IndexOf (right [0]) < 0 ? left + " " + right : left + right;

                medianum = num;
                if (rest.Length > 0)
                    newtitle = rest;
                return true;
            }
            return false;
        }
    }
}
