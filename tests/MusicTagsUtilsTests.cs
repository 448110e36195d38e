/*
 * Exercises three static helpers of MusicTagsUtils: reading disc and track numbers from a file
 * path, splitting a disc number off an album title, and removing tags that are not meant for
 * display. Each theory row gives an input and the expected out values, and each Try method must
 * return true exactly when it found a number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class MusicTagsUtilsTests
    {
        /// <summary>
        /// A three- or four-digit file prefix splits into disc and track, so "102" gives disc 1,
        /// track 2 and "0203" gives 2, 3. A "1-05" prefix splits too, but a CD2 folder name sets
        /// the disc instead. A trailing number or "Track5" gives only a track, and 0 or 00 counts
        /// as no number.
        /// </summary>
        [Theory]
        [InlineData("/music/Album (Disc 2)/03 Song.flac", 2, 3)]
        [InlineData("/music/Album/102 Song.mp3", 1, 2)]
        [InlineData("/music/Album/ 0203 Song.mp3", 2, 3)]
        [InlineData("/music/Album/1-05 Song.mp3", 1, 5)]
        [InlineData("/music/CD2/1-05 Song.mp3", 2, 5)]
        [InlineData("/music/Album/7.mp3", null, 7)]
        [InlineData("/music/Album/Song 11.mp3", null, 11)]
        [InlineData("/music/Album/Track5 Intro.mp3", null, 5)]
        [InlineData("/music/Album/Intro.mp3", null, null)]
        [InlineData("/music/Album/00 Intro.mp3", null, null)]
        [InlineData("/music/Album/0  .mp3", null, null)]
        public void MediaAndTrackNumbersFromPath(string path, int? medium, int? track)
        {
            int? m, t;
            Assert.Equal(track != null, MusicTagsUtils.TryGetMediaTrackNumbersFromPath(path, out m, out t));
            Assert.Equal(medium, m);
            Assert.Equal(track, t);
        }

        /// <summary>
        /// bracketedonly limits matches to markers inside () or [], so "- Disk 3" is found only
        /// without it. A marker inside other text is cut out and the spacing closed up. One inside
        /// other bracketed words leaves "(Remastered)". A bare "CD2" gives 2 but keeps the title,
        /// and neither "Discovery" nor "Disc 0" gives a number.
        /// </summary>
        [Theory]
        [InlineData("Best Of (Disc 2)", false, "Best Of", 2)]
        [InlineData("Best Of [CD 1]", true, "Best Of", 1)]
        [InlineData("Best Of - Disk 3", false, "Best Of", 3)]
        [InlineData("Best Of - Disk 3", true, "Best Of - Disk 3", null)]
        [InlineData("Best Of (Disc 2 of 3) Live", false, "Best Of Live", 2)]
        [InlineData("Best Of (Remastered, Disc 2)", false, "Best Of (Remastered)", 2)]
        [InlineData("CD2", false, "CD2", 2)]
        [InlineData("Discovery", false, "Discovery", null)]
        [InlineData("Disc 0", false, "Disc 0", null)]
        public void MediaNumberFromTitle(string title, bool bracketedonly, string newtitle, int? medium)
        {
            string t;
            int? m;
            Assert.Equal(medium != null, MusicTagsUtils.TryGetMediaNumberFromTitle(title, out t, out m, bracketedonly));
            Assert.Equal(newtitle, t);
            Assert.Equal(medium, m);
        }

        [Fact]
        public void CleanFileTagsForDisplayDropsTheBannedTags()
        {
            var tags = new MultiDictionary<string, string>();
            foreach (var k in new[] { "TITLE", "SAMPLERATE", "lengthms", "cover", "ARTIST", "ORIGINALPATH" })
                tags.Add(k, "v");

            // The result is a new collection: SAMPLERATE is gone from it but still present in the
            // source. Matching ignores case, as "lengthms" and "cover" show.
            var clean = tags.CleanFileTagsForDisplay();
            Assert.Equal(new[] { "TITLE", "ARTIST" }, clean.Select(g => g.Key));
            Assert.True(tags.ContainsKey("SAMPLERATE"));

            // The list overload filters by Item1 with the same case-insensitive rule and keeps the
            // original order.
            IList<Tuple<string, string>> list = new[] { "Title", "SampleRate", "format", "ARTIST", "bitrate" }
                .Select(k => Tuple.Create(k, "v")).ToList();
            Assert.Equal(new[] { "Title", "ARTIST" }, list.CleanFileTagsForDisplay().Select(t => t.Item1));
        }
    }
}
