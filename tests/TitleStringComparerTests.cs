/*
 * Tests that TitleStringComparer compares runs of digits as numbers and letters without case: 2
 * sorts before 10, 01 equals 1, B sorts after A, and a title that is a prefix of another comes
 * first.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Eldelin.Tests
{
    public class TitleStringComparerTests
    {
        [Fact]
        public void SortingPutsNumbersInNumericOrder()
        {
            var titles = new List<string> { "Track 10", "Track 2", "Intro", "track 1", "Track 2b" };

            titles.Sort(TitleStringComparer.Instance);

            Assert.Equal(new[] { "Intro", "track 1", "Track 2", "Track 2b", "Track 10" }, titles);
        }

        [Fact]
        public void ComparesLettersWithoutCaseAndShorterFirst()
        {
            var comparer = new TitleStringComparer();

            Assert.Equal(0, comparer.Compare("Abbey Road", "abbey road"));
            Assert.True(comparer.Compare("Disc 1", "Disc 1 Track 1") < 0);
            Assert.True(comparer.Compare("Side B", "Side A") > 0);
            Assert.Equal(0, comparer.Compare("Part 01", "Part 1"));
        }
    }
}
