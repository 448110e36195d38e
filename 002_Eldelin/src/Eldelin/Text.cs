/*
 * Turns filter text into case-insensitive regular expressions that also match accented, ligature
 * and look-alike forms, and tests strings against them. GenerateKeyTextFilter builds the pattern
 * one char at a time. MatchKeyTextFilter decomposes the haystack first, while the Fast variants
 * take a key that is already prepared. The Exact variants do plain substring tests on
 * KeyNameHelper.DefaultFilterKey output. MatchHighlighter caches the last generated regex per
 * thread and returns the match for highlighting.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Eldelin
{
    public static class TextFilterHelper
    {
        public static Regex GenerateKeyTextFilter(string textfilter)
        {
            // A null, empty or whitespace-only filter gives null, which HighlightSearch treats as
            // no match.
            if (String.IsNullOrWhiteSpace(textfilter))
            {
                return null;
            }

            var regexbuilder = new StringBuilder();

            for (int i = 0; i < textfilter.Length; i++)
            {
                // Two-letter pairs are checked first, so each one matches its ligature or the two
                // letters with optional combining marks; ++i then skips the second letter.
                if (i < (textfilter.Length - 1))
                {
                    if (textfilter[i] == 'a' && textfilter[i + 1] == 'e')
                    {
                        regexbuilder.Append(@"(Æ|Ǽ|Ǣ|æ|ǽ|ǣ|a(\p{IsCombiningDiacriticalMarks})*e(\p{IsCombiningDiacriticalMarks})*)[^\p{L}\s]*");
                        ++i;
                        continue;
                    }

                    if (textfilter[i] == 's' && textfilter[i + 1] == 's')
                    {
                        regexbuilder.Append(@"((ss)|ß)(\p{IsCombiningDiacriticalMarks}|[^\p{L}\s])*");
                        ++i;
                        continue;
                    }

                    if (textfilter[i] == 'i' && textfilter[i + 1] == 'j')
                    {
                        regexbuilder.Append(@"((ij)|ĳ)(\p{IsCombiningDiacriticalMarks}|[^\p{L}\s])*");
                        ++i;
                        continue;
                    }

                    if (textfilter[i] == 'm' && textfilter[i + 1] == 'u')
                    {
                        regexbuilder.Append(@"((mu)|µ|Μ|μ)(\p{IsCombiningDiacriticalMarks}|[^\p{L}\s])*");
                        ++i;
                        continue;
                    }

                    if (textfilter[i] == 'o' && textfilter[i + 1] == 'e')
                    {
                        regexbuilder.Append(@"(Œ|œ|ɶ|o(\p{IsCombiningDiacriticalMarks})*e(\p{IsCombiningDiacriticalMarks})*)[^\p{L}\s]*");
                        ++i;
                        continue;
                    }
                }

                var c = textfilter[i];

                if (Char.IsWhiteSpace(c))
                {
                    // Whitespace in the filter matches one or more non-letters, so "a b" also
                    // matches "a-b" or "a, b".
                    regexbuilder.Append(@"[^\p{L}]+");
                }
                else if (c < 127)
                {
                    switch (c)
                    {
                        case 'k':
                            regexbuilder.Append(@"(k|Κ|κ)");
                            break;
                        case 'l':
                            regexbuilder.Append(@"(l|Ŀ|ŀ)");
                            break;
                        case 'o':
                            regexbuilder.Append(@"(o|Ø|ø)");
                            break;
                        case 'z':
                            regexbuilder.Append(@"(z|ſ)");
                            break;
                        case '!':
                            regexbuilder.Append(@"(!|¡)");
                            break;
                        case '?':
                            regexbuilder.Append(@"(" + Regex.Escape("?") + "|¿)");
                            break;
                        case '\'':
                            regexbuilder.Append(@"('|ʼ|՚|＇|‘|’)");
                            break;
                        case '"':
                            regexbuilder.Append(@"(«|»|„|“|‟|”|"")");
                            break;
                        case '-':
                            regexbuilder.Append(@"(-|‐|﹣|－|–)");
                            break;
                        default:
                            regexbuilder.Append(Regex.Escape(c.ToString()));
                            break;
                    }

                    // Between chars the pattern allows combining marks and chars that are neither
                    // letters nor spaces, so "cafe" matches a decomposed "Café" and "c.a.f.e" but
                    // not "c a f e". After the last char only combining marks are allowed, which
                    // keeps a trailing accent inside the match.
                    if (i != textfilter.Length - 1)
                    {
                        regexbuilder.Append(@"(\p{IsCombiningDiacriticalMarks}|[^\p{L}\s])*");
                    }

                    if (i == textfilter.Length - 1)
                    {
                        regexbuilder.Append(@"[\p{IsCombiningDiacriticalMarks}]*");
                    }
                }
                else
                {
                    // Non-ASCII filter characters are compatibility-decomposed so they compare the
                    // same way as haystacks that MatchKeyTextFilter normalizes.
                    string normalized = c.ToString().Normalize(NormalizationForm.FormKD);

                    regexbuilder.Append(Regex.Escape(normalized));
                    if (i != textfilter.Length - 1)
                    {
                        // The same gap allowance, without the combining marks.
                        regexbuilder.Append("[^\\p{L}\\s]*");
                    }
                    continue;
                }
            }

            // Compiled makes building slower and matching faster; MatchHighlighter reuses the
            // result when the same needle repeats.
            return new Regex(regexbuilder.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        public static bool MatchKeyTextFilter(Regex keytextfilter, string any_string)
        {
            if (any_string == null)
            {
                return false;
            }

            // The haystack is decomposed (FormKD) before matching, so accents become the combining
            // marks the pattern allows. The Fast variant skips that and expects a key that has
            // already been normalized.
            return keytextfilter.Match(any_string.Normalize(NormalizationForm.FormKD)).Success;
        }

        public static bool MatchKeyTextFilterFast(Regex keytextfilter, string filterkey)
        {
            if (filterkey == null)
            {
                return false;
            }

            // The key is matched as given, so accented text must already be decomposed to match
            // the combining-mark parts of the pattern.
            return keytextfilter.Match(filterkey).Success;
        }

        public static bool ExactMatchKeyTextFilter(string keytextfilter, string any_string)
        {
            if (any_string == null)
            {
                return false;
            }

            // An ordinal substring test on the folded haystack. The needle must already be in
            // DefaultFilterKey form, so "creme" is found in "Crème Brûlée" but "Crème" is not.
            return KeyNameHelper.DefaultFilterKey(any_string).Contains(keytextfilter);
        }

        public static bool ExactMatchKeyTextFilterFast(string keytextfilter, string filterkey)
        {
            if (filterkey == null)
            {
                return false;
            }

            return filterkey.Contains(keytextfilter);
        }
    }

    public static class MatchHighlighter
    {
        /// <summary>
        /// Thread-static, so each thread keeps its own needle and regex and none overwrites
        /// another's.
        /// </summary>
        [ThreadStatic]
        private static string __last_search_needle;

        [ThreadStatic]
        private static Regex __last_search_regex;

        public static Match HighlightSearch(string needle, string haystack)
        {
            Regex regex;
            // Compares references, not contents, so an equal needle held in a different string
            // instance rebuilds the regex. A null needle on a fresh thread reuses the null regex
            // and returns null.
            if ((object)__last_search_needle == (object)needle)
            {
                regex = __last_search_regex;
            }
            else
            {
                __last_search_needle = needle;
                regex = TextFilterHelper.GenerateKeyTextFilter(needle);
                __last_search_regex = regex;
            }

            if (regex == null)
            {
                return null;
            }

            // Only the first match is returned; null means there was no match or no usable needle.
            Match ret = regex.Match(haystack);
            if (ret.Success)
            {
                return ret;
            }

            return null;
        }
    }
}
