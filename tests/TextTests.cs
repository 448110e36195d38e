/*
 * Tests the text helpers with cases that pin down how case, accents, ligatures, punctuation and
 * compatibility forms fold. TextFilterHelper builds a regex from a filter and matches it against
 * text; MatchHighlighter finds the matching span in the unfolded text; FuzzyStringCompare gives
 * similarity scores, where 100 means equal, and an edit distance; KeyNameHelper produces sort,
 * filter, search and merge keys; UnicodeSubstringHelper checks containment after folding.
 */
using System;
using Xunit;

namespace Eldelin.Tests
{
    public class TextTests
    {
        /// <summary>
        /// Both sides fold: ö to o, a combining accent onto its letter, Æ to ae, ß to ss, the fi
        /// ligature to fi, a curly apostrophe to a straight one. A space in the filter matches a
        /// hyphen and a dot inside a word is passed over, but spaces in the text are not, and null
        /// text does not match.
        /// </summary>
        [Theory]
        [InlineData("koln", "KÖLN", true)]
        [InlineData("é", "Cafe\u0301", true)]
        [InlineData("ae", "Æsop", true)]
        [InlineData("strasse", "Straße", true)]
        [InlineData("fi", "ﬁne", true)]
        [InlineData("don't", "Don’t", true)]
        [InlineData("a b", "a-b", true)]
        [InlineData("ab", "a.b", true)]
        [InlineData("abc", "a b c", false)]
        [InlineData("cafe", null, false)]
        public void TextFilterMatchesAccentsAndLigatures(string filter, string text, bool matches)
        {
            var regex = TextFilterHelper.GenerateKeyTextFilter(filter);
            Assert.Equal(matches, TextFilterHelper.MatchKeyTextFilter(regex, text));
        }

        [Fact]
        public void TextFilterOfNothingIsNullAndHighlighterFindsTheSpan()
        {
            // A filter of only whitespace, or a null one, gives no regex.
            Assert.Null(TextFilterHelper.GenerateKeyTextFilter(" \t"));
            Assert.Null(TextFilterHelper.GenerateKeyTextFilter(null));

            // The span is in the original text: "Love-Me" starts at 4 and is 7 characters long,
            // though the search has a space where the text has a hyphen.
            var m = MatchHighlighter.HighlightSearch("love me", "The Love-Me Do");
            Assert.Equal((4, 7), (m.Index, m.Length));
            // No match gives null; "ae" does not match the A of "Aon".
            Assert.Null(MatchHighlighter.HighlightSearch("ae", "Aon"));
            Assert.Null(MatchHighlighter.HighlightSearch("  ", "Aon"));
        }

        [Fact]
        public void FuzzyStringCompareScores()
        {
            // Case is ignored, so "abc" and "ABC" score 100; plain Compare does not fold accents
            // or punctuation, which CompareUnicode does.
            Assert.Equal(66, FuzzyStringCompare.Compare("ABC", "abd"));
            Assert.Equal(100, FuzzyStringCompare.Compare("abc", "ABC"));
            Assert.Equal(45, FuzzyStringCompare.Compare("Hello World", "World Hello"));
            Assert.Equal(100, FuzzyStringCompare.CompareUnicode("Café - Live", "cafe live"));
            Assert.True(FuzzyStringCompare.Compare("Café - Live", "cafe live") < 100);
            // kitten to sitting takes three edits: k to s, e to i, and an added g.
            Assert.Equal(3, FuzzyStringCompare.levenshtein_distance("kitten", "sitting"));
            Assert.Equal(58, FuzzyStringCompare.CompareEditDistance("kitten", "SITTING"));
            Assert.Equal(100, FuzzyStringCompare.CompareEditDistanceUnicode("Sigur Rós", "sigur ros"));
        }

        /// <summary>
        /// Normalize uppercases, turns &amp; into AND, drops quotes, folds accents, and makes
        /// underscores, hyphens and runs of spaces single spaces; a dot inside a word is removed,
        /// but leading dots stay.
        /// </summary>
        [Theory]
        [InlineData("Rock  &  “Roll”", "ROCK AND ROLL")]
        [InlineData("Café_del-Mar", "CAFE DEL MAR")]
        [InlineData("a.b", "AB")]
        [InlineData("...a", "...A")]
        public void FuzzyNormalizeFoldsTitles(string title, string expected)
        {
            Assert.Equal(expected, FuzzyStringCompare.Normalize(title));
        }

