using System;
using System.Text;
using System.Globalization;

namespace Eldelin
{
    /// <summary>
    /// Similarity scores from 0 to 100; 100 means identical after the comparison's normalization.
    /// </summary>
    public class FuzzyStringCompare
    {
        public static Int32 Compare(String a, String b)
        {
            a = a.ToUpper();
            b = b.ToUpper();
            // Twice the matched characters over the total length: "ABC" vs "ABD" matches "AB",
            // 4/6, giving 66. Two empty strings are identical and score 100.
            if (a.Length + b.Length == 0)
            {
                return 100;
            }
            return (Int32)(num_alike(a, b) / (a.Length + b.Length) * 100);
        }

        public static Int32 CompareUnicode(String a, String b)
        {
            a = Normalize(a);
            b = Normalize(b);

            if (a.Length + b.Length == 0)
            {
                return 100;
            }

            return (Int32)(num_alike(a, b) / (a.Length + b.Length) * 100);
        }

        /// <summary>
        /// Folds titles for comparison: drops quotes and accents, maps '-', '_' and whitespace to a
        /// single space, and '&amp;' to "and".
        /// </summary>
        public static String Normalize(String s)
        {

            // FormD splits accented letters into base letter plus combining mark, so "é" becomes
            // "e" once the marks are dropped.
            s = s.Normalize(NormalizationForm.FormD);

            /*
             * NOTE: Do the following:
             *   Removing any weird quote-type characters.
             *   Removing the combining marks left over after decomposition.
             *   Collapsing adjacent, repeated spaces.
             */
            bool lastWasSpace = false;

            var b = new StringBuilder();
            for (int i = 0; i < s.Length; ++i)
            {
                char ch = s[i];
                switch (ch)
                {
                    case '"':
                    case '\'':
                    case '`':
                    case '´':
                    case '‘':
                    case '’':
                    case '“':
                    case '”':
                        {
                            //skip these chars
                            continue;
                        }
                    default: break;
                }
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category == UnicodeCategory.NonSpacingMark)
                {
                    // combining mark, drop it
                    continue;
                }
                if (ch == '-' || ch == '_')
                {
                    ch = ' ';
                }
                if (Char.IsWhiteSpace(ch))
                {
                    ch = ' ';
                }
                if ((lastWasSpace && ch == ' '))
                {
                    continue;
                }
                lastWasSpace = (ch == ' ');

                if (ch == '&')
                {
                    b.Append("and");
                    continue;
                }
                b.Append(ch);
            }

            s = b.ToString();

            /*
             * NOTE: If doing the above left us with a title that is 'mostly' not letters/numbers, then
             * strip out all the punctuation. This handles cases like the poem: 
             * 
             * "——THESE ARE MY SUNDAY CLOTHES S.P."-C -S-P-- -E-M-- -P-H-I-L-H-A-R-M-C
             * 
             * The hypenated bits go to spaces, which means there's about a quadrillian
             * hyphens or underscores or whatever in a row. So strip that out.
             */
            char[] excludedChars = new char[] { '~', ',', '.', ':', ';', '[', ']', '{', '}', '(', ')', '<', '>', '|', '/', '\\', '?', '!' };
            b = new StringBuilder();
            for (int i = 0; i < s.Length; ++i)
            {
                var c = s[i];
                if (Array.IndexOf(excludedChars, c) == -1)
                {
                    b.Append(c);
                }
            }

            var stripped = b.ToString();
            // Punctuation is stripped only if over half the characters survive; "a.b" gives "ab",
            // length 2 > 1, so it is kept.
            if (stripped.Length > s.Length / 2)
            {
                // NOTE: less than half the characters were filtered, so the stripped string is
                // better than something that's mostly garbage now.
                s = stripped;
            }

            return s.ToUpper();
        }

