/*
 * Checks how MusicTags turns raw tag key/value pairs into typed fields: track and disc numbers,
 * artist and other delimited lists, personnel credits, dates, flags, ReplayGain values, sample
 * rates, content kind and length. Most tests build their input with Raw, which splits a
 * "KEY=value|KEY=value" spec into a MultiDictionary, and with Parse, which passes that dictionary
 * to the MusicTags constructor together with optional MusicTagsSettings. The clean-tag tests
 * round-trip through ToCleanTags and ToString. They also change CultureInfo.CurrentCulture,
 * restoring it in finally so that later tests run in the culture they started with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class MusicTagsTests
    {
        [Fact]
        public void TrackNumberAndCountFromTRCK()
        {
            // The constructor also accepts a plain array of pairs, and TRCK "3/12" supplies both
            // the track number 3 and the count 12.
            var tags = new MusicTags(new[]
            {
                new KeyValuePair<string, string>("TIT2", "The Song"),
                new KeyValuePair<string, string>("TRCK", "3/12"),
            });

            Assert.Equal("The Song", tags.Title);
            Assert.Equal(3, tags.TrackNumber);
            Assert.Equal(12, tags.TrackCount);
        }

        // "KEY=value|KEY=value", as a tag reader hands them over
        static MultiDictionary<string, string> Raw(string spec)
        {
            // Keys may repeat, so a MultiDictionary keeps every value, and RemoveEmptyEntries
            // drops the empty segments that a doubled or trailing '|' would leave.
            var d = new MultiDictionary<string, string>();
            foreach (var pair in spec.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits the pair, so a value may itself contain '='. A segment
                // without '=' gives -1, which makes Substring throw, so every spec segment must
                // have a key and a value.
                int eq = pair.IndexOf('=');
                d.Add(pair.Substring(0, eq), pair.Substring(eq + 1));
            }
            return d;
        }

        static MusicTags Parse(string spec, MusicTagsSettings settings = null)
        {
            return new MusicTags(Raw(spec), settings);
        }

        /// <summary>
        /// Each row traces one rule. A combined "5/12" count wins over a separate TRACKTOTAL of 20.
        /// TRCK=0 and TRCK=x give no track. Lower-case tpos still counts as the disc number.
        /// DISCNUMBER=3/2 names a count below the number and is expected to give a count of 3. A
        /// non-numeric DISCC leaves the media count null, while TRACKCOUNT=7 still applies.
        /// </summary>
        [Theory]
        [InlineData("TRACKNUMBER=4|TOTALTRACKS=9", 4, 9, null, null)]
        [InlineData("TRCK=5/12|TRACKTOTAL=20", 5, 12, null, null)]
        [InlineData("TRCK=0|tpos=2|DISCTOTAL=3", null, null, 2, 3)]
        [InlineData("DISCNUMBER=3/2|TRCK=x", null, null, 3, 3)]
        [InlineData("DISC=1|DISCC=oops|TRACKCOUNT=7", null, 7, 1, null)]
        public void NumbersAndSeparateTotals(string spec, int? track, int? trackcount, int? media, int? mediacount)
        {
            var t = Parse(spec);

            Assert.Equal(track, t.TrackNumber);
            Assert.Equal(trackcount, t.TrackCount);
            Assert.Equal(media, t.MediaNumber);
            Assert.Equal(mediacount, t.MediaCount);
        }

        [Fact]
        public void DiscNumberFromAlbumTitleAndPath()
        {
            // The "(Disc 2)" suffix is cut from Album and becomes MediaNumber 2. The file name
            // prefix "0107" is read separately as disc 1, track 7. TrackNumber stays null because
            // no tag supplies it.
            var fromtitle = new MusicTags(Raw("TALB=Best Of (Disc 2)"), "/music/Best Of/0107 Song.flac");
            Assert.Equal("Best Of", fromtitle.Album);
            Assert.Equal(2, fromtitle.MediaNumber);
            Assert.Equal(1, fromtitle.MediaNumberFromFilename);
            Assert.Equal(7, fromtitle.TrackNumberFromFilename);
            Assert.Null(fromtitle.TrackNumber);

            // An explicit TPOS of 1 takes precedence over the disc number found in the album
            // title.
            Assert.Equal(1, Parse("ALBUM=Best Of (Disc 2)|TPOS=1").MediaNumber);
        }

        [Fact]
        public void ArtistsSplitOnTheSettingsDelimitersWithoutDuplicates()
        {
            // With default settings, ARTIST splits on "; " and on newline, the repeated Ann is
            // dropped, and TPE1's Bob merges with the ARTIST values. GENRE splits on both ',' and
            // ';' and drops the second Rock. The repeated LABEL values are both kept.
            var t = Parse("ARTIST=Ann; Bob\nAnn|TPE1=Bob|COMPOSER=Cy; Di|GENRE=Rock, Pop; Rock|LABEL=L1|LABEL=L1");
            Assert.Equal("Ann / Bob", t.AlbumArtist);
            Assert.Equal(new[] { "Ann", "Bob" }, t.AlbumPerformers);
            Assert.Equal(new[] { "Ann", "Bob" }, t.Performers);
            Assert.Equal(new[] { "Cy", "Di" }, t.Composers);
            Assert.Equal(new[] { "Rock", "Pop" }, t.Genres);
            Assert.Equal(new[] { "L1", "L1" }, t.Labels);

            // Custom settings replace the default delimiters instead of adding to them. Composers
            // split only on " & ", so "Di; Ed" stays whole, and genres split only on ";", so
            // "Rock, Pop" stays one entry. ALBUMARTIST beats ARTIST for AlbumArtist, and
            // AlbumPerformers lists TPE2 first and then Zed, leaving out Ann.
            var t2 = Parse("TPE2=Orchestra|ARTIST=Ann|ALBUMARTIST=Zed|COMPOSER=Cy & Di; Ed|GENRE=Rock, Pop",
                new MusicTagsSettings { ArtistDelimiters = new[] { " & " }, GenreDelimiters = new[] { ";" } });
            Assert.Equal("Zed", t2.AlbumArtist);
            Assert.Equal(new[] { "Orchestra", "Zed" }, t2.AlbumPerformers);
            Assert.Equal(new[] { "Cy", "Di; Ed" }, t2.Composers);
            Assert.Equal(new[] { "Rock, Pop" }, t2.Genres);
        }

        [Fact]
        public void PersonnelLinesInTheirSeveralForms()
        {
            // PERSONNEL lines pair a role with names separated by a tab, two spaces or " - ", and
            // comma-separated names expand to one entry each; a line without a separator, such as
            // "nothing here", adds nothing. TIPL puts the role in parentheses after the name. TMCL
            // alternates role and name around the literal text "0x00". IPLS uses "role: name"
            // entries, and INVOLVEDPEOPLE alternates role and name separated by ';'.
            var t = Parse("PERSONNEL=Piano\tAnn, Bob\nBass  Cy\nDrums - Di|PERSONNEL=nothing here"
                          + "|TIPL=John (vocals[lead])|TMCL=piano0x00Glenn0x00cello0x00Yo"
                          + "|IPLS=vocals: Ann; guitar: Bob|INVOLVEDPEOPLE=mix;Cy;master;Di");

            // PERSONNEL tuples put the role first, while the other sources put the person first.
            // The expected order groups entries by source rather than by tag order, and the nested
            // "vocals[lead]" comes back as "vocals [lead]".
            Assert.Equal(new[]
            {
                Tuple.Create("Piano", "Ann"), Tuple.Create("Piano", "Bob"), Tuple.Create("Bass", "Cy"), Tuple.Create("Drums", "Di"),
                Tuple.Create("Cy", "mix"), Tuple.Create("Di", "master"), Tuple.Create("John", "vocals [lead]"),
                Tuple.Create("Ann", "vocals"), Tuple.Create("Bob", "guitar"), Tuple.Create("Glenn", "piano"), Tuple.Create("Yo", "cello"),
            }, t.Personnel);
        }

        /// <summary>
        /// Dates keep the precision given. The zero month and day in "2004-00-00" reduce the date
        /// to "2004", and written-out and day-first forms become ISO. An impossible 30 February
        /// gives an empty string. TDOR, the ID3 original release frame, wins over TDRC, and
        /// RELEASEDATE also wins over TDRC.
        /// </summary>
        [Theory]
        [InlineData("DATE=2004-05-17", "2004-05-17")]
        [InlineData("YEAR=2004-05", "2004-05")]
        [InlineData("TDRC=2004-00-00 10:00", "2004")]
        [InlineData("DATE=17 May 2004", "2004-05-17")]
        [InlineData("DATE=May 17th, 2004", "2004-05-17")]
        [InlineData("DATE=17/05/2004", "2004-05-17")]
        [InlineData("DATE=2004-02-30", "")]
        [InlineData("TDOR=1990|TDRC=1999", "1990")]
        [InlineData("TDRC=1999|RELEASEDATE=2004-05", "2004-05")]
        public void ReleaseDates(string spec, string expected)
        {
            Assert.Equal(expected, Parse(spec).ReleaseDate.ToTagString());
        }

        /// <summary>
        /// An absent flag reads as null. ISCOMPILATION=0 also reads as null, unlike LIVE=0 and
        /// BOOTLEG=no, which read as false. The words "Compilation" and "Bootleg" count as true.
        /// </summary>
        [Theory]
        [InlineData("TCMP=1|LIVE=yes|RELEASETYPE=Bootleg", true, true, true)]
        [InlineData("COMPILATION=Compilation|LIVE=0|BOOTLEG=1", true, false, true)]
        [InlineData("ISCOMPILATION=0|BOOTLEG=no", null, null, false)]
        public void CompilationLiveAndBootlegFlags(string spec, bool? compilation, bool? live, bool? bootleg)
        {
            var t = Parse(spec);
            Assert.Equal(compilation, t.IsCompilation);
            Assert.Equal(live, t.IsLive);
            Assert.Equal(bootleg, t.IsBootleg);
        }

        [Fact]
        public void ReplayGainInDbAndLufs()
        {
            // Gains parse with or without a space before "dB" and with a leading '+'. A reference
            // loudness of 89 dB is expected as -18 LUFS.
            var t = Parse("REPLAYGAIN_TRACK_GAIN=-6.50 dB|REPLAYGAIN_ALBUM_GAIN=+1.2dB|REPLAYGAIN_TRACK_PEAK=0.98|REPLAYGAIN_REFERENCE_LOUDNESS=89 dB");
            Assert.Equal(-6.5, t.ReplayGainTrackGainDb);
            Assert.Equal(1.2, t.ReplayGainAlbumGainDb);
            Assert.Equal(0.98, t.ReplayGainTrackPeakLinear);
            Assert.Equal(-18.0, t.ReplayGainReferenceLoudnessLUFS);

            // A value already in LUFS passes through unchanged, while a bare 89 with no unit and a
            // non-numeric peak both give null.
            Assert.Equal(-23.0, Parse("REPLAYGAIN_REFERENCE_LOUDNESS=-23 LUFS").ReplayGainReferenceLoudnessLUFS);
            var bad = Parse("REPLAYGAIN_REFERENCE_LOUDNESS=89|REPLAYGAIN_ALBUM_PEAK=loud");
            Assert.Null(bad.ReplayGainReferenceLoudnessLUFS);
            Assert.Null(bad.ReplayGainAlbumPeakLinear);
        }

        /// <summary>
        /// Only rates from an accepted set survive, so 50000 gives null. With two SAMPLERATE
        /// values, the accepted 44100 is the result.
        /// </summary>
        [Theory]
        [InlineData("SAMPLERATE=96000", 96000)]
        [InlineData("SAMPLERATE=22050", 22050)]
        [InlineData("SAMPLERATE=50000", null)]
        [InlineData("SAMPLERATE=44100|SAMPLERATE=50000", 44100)]
        public void OnlyAcceptedSampleRates(string spec, int? expected)
        {
            Assert.Equal(expected, Parse(spec).SampleRate);
        }

        /// <summary>
        /// IsMusic holds only when nothing marks the file as podcast, audiobook or other non-music
        /// content. The TCON genres "Podcast" and "Literature" count like the dedicated flags, and
        /// the lower-case key pcsp matches too.
        /// </summary>
        [Theory]
        [InlineData("TITLE=x", true, false, false)]
        [InlineData("PCST=1", false, true, false)]
        [InlineData("TCON=Podcast", false, true, false)]
        [InlineData("ISPODCAST=1", false, true, false)]
        [InlineData("pcsp=1", false, false, true)]
        [InlineData("TCON=Literature", false, false, true)]
        [InlineData("ISAUDIOBOOK=1", false, false, true)]
        [InlineData("ISOTHERNONMUSIC=1", false, false, false)]
        public void PodcastAndAudiobookDetection(string spec, bool music, bool podcast, bool audiobook)
        {
            var t = Parse(spec);
            Assert.Equal(music, t.IsMusic);
            Assert.Equal(podcast, t.IsPodcast);
            Assert.Equal(audiobook, t.IsAudioBook);
        }

        [Fact]
        public void NumericTagsThatAreNoNumbersAreSkipped()
        {
            // A count that does not parse is skipped without failing the whole parse, so the title
            // still comes through and the count is null.
            Assert.Equal(12, Parse("ITUNESPLAYCOUNT=12").ITunesPlayCount);
            var t = Parse("TIT2=Song|ITUNESPLAYCOUNT=n/a|TIDALIMPORTDATE=n/a|QOBUZIMPORTDATE=n/a");
            Assert.Equal("Song", t.Title);
            Assert.Null(t.ITunesPlayCount);
        }

        [Fact]
        public void TxxxLabelBecomesItsOwnTag()
        {
            // A TXXX value that starts with a bracketed label becomes a tag of that name, so this
            // one sets Work to "Goldberg Variations". The unlabelled value is only required not to
            // disturb the result.
            var t = Parse("TXXX=[work] WORK; Goldberg Variations|TXXX=no label");
            Assert.Equal("Goldberg Variations", t.Work);
        }

        [Fact]
        public void CleanTagsGiveTheParsedFieldsBack()
        {
            // Invariant culture keeps the numbers and dates that ToString writes in a fixed form
            // for the exact line matches below.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var t = Parse("TIT2=Song|ARTIST=Ann; Bob|TPE2=Ann|TRCK=3/12|TPOS=1/2|TDRC=2004-05-17|GENRE=Rock; Pop"
                              + "|PERSONNEL=Piano\tCy|LIVE=0|ISSINGLE=0|ISEXTENDEDPLAY=1|ISSOUNDTRACK=0|PRIMARYVERSION=1"
                              + "|BARCODE=0123|TCMP=1|SAMPLERATE=48000|TLEN=1500|RECORDING DATE=2003-11");
                var text = t.ToString();
                // Each expected line is "KEY ==> value" plus a newline. TCMP, BARCODE, TLEN and
                // "RECORDING DATE" come out under the normalised names ISCOMPILATION, PRODUCTCODE,
                // LENGTHMS and RECORDINGDATE, and the multi-valued GENRE is written one value per
                // line.
                foreach (var line in new[] { "TITLE ==> Song", "ARTIST ==> Ann; Bob", "TRACKNUMBER ==> 3", "MEDIACOUNT ==> 2", "GENRE ==> Pop",
                                             "PERSONNEL ==> Piano\tCy", "LIVE ==> 0", "ISSINGLE ==> 0", "ISSOUNDTRACK ==> 0", "PRIMARYVERSION ==> 1",
                                             "ISCOMPILATION ==> 1", "PRODUCTCODE ==> 0123", "RECORDINGDATE ==> 2003-11", "LENGTHMS ==> 1500" })
                    Assert.Contains(line + Environment.NewLine, text);

                // Reparsing the clean tags must print identically, so ToCleanTags keeps everything
                // that ToString shows.
                var again = new MusicTags(t.ToCleanTags());
                Assert.Equal(text, again.ToString());
                Assert.Equal("2004-05-17", again.ReleaseDate.ToTagString());
                // A false compilation flag is not written back, so the reparsed value is null
                // rather than false.
                t.IsCompilation = false;
                Assert.Null(new MusicTags(t.ToCleanTags()).IsCompilation);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CleanTagDatesReadBackInEveryCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Collecting failures instead of asserting inside the loop reports every culture that
            // misreads the date at once.
            var wrong = new List<string>();
            try
            {
                foreach (var name in new[] { "en-US", "de-DE", "fr-FR", "ja-JP", "ko-KR", "hu-HU", "hr-HR", "bg-BG", "ar-EG", "fa-IR" })
                {
                    CultureInfo.CurrentCulture = new CultureInfo(name);
                    var date = new MusicTags(Parse("DATE=2004-05-17").ToCleanTags()).ReleaseDate.ToTagString();
                    if (date != "2004-05-17")
                        wrong.Add(name + ": " + date);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Empty(wrong);
        }

        /// <summary>
        /// FRAMECOUNT/SAMPLERATE gives 441000 / 44100 = 10 s = 10000 ms and overrides LENGTHMS=1.
        /// With the rejected rate 50000, LENGTHMS=3000 is used. LENGTH is in seconds (7 becomes
        /// 7000 ms), but TLEN=1234 wins over it, and a negative length clamps to 0.
        /// </summary>
        [Theory]
        [InlineData("FRAMECOUNT=441000|SAMPLERATE=44100|LENGTHMS=1", 10000)]
        [InlineData("FRAMECOUNT=441000|SAMPLERATE=50000|LENGTHMS=3000", 3000)]
        [InlineData("LENGTH=7", 7000)]
        [InlineData("LENGTH=7|TLEN=1234", 1234)]
        [InlineData("LENGTH=-5", 0)]
        public void BestEffortLengthMs(string spec, int expected)
        {
            Assert.Equal(expected, Parse(spec).BestEffortLengthMs);
        }
    }
}