        /// <summary>
        /// Sort keys are lowercase and move a leading "The" or leading punctuation to the end; an
        /// apostrophe is dropped, runs of spaces collapse, and an empty name sorts as "_".
        /// </summary>
        [Theory]
        [InlineData("The Beatles", "beatles the")]
        [InlineData("a.b", "a b .")]
        [InlineData("Don't  Stop", "dont stop")]
        [InlineData("...And Justice", "and justice ...")]
        [InlineData("¿Qué?", "?que  ?")]
        [InlineData("", "_")]
        public void SortKeys(string name, string expected)
        {
            Assert.Equal(expected, KeyNameHelper.DefaultSortKey(name));
        }

        [Fact]
        public void FilterSearchAndMergeKeys()
        {
            // Filter keys lowercase, fold Æ, ø, ß and é, trim the ends and collapse inner runs of
            // spaces.
            Assert.Equal("aero strasse cafe", KeyNameHelper.DefaultFilterKey("  Ærø   Straße Café "));
            // With true, case is kept: full-width letters become ASCII and the ligature splits,
            // but F stays capital.
            Assert.Equal("Foo fi", KeyNameHelper.DefaultFilterKey("Ｆｏｏ ﬁ", true));
            // With true, backslashes become slashes and the result is lowercase.
            Assert.Equal("music/the album/x .", KeyNameHelper.DefaultSortKey("Music\\The.Album/x", true));
            Assert.True(TextFilterHelper.ExactMatchKeyTextFilter("strasse", "Große Straße"));
            // Letters with no ASCII form are kept and lowercased, while ȅ still folds to e.
            Assert.Equal("мир e", KeyNameHelper.DefaultFilterKey("Мир ȅ"));

            // Search keys trim, lowercase, strip accents and turn the tab into a space.
            Assert.Equal("he llo", KeyNameHelper.NormalizedSearchKey("  Hé\tLLo  "));
            // The expanded key starts with the normalized text, then adds forms of "op 12" with
            // and without dot and space, then spellings of "no.".
            var expanded = KeyNameHelper.ExpandedSearchKey("Op.12 no. 3");
            Assert.StartsWith("op.12 no. 3 op 12 op12 ", expanded);
            Assert.Contains(" nos. nrs. nr. nº. nro. no.", expanded);

            // Merge keys keep only lowercase letters and digits.
            Assert.Equal("op12", KeyNameHelper.DefaultMergeKey(" Op. 12 "));
            string shared = "op" + 12;
            // When the result equals the string passed second, that very instance comes back;
            // shared is built at run time so it is not the same object as a literal.
            Assert.Same(shared, KeyNameHelper.DefaultMergeKey("OP-12", shared));
            // Work merge keys read "Nr." as "no" and drop parenthesized and bracketed parts.
            Assert.Equal("symphonyno5", KeyNameHelper.DefaultWorkMergeKey("Symphony Nr. 5 (Live)"));
            Assert.Equal("symphonyno5", KeyNameHelper.DefaultWorkMergeKey(" Symphony no 5 [1962]"));
            // The ref overload fills cache on the first call and returns it after that, even for a
            // different name.
            string cache = null;
            Assert.Equal("beatles the", KeyNameHelper.DefaultSortKey("The Beatles", ref cache));
            Assert.Equal("beatles the", KeyNameHelper.DefaultSortKey("Other", ref cache));
        }

        /// <summary>
        /// Containment after case and accent folding on both sides, with Æ, ß and Ĳ expanding. A
        /// combining accent in outer counts as matched only if inner stops before it, has the same
        /// accent, or goes on with a matching character after it; an empty inner is found, and β is
        /// not skipped.
        /// </summary>
        [Theory]
        [InlineData("Café Society", "CAFE", true)]
        [InlineData("Straße", "strasse", true)]
        [InlineData("Æon Flux", "aeon", true)]
        [InlineData("Ĳssel", "ijssel", true)]
        [InlineData("¿Qué?", "?que?", true)]
        [InlineData("Cafe\u0301 x", "cafe x", true)]
        [InlineData("Cafe\u0301", "cafex", false)]
        [InlineData("Cafe\u0301", "cafe\u0301", true)]
        [InlineData("hello", "lx", false)]
        [InlineData("ab", "abc", false)]
        [InlineData("ab", "", true)]
        [InlineData("Ωmega", "ωmega", true)]
        [InlineData("aβb", "ab", false)]
        [InlineData("Ярд", "a", false)]
        [InlineData("Café", "cafm", false)]
        [InlineData("Café", "cafx", false)]
        [InlineData("Café", "caf1", false)]
        public void UnicodeSubstringMatchesFoldedText(string outer, string inner, bool expected)
        {
            Assert.Equal(expected, UnicodeSubstringHelper.Contains(outer, inner));
        }
    }
}