        /// <summary>
        /// Finds the longest common substring, adds 2 per character, and recurses on the parts to
        /// its left and right.
        /// </summary>
        private static double num_alike(string a, string b)
        {
            if (a == b)
            {
                return a.Length * 2;
            }
            if (a.Length == 1 && b.Length == 1)
            {
                return 0;
            }
            if (a.Length > b.Length)
            {
                var c = a; a = b; b = c;
            }
            if (a.Length == 1)
            {
                return in_string(a, b) >= 0 ? 2 : 0;
            }

            var common = find_gt_com(a, b);
            if (common == "")
            {
                return 0;
            }

            var common_len = common.Length;
            var a_start = in_string(common, a);
            var a_end = a_start + common_len;
            var b_start = in_string(common, b);
            var b_end = b_start + common_len;
            var a_before = ""; var b_before = "";
            var a_after = ""; var b_after = "";

            if (a_start > 0)
            {
                a_before = a.Substring(0, a_start);
            }

            if (b_start > 0)
            {
                b_before = b.Substring(0, b_start);
            }

            double score = common_len * 2;

            // Adds half a point when the character after the match equals the match's last
            // character, and skips it.
            if (a_end < a.Length && common.EndsWith(a.Substring(a_end, 1)))
            {
                a_end++;
                score += 0.5;
            }

            if (b_end < b.Length && common.EndsWith(b.Substring(b_end, 1)))
            {
                b_end++;
                score += 0.5;
            }

            a_after = a.Substring(a_end);
            b_after = b.Substring(b_end);

            score += num_alike(a_before, b_before);
            score += num_alike(a_after, b_after);
            return score;
        }

        private static int in_string(string needle, string haystack)
        {
            return haystack.IndexOf(needle, StringComparison.Ordinal);
        }

        private static string find_gt_com(string a, string b)
        {
            if (a.Length > b.Length)
            {
                var c = a; a = b; b = c;
            }

            // Brute force over every substring of the shorter string; on equal lengths the
            // earliest wins.
            var longest = "";
            for (int i = 0; i < a.Length; ++i)
            {
                for (int j = i; j < a.Length; ++j)
                {
                    var l = j - i + 1;
                    var s = a.Substring(i, l);
                    if (in_string(s, b) != -1 && l > longest.Length)
                    {
                        longest = s;
                    }
                }
            }
            return longest;
        }

        // NOTE - Compute Levenshtein distance using a 2D array: O(n*m) space complexity
        public static Int32 CompareEditDistance(String a, String b)
        {
            a = a.ToUpper();
            b = b.ToUpper();
            // NOTE - a result of 100 means an exact match
            if (a.Length == 0 && b.Length == 0)
            {
                return 100;
            }
            return 100 - (Int32)((Double)levenshtein_distance(a, b) / Math.Max(a.Length, b.Length) * 100);
        }


        public static Int32 CompareEditDistanceUnicode(String a, String b)
        {
            a = Normalize(a);
            b = Normalize(b);
            // NOTE - a result of 100 means an exact match
            if (a.Length == 0 && b.Length == 0)
            {
                return 100;
            }
            return 100 - (Int32)((Double)levenshtein_distance(a, b) / Math.Max(a.Length, b.Length) * 100);
        }


        /// <summary>
        /// Classic Levenshtein distance: the fewest single-character inserts, deletes or
        /// substitutions.
        /// </summary>
        public static Int32 levenshtein_distance(String s, String t)
        {
            var n = s.Length;
            var m = t.Length;
            var d = new Int32[n + 1, m + 1];
            if (n == 0)
            {
                return m;
            }
            if (m == 0)
            {
                return n;
            }
            for (Int32 i = 0; i <= n; d[i, 0] = i++) ;
            for (Int32 j = 0; j <= m; d[0, j] = j++) ;
            for (Int32 i = 1; i <= n; i++)
            {
                for (Int32 j = 1; j <= m; j++)
                {
                    // Cost 0 when the characters match, else 1 for a substitution.
                    var c = t[j - 1] == s[i - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + c);
                }
            }
            return d[n, m];
        }
    }
}
