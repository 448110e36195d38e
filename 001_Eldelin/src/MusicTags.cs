/*
 * Turns a loose set of audio-file tags into typed track metadata, and turns that metadata back
 * into a canonical tag set. The parsing constructor upper-cases keys (expanding bracketed TXXX
 * labels when asked), then runs _ParseRawTags over format-specific frame names and aliases, then
 * _ParseCleanTags over the canonical keys that ToCleanTags writes, so canonical values override
 * raw ones. After that, _FixMissingMediaTrackNumbers derives track and media numbers from the path
 * and album title, and the constructor clears non-positive numbers. The settings object supplies
 * the delimiters used when multi-artist and genre values are split. ToCleanTags emits canonical
 * keys, so its output fed back through a MultiDictionary constructor restores most fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Base;

namespace Eldelin
{
    public partial class MusicTags
    {
        /// <summary>
        /// Read when raw artist and genre values are split. Both constructor paths assign it,
        /// falling back to MusicTagsSettings.Default, so it is non-null after construction.
        /// </summary>
        private readonly MusicTagsSettings Settings;

        /// <summary>
        /// IsMusic starts true and is cleared in _ParseRawTags by podcast, audiobook or
        /// other-non-music markers. Of these flags, only IsRadioBan is written back by ToCleanTags,
        /// and only when it is true.
        /// </summary>
        public bool IsMusic { get; set; }
        public bool IsPodcast { get; set; }
        public bool IsAudioBook { get; set; }
        public bool IsRadioBan { get; set; }
        public string Title { get; set; }
        public string Album { get; set; }
        public string OriginalPath { get; set; }
        /// <summary>
        /// Read through HasValue before use. It is filled from a chain of date keys in
        /// _ParseRawTags, and a parseable RELEASEDATE tag in _ParseCleanTags replaces it.
        /// </summary>
        public NullDateValue ReleaseDate { get; set; }
        public int? TrackNumber { get; set; }
        public int? TrackCount { get; set; }
        /// <summary>
        /// Set by _FixMissingMediaTrackNumbers from OriginalPath, and cleared to null when not
        /// positive. ToCleanTags writes it out, but neither parse pass reads it back.
        /// </summary>
        public int? TrackNumberFromFilename { get; set; }
        public int? MediaNumberFromFilename { get; set; }
        public int? MediaNumber { get; set; }
        public int? MediaCount { get; set; }
        /// <summary>
        /// Length holds seconds: BestEffortLengthMs multiplies it by 1000. LengthMs is filled from
        /// the LENGTH, LENGTHMS and TLEN tags in the raw pass.
        /// </summary>
        public int? Length { get; set; }
        public int? LengthMs { get; set; }
        public string AlbumArtist { get; set; }
        public string Artist { get; set; }
        public DateTime? TidalImportDate { get; set; }
        public DateTime? QobuzImportDate { get; set; }
        public DateTime? ITunesImportDate { get; set; }
        public int? ITunesPlayCount { get; set; }
        public string AlbumUid { get; set; }
        public int? CdSectorLength { get; set; }
        public int? CdTrackNumber { get; set; }
        public int? CdTrackCount { get; set; }
        /// <summary>
        /// Each id is built in _ParseCleanTags from the tag text plus a type byte, and ToCleanTags
        /// writes back its StringData.
        /// </summary>
        public Sooid? TidalAlbumId { get; set; }
        public Sooid? TidalTrackId { get; set; }
        public Sooid? QobuzAlbumId { get; set; }
        public Sooid? QobuzTrackId { get; set; }
        public string TrackRights { get; set; }
        /// <summary>
        /// Joined with commas on export and split on commas on import, so a single tag that
        /// contains a comma comes back as two tags.
        /// </summary>
        public IList<string> UserTags { get; set; }
        public bool? IsSingle { get; set; }
        public bool? IsLive { get; set; }
        public bool? IsBootleg { get; set; }
        public bool? IsCompilation { get; set; }
        public bool? IsExtendedPlay { get; set; }
        public bool? IsSoundtrack { get; set; }
        /// <summary>
        /// Exported as Encode() strings joined with '|'. On import, any entry that fails
        /// Sooid.Decode is dropped.
        /// </summary>
        public IList<Sooid> ImageFileKeys { get; set; }
        public IList<string> ImageUrls { get; set; }
        public int? FormatDetectVersion { get; set; }
        public string Format { get; set; }
        public int? SampleRate { get; set; }
        public int? MQASampleRate { get; set; }
        public int? BitsPerSample { get; set; }
        public int? Channels { get; set; }
        public string ChannelLayout { get; set; }
        public int? BitRate { get; set; }
        /// <summary>
        /// Declared as long, but _ParseCleanTags reads it with the int parser, so a value beyond
        /// the Int32 range fails to parse and leaves it unset.
        /// </summary>
        public long? FrameCount { get; set; }
        /// <summary>
        /// Gains are in dB and peaks are linear factors. The reference loudness is converted to
        /// LUFS in _ParseCleanTags. ToCleanTags does not emit these five values.
        /// </summary>
        public double? ReplayGainTrackGainDb { get; set; }
        public double? ReplayGainTrackPeakLinear { get; set; }
        public double? ReplayGainAlbumGainDb { get; set; }
        public double? ReplayGainAlbumPeakLinear { get; set; }
        public double? ReplayGainReferenceLoudnessLUFS { get; set; }
        public string Comment { get; set; }
        public string Version { get; set; }
        public DateTime? ImportDate { get; set; }
        public string Work { get; set; }
        public string Part { get; set; }
        public string Section { get; set; }
        public string WorkId { get; set; }
        public string PerformanceLocation { get; set; }
        public NullDateValue PerformanceDate { get; set; }
        public NullDateValue PerformanceStartDate { get; set; }
        public NullDateValue PerformanceEndDate { get; set; }
        public bool? IsPrimaryVersion { get; set; }
        public IList<string> AlbumPerformers { get; set; }
        public IList<string> Performers { get; set; }
        public IList<string> Soloists { get; set; }
        public IList<string> Conductors { get; set; }
        public IList<string> Producers { get; set; }
        public IList<string> Lyricists { get; set; }
        public IList<string> Librettists { get; set; }
        public IList<string> Vocalists { get; set; }
        public IList<string> RemixedBy { get; set; }
        public IList<string> Featuring { get; set; }
        public IList<string> DjMixers { get; set; }
        public IList<string> Mixers { get; set; }
        public IList<string> Engineers { get; set; }
        public IList<string> Arrangers { get; set; }
        public IList<string> Composers { get; set; }
        public IList<string> Ensembles { get; set; }
        public IList<string> Orchestras { get; set; }
        public IList<string> Authors { get; set; }
        public IList<string> Writers { get; set; }
        /// <summary>
        /// What each item holds depends on the parsing branch that produced the tuple. ToCleanTags
        /// writes Item1, a tab, then Item2, and the PERSONNEL branch splits at the first tab, so
        /// exported entries come back in the same order.
        /// </summary>
        public IList<Tuple<string, string>> Personnel { get; set; }
        /// <summary>
        /// Both lists are filled from their track and album tag keys, split on
        /// MusicTagDelimiters.SemiLine, and are written back under the same keys.
        /// </summary>
        public IList<string> ZalsabexTrackTags { get; set; }
        public IList<string> ZalsabexAlbumTags { get; set; }
        public IList<string> Genres { get; set; }
        public string ProductCode { get; set; }
        public string Country { get; set; }
        public string Isrc { get; set; }
        public IList<string> Labels { get; set; }
        public string CatalogNumber { get; set; }
        public NullDateValue OriginalReleaseDate { get; set; }
        public string Lyrics { get; set; }
        public string SyncedLyrics { get; set; }
        /// <summary>
        /// Holds at least two integers when parsed from a tag; _TryParseToc rejects shorter lists.
        /// It is exported as a comma-joined string.
        /// </summary>
        public int[] Toc { get; set; }
        public int? TocIndex { get; set; }

        /// <summary>
        /// Produces one line per value in the clean tag set, in the form "KEY ==&gt; value", so a
        /// key with two genres yields two GENRE lines.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var group in ToCleanTags())
            {
                foreach (var x in group)
                {
                    sb.AppendLine(group.Key + " ==> " + x);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Passes normalizekeys as true, so keys are upper-cased and bracketed TXXX labels are
        /// expanded into their own keys.
        /// </summary>
        public MusicTags(MultiDictionary<string,string> tags, MusicTagsSettings settings = null)
            : this(tags, null, true, settings)
        {
        }

        /// <summary>
        /// The path is stored as OriginalPath and later used to derive track and media numbers from
        /// the file name.
        /// </summary>
        public MusicTags(MultiDictionary<string,string> tags, string originalpath, MusicTagsSettings settings = null)
            : this(tags, originalpath, true, settings)
        {
        }

        /// <summary>
        /// Keys are upper-cased by _MakeDictionary, so normalizekeys is false and the TXXX bracket
        /// expansion is skipped for this input.
        /// </summary>
        public MusicTags(IEnumerable<Tuple<string,string>> tags, MusicTagsSettings settings = null)
            : this(_MakeDictionary(tags), null, false, settings)
        {
        }

        public MusicTags(IEnumerable<KeyValuePair<string, string>> tags, MusicTagsSettings settings = null)
            : this(_MakeDictionary(tags), null, false, settings)
        {
        }

        /// <summary>
        /// Gives every list property an empty list rather than null. This lets ToCleanTags call
        /// Count and foreach on a fresh instance, and lets the raw pass add to the lists.
        /// </summary>
        public MusicTags(MusicTagsSettings settings = null)
        {
            Settings = settings ?? MusicTagsSettings.Default;

            IsMusic = true;
            IsPodcast = false;
            IsRadioBan = false;
            IsAudioBook = false;

            ImageFileKeys = new List<Sooid>();
            ImageUrls = new List<string>();
            Genres = new List<string>();
            UserTags = new List<string>();

            Performers = new List<string>();
            AlbumPerformers = new List<string>();
            Soloists = new List<string>();
            Conductors = new List<string>();
            Producers = new List<string>();
            Lyricists = new List<string>();
            Librettists = new List<string>();
            Vocalists = new List<string>();
            RemixedBy = new List<string>();
            Featuring = new List<string>();
            DjMixers = new List<string>();
            Arrangers = new List<string>();
            Ensembles = new List<string>();
            Orchestras = new List<string>();
            Engineers = new List<string>();
            Mixers = new List<string>();
            Composers = new List<string>();
            Authors = new List<string>();
            Writers = new List<string>();
            ZalsabexTrackTags = new List<string>();
            ZalsabexAlbumTags = new List<string>();
            Personnel = new List<Tuple<string, string>>();
            Labels = new List<string>();
        }

        /// <summary>
        /// Chains to the settings constructor only to get the default flags and empty lists. It
        /// then sets Settings again, which a readonly field allows inside a constructor body.
        /// </summary>
        private MusicTags(MultiDictionary<string, string> tags, string originalpath, bool normalizekeys, MusicTagsSettings settings = null)
            : this((MusicTagsSettings)null)
        {
			// Paired with ST.End below. If parsing throws, the End call is not reached.
			ST.Start("parse tags");
            
            Settings = settings ?? MusicTagsSettings.Default;

            OriginalPath = originalpath;
            // A new dictionary is built, so the caller's dictionary is never changed. Each value
            // is copied under the upper-cased key, and values that land on the same key stay as
            // separate entries.
            if (normalizekeys)
            {
                var uppertags = new MultiDictionary<string, string>();
                foreach (var pair in tags)
                {
                    foreach (var v in pair)
                    {
                        uppertags.Add(pair.Key.ToUpper(), v);
                    }
                }
                // Tags written while the spec had no widespread implementation were often
                // written as TXXX frames with an ID3 spec styled "[NAME]" label.
                foreach (var v in tags.GetValues("TXXX"))
                {
                    // Any exception from the substring work, such as an offset past the end of the
                    // string, is swallowed, so a malformed frame is skipped and the others are
                    // still read.
                    try {
                        // Only the first '[' and the first ']' are used, and the ']' must come
                        // after the '['. A value with no usable pair is ignored.
                        var openbracket = v.IndexOf('[');
                        if (openbracket != -1)
                        {
                            var closebracket = v.IndexOf(']');
                            if (closebracket != -1 && closebracket > openbracket)
                            {
                                var len = closebracket - openbracket - 1;
                                // The label text is upper-cased to form the new key. For example,
                                // "[Work]" becomes WORK, which is where _ParseCleanTags looks for
                                // it.
                                var key = v.Substring(openbracket + 1, len).ToUpper();
                                // The value starts at an offset computed from the label length.
                                // The expanded entry is added in addition to the TXXX entry, which
                                // stays in place.
                                var val = v.Substring(4 + 2 * len);
                                uppertags.Add(key, val);
                            }
                        }
                    } catch {}
                }
                // The TXXX lookup above reads the caller's original dictionary. From here on, both
                // parse passes see only the upper-cased copy.
                tags = uppertags;
            }

            // The order matters. The raw pass fills fields from frame names and aliases. The clean
            // pass then overrides them with canonical keys. The fix-up runs last because it needs
            // Album and OriginalPath, and the clean pass may supply the path from the ORIGINALPATH
            // tag.
            _ParseRawTags(tags);
            _ParseCleanTags(tags);
            _FixMissingMediaTrackNumbers(OriginalPath, tags);
            // final cleanup
            if (MediaCount.HasValue && MediaNumber.HasValue && MediaCount.Value < MediaNumber.Value)
                MediaCount = MediaNumber;
            // A track value such as "0/12" leaves TrackNumber at 0, which is cleared here, while
            // TrackCount keeps 12.
            if (TrackNumber.HasValue && TrackNumber <= 0)
                TrackNumber = null;
            if (TrackNumberFromFilename.HasValue && TrackNumberFromFilename <= 0)
                TrackNumberFromFilename = null;
            if (MediaNumberFromFilename.HasValue && MediaNumberFromFilename <= 0)
                MediaNumberFromFilename = null;
            // Non-positive lengths become null so that BestEffortLengthMs falls through to the
            // next source instead of using them.
            if (Length.HasValue && Length <= 0)
                Length = null;
            if (LengthMs.HasValue && LengthMs <= 0)
                LengthMs = null;
            if (CdSectorLength.HasValue && CdSectorLength <= 0)
                CdSectorLength = null;

            ST.End("parse tags");
		}

	    /// <summary>
	    /// Picks the most precise length available: frame count over sample rate first, then a
	    /// positive LengthMs, then Length in seconds. It returns 0 when none of these is known.
	    /// </summary>
	    public int BestEffortLengthMs
	    {
	        get {
                int lengthms = 0;
                if (FrameCount.HasValue && FrameCount.Value > 0 && SampleRate.HasValue && SampleRate.Value > 0)
                {
                    // For example, 10,584,000 frames at 44,100 Hz gives 1000 × 10,584,000 / 44,100
                    // = 240,000 ms. The double result is truncated to int.
                    lengthms = (int)( 1000.0 * FrameCount.Value / SampleRate.Value );
                }
                else if (LengthMs.HasValue && LengthMs.Value > 0)
                {
                    lengthms = LengthMs.Value;
                }
                else if (Length.HasValue)
                {
                    // Only reached when FrameCount or SampleRate is missing or not positive and
                    // LengthMs is missing or not positive.
                    lengthms = Length.Value * 1000;
                }
	            return lengthms;
	        }
	    }

        /// <summary>
        /// Upper-cases each key with the culture-sensitive ToUpper and keeps every value, including
        /// repeats of the same key.
        /// </summary>
        private static MultiDictionary<string, string> _MakeDictionary(IEnumerable<Tuple<string, string>> tags)
        {
            var dictionary = new MultiDictionary<string,string>();
            foreach (var kvp in tags)
            {
                dictionary.Add(kvp.Item1.ToUpper(), kvp.Item2);
            }
            return dictionary;
        }

        private static MultiDictionary<string, string> _MakeDictionary(IEnumerable<KeyValuePair<string, string>> tags)
        {
            var dictionary = new MultiDictionary<string, string>();
            foreach (var kvp in tags)
            {
                dictionary.Add(kvp.Key.ToUpper(), kvp.Value);
            }
            return dictionary;
        }

        private static readonly string[] FullMonths = new string[] { "january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december" };
        private static readonly string[] AbbrMonths = new string[] { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

        /// <summary>
        /// Builds a fresh dictionary from the current fields. Single-valued fields use Replace and
        /// are written only when non-null. List fields use Add with one entry per element. The key
        /// names match what the two parse passes read, so most fields survive a round trip.
        /// </summary>
        public MultiDictionary<string, string> ToCleanTags()
        {
            var tags = new MultiDictionary<string, string>();

            if (CdSectorLength != null)
				tags.Replace("CDSECTORLENGTH", CdSectorLength.ToString());
			if (CdTrackCount != null)
				tags.Replace("CDTRACKCOUNT", CdTrackCount.ToString());
			if (CdTrackNumber != null)
				tags.Replace("CDTRACKNUMBER", CdTrackNumber.ToString());
			if (Title != null)
				tags.Replace("TITLE", Title);
			if (Album != null)
				tags.Replace("ALBUM", Album);
			if (AlbumArtist != null)
				tags.Replace("ALBUMARTIST", AlbumArtist);
			if (Artist != null)
				tags.Replace("ARTIST", Artist);
			if (TrackCount != null)
				tags.Replace("TRACKCOUNT", TrackCount.ToString());
			if (TrackNumber != null)
				tags.Replace("TRACKNUMBER", TrackNumber.ToString());
			if (TrackNumberFromFilename != null)
				tags.Replace("TRACKNUMBERFROMFILENAME", TrackNumberFromFilename.ToString());
			if (MediaNumberFromFilename != null)
				tags.Replace("MEDIANUMBERFROMFILENAME", MediaNumberFromFilename.ToString());
			if (Length != null)
				tags.Replace("LENGTH", Length.ToString());
			if (LengthMs != null)
				tags.Replace("LENGTHMS", LengthMs.ToString());
			if (MediaCount != null)
				tags.Replace("MEDIACOUNT", MediaCount.ToString());
			if (MediaNumber != null)
				tags.Replace("MEDIANUMBER", MediaNumber.ToString());
            if (Comment != null)
                tags.Replace("COMMENT", Comment);
            if (Version != null)
                tags.Replace("VERSION", Version);
            if (Work != null)
                tags.Replace("WORK", Work);
            if (Part != null)
                tags.Replace("PART", Part);
            if (Section != null)
                tags.Replace("SECTION", Section);
            if (WorkId != null)
                tags.Replace("WORKID", WorkId);
			// The round-trip "o" format, which DateTime.Parse in _ParseCleanTags reads back to the
			// same instant.
			if (ImportDate != null)
				tags.Replace("IMPORTDATE", ImportDate.Value.ToString("o"));
			// Skipped for an empty list. An empty USERTAGS value would otherwise parse back to an
			// empty array.
			if (UserTags.Count > 0)
				tags.Replace("USERTAGS", string.Join(",", UserTags));
			if (AlbumUid != null)
				tags.Replace("ALBUMUID", AlbumUid);
			// Only the string part is written. On import it is wrapped again with the album or
			// track type byte.
			if (TidalAlbumId != null)
				tags.Replace("TIDALALBUMID", TidalAlbumId.Value.StringData);
			if (TidalTrackId != null)
				tags.Replace("TIDALTRACKID", TidalTrackId.Value.StringData);
            if (QobuzAlbumId != null)
                tags.Replace("QOBUZALBUMID", QobuzAlbumId.Value.StringData);
            if (QobuzTrackId != null)
                tags.Replace("QOBUZTRACKID", QobuzTrackId.Value.StringData);
			if (OriginalPath != null)
				tags.Replace("ORIGINALPATH", OriginalPath);
			// Booleans are written as "1" or "0". _TryParseBool turns these back into true or
			// false, except for compilation, which is read by a loop that can only set true.
			if (IsSingle != null)
				tags.Replace("ISSINGLE", IsSingle.Value ? "1" : "0");
			if (IsLive != null)
				tags.Replace("LIVE", IsLive.Value ? "1" : "0");
			if (IsBootleg != null)
				tags.Replace("BOOTLEG", IsBootleg.Value ? "1" : "0");
			if (IsCompilation != null)
				tags.Replace("ISCOMPILATION", IsCompilation.Value ? "1" : "0");
			if (IsExtendedPlay != null)
				tags.Replace("ISEXTENDEDPLAY", IsExtendedPlay.Value ? "1" : "0");
			if (IsSoundtrack != null)
				tags.Replace("ISSOUNDTRACK", IsSoundtrack.Value ? "1" : "0");
            if (IsPrimaryVersion != null)
                tags.Replace("PRIMARYVERSION", IsPrimaryVersion.Value ? "1" : "0");
			// Keys are joined with '|', and empty segments are removed on import, so the list
			// order is kept.
			if (ImageFileKeys.Count > 0)
				tags.Replace("IMAGEFILEKEYS", string.Join("|", ImageFileKeys.Select(x => x.Encode()).ToArray()));
			if (ImageUrls.Count > 0)
				tags.Replace("IMAGEURLS", string.Join("|", ImageUrls));
			if (FormatDetectVersion != null)
				tags.Replace("FORMATDETECTVERSION", FormatDetectVersion.ToString());
			if (Format != null)
                tags.Replace("FORMAT", Format);
			if (SampleRate != null)
				tags.Replace("SAMPLERATE", SampleRate.ToString());
            if (MQASampleRate != null)
                tags.Replace("MQASAMPLERATE", MQASampleRate.ToString());
			if (BitsPerSample != null)
                tags.Replace("BITSPERSAMPLE", BitsPerSample.ToString());
            if (ChannelLayout != null)
				tags.Replace("CHANNELLAYOUT", ChannelLayout);
			if (Channels != null)
                tags.Replace("CHANNELS", Channels.ToString());
			if (FrameCount != null)
				tags.Replace("FRAMECOUNT", FrameCount.ToString());
			if (BitRate != null)
                tags.Replace("BITRATE", BitRate.ToString());
            // Only a true value is written, so a missing key means false when the tags are parsed
            // again.
            if (IsRadioBan)
                tags.Replace("ROONRADIOBAN", "1");
			// For example, [150, 17000] is written as "150,17000", which _TryParseToc accepts
			// because it has at least two entries.
			if (Toc != null)
				tags.Replace("TOC", string.Join(",", Toc.Select(x => x.ToString()) ));
			if (TocIndex != null)
				tags.Replace("TOCINDEX", TocIndex.ToString());
			if (TrackRights != null)
				tags.Replace("TIDALTRACKCOPYRIGHT", TrackRights);
			// DateTime.ToBinary packs the ticks and Kind into one long, written in decimal. The
			// raw pass reverses it with Utils.ParseLong and DateTime.FromBinary.
			if (TidalImportDate != null)
				tags.Replace("TIDALIMPORTDATE", TidalImportDate.Value.ToBinary().ToString());
            if (QobuzImportDate != null)
                tags.Replace("QOBUZIMPORTDATE", QobuzImportDate.Value.ToBinary().ToString());

            // Each list element becomes its own value in list order. For example, two genres
            // produce two GENRE entries.
            foreach (var x in Genres)
                tags.Add("GENRE", x);
            foreach (var x in Composers)
                tags.Add("COMPOSER", x);
            foreach (var x in Performers)
                tags.Add("PERFORMER", x);
            foreach (var x in AlbumPerformers)
                tags.Add("ALBUMPERFORMER", x);
            foreach (var x in Soloists)
                tags.Add("SOLOIST", x);
            foreach (var x in Lyricists)
                tags.Add("LYRICIST", x);
            foreach (var x in Librettists)
                tags.Add("LIBRETTO", x);
            foreach (var x in Vocalists)
                tags.Add("VOCALIST", x);
            foreach (var x in RemixedBy)
                tags.Add("REMIXED BY", x);
            foreach (var x in DjMixers)
                tags.Add("DJMIXER", x);
            foreach (var x in Mixers)
                tags.Add("MIXER", x);
            foreach (var x in Arrangers)
                tags.Add("ARRANGER", x);
            foreach (var x in Ensembles)
                tags.Add("ENSEMBLE", x);
            foreach (var x in Orchestras)
                tags.Add("ORCHESTRA", x);
            foreach (var x in Engineers)
                tags.Add("ENGINEER", x);
            foreach (var x in Authors)
                tags.Add("AUTHOR", x);
            foreach (var x in Writers)
                tags.Add("WRITER", x);
            // The tab separator is the first one the PERSONNEL parser tries, so an exported entry
            // splits back into the same two parts.
            foreach (var x in Personnel)
                tags.Add("PERSONNEL", x.Item1 + '\t' + x.Item2);
            foreach (var x in Producers)
                tags.Add("PRODUCER", x);
            foreach (var x in Featuring)
                tags.Add("FEATURING", x);
            foreach (var x in Conductors)
                tags.Add("CONDUCTOR", x);
            foreach (var x in ZalsabexTrackTags)
                tags.Add("ROONTRACKTAG", x);
            foreach (var x in ZalsabexAlbumTags)
                tags.Add("ROONALBUMTAG", x);

            // ToShortDateString depends on the current culture. If ToDateTime throws
            // ArgumentException, the key is left out and the rest of the export continues.
            try
            {
                if (ReleaseDate.HasValue)
                    tags.Replace("RELEASEDATE", ReleaseDate.ToDateTime().ToShortDateString());
            } catch (ArgumentException)
            {
            }
            try
            {
                if (OriginalReleaseDate.HasValue)
                    tags.Replace("ORIGINALRELEASEDATE", OriginalReleaseDate.ToDateTime().ToShortDateString());
            } catch (ArgumentException)
            {
            }
			if (ProductCode != null)
				tags.Replace("PRODUCTCODE", ProductCode);
			if (Country != null)
				tags.Replace("COUNTRY", Country);
			if (Isrc != null)
				tags.Replace("ISRC", Isrc);
			foreach (var x in Labels)
				tags.Add("LABEL", x);
			if (CatalogNumber != null)
				tags.Replace("CATALOGNUMBER", CatalogNumber);
			// The performance dates use ToTagString rather than the short date form used for the
			// release dates above.
			if (PerformanceDate.HasValue)
				tags.Replace("RECORDINGDATE", PerformanceDate.ToTagString());
			if (PerformanceStartDate.HasValue)
				tags.Replace("RECORDINGSTARTDATE", PerformanceStartDate.ToTagString());
			if (PerformanceEndDate.HasValue)
				tags.Replace("RECORDINGENDDATE", PerformanceEndDate.ToTagString());
			if (PerformanceLocation != null)
                tags.Replace("RECORDINGLOCATION", PerformanceLocation);
            if (Lyrics != null)
                tags.Replace("LYRICS", Lyrics);
            // When reading, both lyric keys are sorted by their content through IsLRCish, not by
            // key name.
            if (SyncedLyrics != null)
                tags.Replace("SYNCED LYRICS", SyncedLyrics);

            return tags;
        }

        /// <summary>
        /// Runs after _ParseRawTags. Each field is set only when its canonical tag is present and
        /// parses, so values from the raw pass survive when that tag is missing or malformed.
        /// </summary>
        private void _ParseCleanTags(MultiDictionary<string, string> tags)
		{
			var title = _TryGetValue(tags, "TITLE");
			if (title != null)
				Title = title;

			var album = _TryGetValue(tags, "ALBUM");
			if (album != null)
				Album = album;

			var artist = _TryGetValue(tags, "ARTIST");
			if (artist != null)
				Artist = artist;

			var albumartist = _TryGetValue(tags, "ALBUMARTIST");
			if (albumartist != null)
				AlbumArtist = albumartist;

			// Parsed as a single integer, so "3/12" fails here. The raw pass has already split it,
			// because TRACKNUMBER is also in its track chain.
			var tracknum = _TryParseInt(tags, "TRACKNUMBER");
			if (tracknum.HasValue)
				TrackNumber = tracknum;

			var trackcnt = _TryParseInt(tags, "TRACKCOUNT");
			if (trackcnt.HasValue)
				TrackCount = trackcnt;

            // Sets Length in seconds from the same LENGTH tag that the raw pass converted into
            // LengthMs.
            var length = _TryParseInt(tags, "LENGTH");
            if (length.HasValue)
                Length = length;

            var lengthms = _TryParseInt(tags, "LENGTHMS");
            if (lengthms.HasValue)
                LengthMs = lengthms;

            var mediaNumber = _TryParseInt(tags, "MEDIANUMBER");
			if (mediaNumber.HasValue)
				MediaNumber = mediaNumber.Value;

			var mediaCount = _TryParseInt(tags, "MEDIACOUNT");
			if (mediaCount.HasValue)
				MediaCount = mediaCount.Value;

            var cdtracknum = _TryParseInt(tags, "CDTRACKNUMBER");
			if (cdtracknum.HasValue)
				CdTrackNumber = cdtracknum;

			var cdsectorlen = _TryParseInt(tags, "CDSECTORLENGTH");
			if (cdsectorlen.HasValue)
				CdSectorLength = cdsectorlen;

			var cdtrackcnt = _TryParseInt(tags, "CDTRACKCOUNT");
			if (cdtrackcnt.HasValue)
				CdTrackCount = cdtrackcnt;

            // A parseable RELEASEDATE replaces whatever date the raw pass found through its
            // fallback chain.
            var releaseDate = _TryParseDate(_TryGetValue(tags, "RELEASEDATE"));
			if (releaseDate.HasValue)
				ReleaseDate = releaseDate;

            // Split on commas with empty entries removed, so "a,,b" gives two tags. An empty value
            // yields an empty array, which replaces the default list.
            var tagUserTags = _TryParseCommaDelimitedString(tags, "USERTAGS");
			if (tagUserTags != null)
				UserTags = tagUserTags;

			var tagAlbumUid = _TryGetValue(tags, "ALBUMUID");
			if (tagAlbumUid != null)
				AlbumUid = tagAlbumUid;

			var tagTidalTrackId = _TryGetValue(tags, "TIDALTRACKID");
			// The enum type byte marks the kind of id. The tag text is passed through as given.
			if (tagTidalTrackId != null)
				TidalTrackId = new Sooid((byte)Sooid.Type.TrackTidal, tagTidalTrackId);

			var tagTidalAlbumId = _TryGetValue(tags, "TIDALALBUMID");
			if (tagTidalAlbumId != null)
				TidalAlbumId = new Sooid((byte)Sooid.Type.AlbumTidal, tagTidalAlbumId);

            var tagQobuzTrackId = _TryGetValue(tags, "QOBUZTRACKID");
            if (tagQobuzTrackId != null)
                QobuzTrackId = new Sooid((byte)Sooid.Type.TrackQobuz, tagQobuzTrackId);

            var tagQobuzAlbumId = _TryGetValue(tags, "QOBUZALBUMID");
            if (tagQobuzAlbumId != null)
                QobuzAlbumId = new Sooid((byte)Sooid.Type.AlbumQobuz, tagQobuzAlbumId);
            
            // The tag is used only when no path was passed to the constructor. It then feeds the
            // file-name parsing in _FixMissingMediaTrackNumbers.
            if (OriginalPath == null)
            {
				var val = _TryGetValue(tags, "ORIGINALPATH");
				if (val != null)
                	OriginalPath = val;
            }

            // A present tag always gives true or false. For example, LIVE = "no" sets false, while
            // a missing tag leaves the property null.
            var tagIsSingle = _TryParseBool(tags, "ISSINGLE");
			if (tagIsSingle != null)
				IsSingle = tagIsSingle;

            var tagIsLive = _TryParseBool(tags, "LIVE");
			if (tagIsLive != null)
				IsLive = tagIsLive;

            var tagIsBootleg = _TryParseBool(tags, "BOOTLEG");
			if (tagIsBootleg != null)
				IsBootleg = tagIsBootleg;

            var tagIsExtended = _TryParseBool(tags, "ISEXTENDEDPLAY");
			if (tagIsExtended != null)
				IsExtendedPlay = tagIsExtended;

            var tagIsSoundtrack = _TryParseBool(tags, "ISSOUNDTRACK");
			if (tagIsSoundtrack != null)
				IsSoundtrack = tagIsSoundtrack;

            // PRIMARYVERSION takes precedence, and BESTVERSION is read only when it is absent.
            var tagIsPrimaryVersion = _TryParseBool(tags, "PRIMARYVERSION") ?? _TryParseBool(tags, "BESTVERSION");
			if (tagIsPrimaryVersion != null)
				IsPrimaryVersion = tagIsPrimaryVersion;

			// Any true-looking value, or the literal word "compilation", under any of the three
			// keys sets the flag. Values such as "0" never set false, so the flag stays null.
			foreach (string sval in tags.GetValues(new[] {"ISCOMPILATION", "COMPILATION", "TCMP"}))
            {
                if (IsBooleanTrue(sval))
                    IsCompilation = true;
				if (sval.ToLowerInvariant() == "compilation")
					IsCompilation = true;
			}

            var imageFileKeys = _TryParsePipeDelimitedString(tags, "IMAGEFILEKEYS");
            if (imageFileKeys != null)
            {
                // Each key that fails to decode becomes null and is filtered out, and the result
                // is stored as an array.
                ImageFileKeys = imageFileKeys.Select(x => {
                    try
                    {
                        return new Sooid?(Sooid.Decode(x));
                    }
                    catch
                    {
                        return null;
                    }
                }).Where(x=>x!=null).Select(x=>x.Value).ToArray();
            }

            var imageUrls = _TryParsePipeDelimitedString(tags, "IMAGEURLS");
			if (imageUrls != null)
				ImageUrls = imageUrls;

			// The last recognised value wins. Unrecognised values leave Format as it was.
			foreach (var sval in tags.GetValues("FORMAT"))
            {
				switch (sval.ToLowerInvariant())
                {
					case "flac": Format = "flac"; break;
					case "mp3": Format = "mp3"; break;
					case "dsf": Format = "dsf"; break;
					case "dff": Format = "dff"; break;
					case "aac": Format = "aac"; break;
					case "alac": Format = "alac"; break;
					case "wav": Format = "wav"; break;
					case "ogg": Format = "ogg"; break;
					case "aiff": Format = "aiff"; break;
					case "wma": Format = "Wma"; break;
				}
			}

			var trackRights = _TryGetValue(tags, "TIDALTRACKCOPYRIGHT");
			if (trackRights != null)
				TrackRights = trackRights;

			var tagFormatDetectVersion = _TryParseInt(tags, "FORMATDETECTVERSION");
			if (tagFormatDetectVersion != null)
				FormatDetectVersion = tagFormatDetectVersion;

			// Accepts multiples of 44,100 or 48,000 and a fixed set of lower rates. For example,
			// 88,200 and 96,000 pass, while 50,000 is ignored and leaves SampleRate unchanged.
			foreach (var sval in tags.GetValues ("SAMPLERATE"))
            {
				var tagSampleRate = _TryParseInt(sval);
				if (tagSampleRate != null)
                {
					if (tagSampleRate.Value % 44100 == 0 || tagSampleRate.Value % 48000 == 0 ||
					    tagSampleRate == 8000 || tagSampleRate == 11025 || tagSampleRate == 12000 || tagSampleRate == 16000 ||
					    tagSampleRate == 22050 || tagSampleRate == 24000 || tagSampleRate == 32000)
					{
						SampleRate = tagSampleRate;
					}
				}
			}

            // Only multiples of 44,100 or 48,000 are accepted. A valid value replaces one that the
            // raw pass took from the encoder tags.
            foreach (var sval in tags.GetValues("MQASAMPLERATE"))
            {
                var tagMQASampleRate = _TryParseInt(sval);
                if (tagMQASampleRate != null)
                {
                    if (tagMQASampleRate.Value % 44100 == 0 || tagMQASampleRate.Value % 48000 == 0)
                    {
                        MQASampleRate = tagMQASampleRate;
                    }
                }
            }

            var tagBitsPerSample = _TryParseInt (tags, "BITSPERSAMPLE");
			if (tagBitsPerSample != null)
				BitsPerSample = tagBitsPerSample;

			var tagChannelLayout = _TryGetValue(tags, "CHANNELLAYOUT");
			if (tagChannelLayout != null)
                ChannelLayout = tagChannelLayout;

			var tagChannels = _TryParseInt(tags, "CHANNELS");
			if (tagChannels != null)
                Channels = tagChannels;

            var tagBitRate = _TryParseInt(tags, "BITRATE");
			if (tagBitRate != null)
				BitRate = tagBitRate;

			// Uses the int parser, so the value must fit in Int32 even though FrameCount is a
			// long.
			var tagFrameCount = _TryParseInt (tags, "FRAMECOUNT");
			if (tagFrameCount != null)
				FrameCount = tagFrameCount;

			// Yields null unless every comma-separated entry is an integer and there are at least
			// two, so a bad TOC tag leaves Toc untouched.
			var toc = _TryParseToc(tags, "TOC");
			if (toc != null)
				Toc = toc;

            var tocIndex = _TryParseInt(tags, "TOCINDEX");
			if (tocIndex != null)
				TocIndex = tocIndex;

			// Takes the first of these four keys that has a non-blank value.
			var work = _TryGetValue (tags, "WORK") ?? _TryGetValue (tags, "COMPOSITION") ?? _TryGetValue (tags, "©WRK") ?? _TryGetValue (tags, "MVNM");
            if (work != null)
				Work = work;

            // The same first-present rule as Work, applied to this key list.
            var part = _TryGetValue(tags, "PART") ?? _TryGetValue(tags, "MOVEMENT") ?? _TryGetValue(tags, "©MVN") ?? _TryGetValue(tags, "MVIN");
			if (part != null)
				Part = part;

			var section = _TryGetValue(tags, "SECTION");
			if (section != null)
				Section = section;

			var workid = _TryGetValue(tags, "WORKID");
			if (workid != null)
				WorkId = workid;

			// DateTime.Parse uses the current culture. On failure a warning is logged and
			// ImportDate keeps its earlier value.
			var importDate = _TryGetValue(tags, "IMPORTDATE");
			if (importDate != null) {
				try {
					ImportDate = DateTime.Parse(importDate);
				} catch {Base.Log.WriteWarning("[musictags] invalid import date: " + importDate);}
			}

			var version = _TryGetValue(tags, "VERSION") ;
			if (version != null)
				Version = version;

			// The dB suffix is stripped for gains. For example, "-6.20 dB" becomes -6.2.
			// NumberStyles.Number allows thousands separators and signs but not exponents.
			var replayGainTrackGainDb = _TryParseDouble(tags, "REPLAYGAIN_TRACK_GAIN", true);
			if (replayGainTrackGainDb != null)
				ReplayGainTrackGainDb = replayGainTrackGainDb;

			// No suffix is stripped for peaks, so a value such as "0.98 dB" fails to parse and is
			// ignored.
			var replaygainTrackPeakLinear = _TryParseDouble(tags, "REPLAYGAIN_TRACK_PEAK");
			if (replaygainTrackPeakLinear != null)
				ReplayGainTrackPeakLinear = replaygainTrackPeakLinear;

			var replayGainAlbumGainDb = _TryParseDouble(tags, "REPLAYGAIN_ALBUM_GAIN", true);
			if (replayGainAlbumGainDb != null)
				ReplayGainAlbumGainDb = replayGainAlbumGainDb;

			var replaygainAlbumPeakLinear = _TryParseDouble(tags, "REPLAYGAIN_ALBUM_PEAK");
			if (replaygainAlbumPeakLinear != null)
				ReplayGainAlbumPeakLinear = replaygainAlbumPeakLinear;

            // http://wiki.hydrogenaud.io/index.php?title=ReplayGain_specification
			double? replayGainReferenceLoudnessLUFS = null;
			// Only values ending in LUFS or dB, in any letter case, are used. A bare number or any
			// other suffix leaves the field unset.
			var replaygainReferenceLoudness = _TryGetValue (tags, "REPLAYGAIN_REFERENCE_LOUDNESS");
			if (replaygainReferenceLoudness != null) {
				// For example, "-18 LUFS" has its four suffix characters removed and parses to
				// -18.
				if (replaygainReferenceLoudness.ToUpperInvariant ().EndsWith("LUFS")) {
					replaygainReferenceLoudness = replaygainReferenceLoudness.Substring(0, replaygainReferenceLoudness.Length - 4).Trim();
					double d;
					if (Utils.TryParseDouble (replaygainReferenceLoudness, out d)) {
						replayGainReferenceLoudnessLUFS = d;
					}
				} else if (replaygainReferenceLoudness.ToUpperInvariant ().EndsWith("DB")) {
					// For example, "89 dB" becomes 89, and 89 - 107 gives -18, stored as the LUFS
					// value.
					replaygainReferenceLoudness = replaygainReferenceLoudness.Substring(0, replaygainReferenceLoudness.Length - 2).Trim();
					double d;
					if (Utils.TryParseDouble (replaygainReferenceLoudness, out d)) {
						replayGainReferenceLoudnessLUFS = (d - 107);
					}
				}
			}
			if (replayGainReferenceLoudnessLUFS != null)
				ReplayGainReferenceLoudnessLUFS = replayGainReferenceLoudnessLUFS;
		}

		/// <summary>
		/// The caller must pass non-null text. The text is trimmed and lower-cased, so "Yes "
		/// counts as true, while "on" or "0" count as false.
		/// </summary>
		private static bool IsBooleanTrue (string sval)
		{
			sval = sval.ToLowerInvariant ().Trim ();
			return (sval == "1" || sval == "yes" || sval == "true");
		}

		/// <summary>
		/// Returns null when the tag is absent. Otherwise it returns true or false, so any present
		/// but unrecognised value reads as false.
		/// </summary>
		private static bool? _TryParseBool(MultiDictionary<string, string> tags, string tagname)
        {
			string value;
			if (tags.TryGetValue(tagname, out value)) {
				return IsBooleanTrue(value);
			}
			return null;
		}

		/// <summary>
		/// Empty segments are dropped, so "a||b" gives two entries. The parts are not trimmed.
		/// </summary>
		private static string[] _TryParsePipeDelimitedString(MultiDictionary<string,string> tags, string tagname)
		{
			string value;
			if (!tags.TryGetValue(tagname, out value))
				return null;
			return value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private static string[] _TryParseCommaDelimitedString(MultiDictionary<string,string> tags, string tagname)
		{
			string value;
			if (!tags.TryGetValue(tagname, out value))
				return null;
			return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// When removedb is set, a trailing "dB" in any letter case is cut off and the rest trimmed
		/// before parsing with the invariant culture.
		/// </summary>
		private static double? _TryParseDouble(MultiDictionary<string,string> tags, string tagname, bool removedb = false)
		{
			string value;
			if (!tags.TryGetValue(tagname, out value))
				return null;

			if (removedb && value.ToUpperInvariant().EndsWith("DB")) {
				value = value.Substring(0, value.Length - 2).Trim();
			}

			double x;
			if (!double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out x))
				return null;
			
			return x;
		}

		/// <summary>
		/// Blank input returns null before parsing. NumberStyles.Number accepts "1,024" as 1024 and
		/// "12.0" as 12, but rejects "12.5".
		/// </summary>
		private static int? _TryParseInt(string sval)
		{
			if (string.IsNullOrWhiteSpace (sval))
				return null;
			int value;
			if (!int.TryParse(sval, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
				return null;
			return value;
		}

		/// <summary>
		/// Uses the same invariant Number style as the string overload. It relies on TryParse
		/// accepting surrounding whitespace instead of checking for blanks first.
		/// </summary>
		private static int? _TryParseInt(MultiDictionary<string,string> tags, string tagname)
		{
			string value;
			if (!tags.TryGetValue(tagname, out value))
				return null;

			int x;
			if (!int.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out x))
				return null;
			
			return x;
		}

		/// <summary>
		/// Entries are trimmed and parsed with the current-culture int parser. A single bad entry
		/// rejects the whole list, and so does a list of fewer than two entries.
		/// </summary>
		private static int[] _TryParseToc(MultiDictionary<string,string> tags, string tagname)
		{
			string value;
			if (!tags.TryGetValue(tagname, out value))
				return null;
			if (string.IsNullOrEmpty (value))
				return null;
			var parts = value.Split (',').Select (x => x.Trim ());
			var toc = new List<int> ();
			foreach (var part in parts) {
				int x;
				if (!int.TryParse(part, out x))
					return null;
				toc.Add (x);
			}
			if (toc.Count < 2)
				return null;
			return toc.ToArray ();
		}

		/// <summary>
		/// First parse pass: fills fields from format frame names and common aliases, collects
		/// people and genres into the lists, and sets the content-type flags. The fields are still
		/// unset when it starts, so each ?? chain picks the first present key.
		/// </summary>
		private void _ParseRawTags(MultiDictionary<string, string> tags)
        {
            // Decides whether lyrics are time-synced by counting lines that begin with a timestamp
            // such as "[01:23.45]".
            bool IsLRCish(string val)
            {
                int syncedCount = 0;
                int lineCount = 0;

                foreach (var rawline in val.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawline.Trim();
                    if (line == "")
                        continue;

                    ++lineCount;
                    // A line counts as synced only if it starts with '[', has a ':' then a '.'
                    // then a ']', and the three fields between them parse as integers. A header
                    // such as "[ar:Name]" has no dot, so it counts as a line but not as a synced
                    // line.
                    var obrack = line.IndexOf('[');
                    if (obrack == 0)
                    {
                        var colon = line.IndexOf(':',1);
                        if (colon != -1)
                        {
                            var dot = line.IndexOf('.',colon+1);
                            if (dot != -1)
                            {
                                var cbrack = line.IndexOf(']',dot+1);
                                if (cbrack != -1)
                                {
                                    var mns = line.Substring(obrack+1, colon-obrack-1);
                                    var scs = line.Substring(colon+1, dot-colon-1);
                                    var ths = line.Substring(dot+1, cbrack-dot-1);
                                    int n;
                                    // n is only a discard target. The three parses check that each
                                    // field is numeric.
                                    if (int.TryParse(mns, out n) &&
                                        int.TryParse(scs, out n) &&
                                        int.TryParse(ths, out n))
                                    {
                                        ++syncedCount;
                                    }
                                    
                                }
                            }
                        }
                    }
                }
                // more than 75%
                return (syncedCount > lineCount * 3 / 4);
            }

            // TIT2 is preferred in this pass, but a TITLE tag still wins overall because
            // _ParseCleanTags applies it afterwards.
            Title = Title ?? _TryGetValue(tags, "TIT2");
            Title = Title ?? _TryGetValue(tags, "TITLE");

            Album = Album ?? _TryGetValue(tags, "TALB");
            Album = Album ?? _TryGetValue(tags, "ALBUM");

            // The first key whose value parses to a date wins. Later keys are consulted only while
            // ReleaseDate has no value.
            ReleaseDate = ReleaseDate.HasValue ? ReleaseDate : _TryParseDate(_TryGetValue(tags, "TDOR"));
            ReleaseDate = ReleaseDate.HasValue ? ReleaseDate : _TryParseDate(_TryGetValue(tags, "TDRC"));
            ReleaseDate = ReleaseDate.HasValue ? ReleaseDate : _TryParseDate(_TryGetValue(tags, "TDRL"));
            ReleaseDate = ReleaseDate.HasValue ? ReleaseDate : _TryParseDate(_TryGetValue(tags, "TDRL"));
            ReleaseDate = ReleaseDate.HasValue ? ReleaseDate : _TryParseDate(_TryGetValue(tags, "RELEASED"));
            
            ReleaseDate = ReleaseDate.HasValue ? ReleaseDate : _TryParseDate(_TryGetValue(tags, "DATE"));
            ReleaseDate = ReleaseDate.HasValue ? ReleaseDate : _TryParseDate(_TryGetValue(tags, "YEAR"));

            // The first present key supplies a "number/count" string for the track.
            var trck = (string) null;
            trck = trck ?? _TryGetValue(tags, "TRCK");
            trck = trck ?? _TryGetValue(tags, "TRACK");
            trck = trck ?? _TryGetValue(tags, "TRACKNUMBER");
            
            int? number, count;
            // For example, "5/12" sets TrackNumber to 5 and TrackCount to 12, while "5" sets only
            // the number. On a parse failure neither field is touched.
            if (trck != null && _TryParseNumCount(trck, out number, out count))
            {
                if (number.HasValue)
                    TrackNumber = number;
                if (count.HasValue)
                    TrackCount = count;
            }

            // The separate total keys are consulted only when the track string carried no count. A
            // non-numeric total is swallowed and leaves TrackCount null.
            if (TrackCount == null)
            {
                var totalstr = (string) null;
                totalstr = totalstr ?? _TryGetValue(tags, "TRACKTOTAL");
                totalstr = totalstr ?? _TryGetValue(tags, "TRACKCOUNT");
                totalstr = totalstr ?? _TryGetValue(tags, "TOTALTRACKS");
                if (totalstr != null)
                {
                    try {
                        TrackCount = int.Parse(totalstr);
                    } catch {}
                }
            }

            // A lifted comparison: a null TrackNumber compares false and stays null.
            if (TrackNumber <= 0)
                TrackNumber = null;

            // Same "number/count" handling as the track, applied to the disc keys.
            var tpos = (string) null;
            tpos = tpos ?? _TryGetValue(tags, "TPOS");
            tpos = tpos ?? _TryGetValue(tags, "DISCNUMBER");
            tpos = tpos ?? _TryGetValue(tags, "DISC");
            tpos = tpos ?? _TryGetValue(tags, "MEDIA");
            tpos = tpos ?? _TryGetValue(tags, "DISC #");
            int? tposNumber, tposCount;
            if (tpos != null && _TryParseNumCount(tpos, out tposNumber, out tposCount))
            {
                if (tposNumber.HasValue)
                    MediaNumber = tposNumber;
                if (tposCount.HasValue)
                    MediaCount = tposCount;
            }

            if (MediaCount == null)
            {
                var totalstr = (string) null;
                totalstr = totalstr ?? _TryGetValue(tags, "DISCTOTAL");
                totalstr = totalstr ?? _TryGetValue(tags, "DISCCOUNT");
                totalstr = totalstr ?? _TryGetValue(tags, "TOTALDISCS");
                totalstr = totalstr ?? _TryGetValue(tags, "DISCC");
                if (totalstr != null)
                {
                    try {
                        MediaCount = int.Parse(totalstr);
                    } catch {}
                }
            }

            // LENGTH is taken as seconds. A positive LENGTHMS overrides it, and a positive TLEN
            // overrides both. For example, LENGTH 240 with TLEN 239500 ends as 239,500 ms.
            var tleng = _TryGetValue(tags, "LENGTH");
            if (tleng != null) {
                try {
                    LengthMs = int.Parse (tleng) * 1000;
                } catch {}
            }

            var tlengms = _TryGetValue(tags, "LENGTHMS");
            if (tlengms != null) {
                try {
                    int tmpInt = int.Parse (tlengms);
                    if (tmpInt > 0 ) {
                        LengthMs = tmpInt;
                    }
                } catch {}
            }

            var tlen = _TryGetValue (tags, "TLEN");
			if (tlen != null) {
				try {
					int tmpInt = int.Parse (tlen);
					if (tmpInt > 0 ) {
						LengthMs = tmpInt;
					}
				} catch {
				}
			}

            // In the parsing constructor AlbumArtist is still null here, so TPE2 is always read.
            // Its values are added to AlbumPerformers even when none of them is usable.
            if (AlbumArtist == null)
            {
                AlbumArtist = _TryGetValue_ConcatMulti(tags, Settings.ArtistDelimiters, "TPE2");
                foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new []{"TPE2"}))
                {
                    AlbumPerformers.AddNoDups(sval);
                }
            }
            // The album-artist spellings fill AlbumArtist but add nothing to AlbumPerformers at
            // this point. The loops further down add them regardless.
            if (AlbumArtist == null)
                AlbumArtist = _TryGetValue_ConcatMulti(tags, Settings.ArtistDelimiters, "ALBUMARTIST");
            if (AlbumArtist == null)
                AlbumArtist = _TryGetValue_ConcatMulti(tags, Settings.ArtistDelimiters, "ALBUM_ARTIST");
            if (AlbumArtist == null)
                AlbumArtist = _TryGetValue_ConcatMulti(tags, Settings.ArtistDelimiters, "ALBUM ARTIST");
            // Track-artist values become album performers only when no album-artist key produced a
            // value.
            if (AlbumArtist == null)
            {
                AlbumArtist = _TryGetValue_ConcatMulti(tags, Settings.ArtistDelimiters, "ARTIST");
                foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new []{"ARTIST"}))
                {
                    AlbumPerformers.AddNoDups(sval);
                }
            }
            if (AlbumArtist == null)
            {
                AlbumArtist = _TryGetValue_ConcatMulti(tags, Settings.ArtistDelimiters, "TPE1");
                foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new []{"TPE1"}))
                {
                    AlbumPerformers.AddNoDups(sval);
                }
            }
            if (AlbumArtist == null)
            {
                AlbumArtist = _TryGetValue_ConcatMulti(tags, Settings.ArtistDelimiters, "PERFORMER");
                foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new []{"PERFORMER"}))
                {
                    AlbumPerformers.AddNoDups(sval);
                }
            }

			// Each loop passes the settings' artist delimiters to GetValues together with its key
			// list, and the collected values go into the matching list.
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"COMPOSER", "TCOM"}))
            {
                Composers.AddNoDups (sval);
            }
			// ARTIST, PERFORMER and TPE1 all feed Performers, whichever of them filled
			// AlbumArtist.
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ARTIST"}))
            {
                Performers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"PERFORMER", "TPE1"}))
            {
                Performers.AddNoDups (sval);
            }
			// Every album-artist spelling is added to AlbumPerformers, independent of which key
			// won the AlbumArtist cascade above.
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ALBUM ARTIST"}))
            {
                AlbumPerformers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ALBUMARTIST"}))
            {
                AlbumPerformers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ALBUM_ARTIST"}))
            {
                AlbumPerformers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ALBUMPERFORMER"}))
            {
                AlbumPerformers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"SOLOIST", "SOLOISTS", "©PRF"}))
            {
                Soloists.AddNoDups (sval);
            }
            foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"LYRICIST"}))
            {
                Lyricists.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"LIBRETTO", "LIBRETTIST"}))
            {
				Librettists.AddNoDups (sval);
			}
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"VOCALS", "VOCALIST"}))
            {
                Vocalists.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"REMIXED BY", "MIXARTIST", "REMIXER"}))
            {
                RemixedBy.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"DJMIXER"}))
            {
                DjMixers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"MIXER"}))
            {
                Mixers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ARRANGER"}))
            {
                Arrangers.AddNoDups (sval);
            }
            foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ENSEMBLE"}))
            {
                Ensembles.AddNoDups (sval);
            }
            foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ORCHESTRA"}))
            {
                Orchestras.AddNoDups (sval);
            }
            foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"ENGINEER"}))
            {
                Engineers.AddNoDups (sval);
            }
            foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"AUTHOR", "IWRI"}))
            {
                Authors.AddNoDups (sval);
            }
            foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"WRITER"}))
            {
                Writers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"CONDUCTOR", "TPE3", "©CON"}))
            {
                Conductors.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"PRODUCER", "IPRO"}))
            {
                Producers.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.ArtistDelimiters, new[] {"FEATURING"}))
            {
                Featuring.AddNoDups (sval);
            }
			// Genres use the separate genre delimiters from the settings rather than the artist
			// delimiters.
			foreach (var sval in tags.GetValues(Settings.GenreDelimiters, new[] {"GENRE", "STYLE"}))
            {
                Genres.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.GenreDelimiters, new[] {"STYLES"}))
            {
                Genres.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(Settings.GenreDelimiters, new[] {"GENRES"}))
            {
                Genres.AddNoDups (sval);
            }
			// These two loops use the fixed SemiLine delimiters, not delimiters from the settings.
			foreach (var sval in tags.GetValues(MusicTagDelimiters.SemiLine, new[] {"ROONTRACKTAG"}))
            {
                ZalsabexTrackTags.AddNoDups (sval);
            }
			foreach (var sval in tags.GetValues(MusicTagDelimiters.SemiLine, new[] {"ROONALBUMTAG"}))
            {
                ZalsabexAlbumTags.AddNoDups (sval);
            }

            // Values from all lyric keys are read in turn. A non-blank value goes to SyncedLyrics
            // or Lyrics by its content, so the last value of each kind wins.
            foreach (var val in tags.GetValues(
                new[] { "SYLT", "SYNCED LYRICS", "LYRICS", "©LYR", "UNSYNCED LYRICS", "USLT" }))
            {
                var lyrics = val.Trim();
                if (!string.IsNullOrEmpty(lyrics))
                {
                    if (IsLRCish(lyrics)) 
                        SyncedLyrics = lyrics;
                     else
                        Lyrics = lyrics;
                }
            }

            // A newline is passed as the delimiter, so multi-line values are handled entry by
            // entry.
            foreach (var val in tags.GetValues(new[] { "\n" }, new[] {"PERSONNEL"}))
            {
                int sep, sepLen;
                // The separators are tried in order: a tab, then two spaces, then " - ". A value
                // with none of them is ignored.
                sep = val.IndexOf("\t");
                sepLen = 1;
                if (sep == -1)
                {
                    sep = val.IndexOf("  ");
                    sepLen = 2;
                }
                if (sep == -1)
                {
                    sep = val.IndexOf(" - ");
                    sepLen = 3;
                }
                if (sep != -1)
                {
                    var veryOldInstrument = val.Substring(0, sep).Trim();
                    var artists = val.Substring(sep + sepLen).Trim();
                    // Both sides must be non-blank, and the right side is split on commas. For
                    // example, "Piano\tA, B" adds (Piano, A) and (Piano, B).
                    if( !string.IsNullOrWhiteSpace(veryOldInstrument) && !string.IsNullOrWhiteSpace(artists) ) {
                        var artistList = artists.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries);
                        foreach ( var artist in artistList ) {
                            Personnel.Add (new Tuple<string, string> (veryOldInstrument, artist.Trim()));
                        }
                    }
                }
            }

			// Each entry is first matched against the "text (text)" shape. If that fails, the
			// null-byte text and semicolon layouts are tried.
			foreach (var val in tags.GetValues(new[] { "\n" }, new[] {"INVOLVEDPEOPLE", "TIPL", "IPLS", "TMCL"})) {
                var veryNewStandard =
                    @"([^\(]+)\(([^\)]+)\)";
                var r = Regex.Match(val.Trim(),veryNewStandard);
                if (r.Success) {
                    var firstPart = r.Groups[1].ToString().Trim();
                    var secondPart = r.Groups[2].ToString();
                    var tmclart = 
                        @"([^\[]+)\[([^\]]+)\]";
                    // An inner "x [y]" is rebuilt with both parts trimmed. For example, "violin  [
                    // solo ]" becomes "violin [solo]".
                    var checkForTmcl = Regex.Match(secondPart.Trim(), tmclart);
                    if (checkForTmcl.Success) {
                        secondPart = checkForTmcl.Groups [1].ToString ().Trim () + " [" + checkForTmcl.Groups [2].ToString ().Trim () + "]";
                    }
                    Personnel.Add(new Tuple<string, string>(firstPart, secondPart));
                } else { // I've seen too many bad attempts to write new standards...

                    // The four-character text "0x00" is the separator. With an even number of
                    // parts, each pair (a, b) is stored as (b, a), and continue skips the
                    // semicolon handling.
                    if (val.Contains("0x00")) // some people used the null byte instead, or
                    {
                        var remainingParts = val.Split(new[] {"0x00"}, StringSplitOptions.None).Select(x => x.Trim()).ToArray();
                        // An odd number of parts adds nothing here and falls through to the
                        // semicolon check.
                        if (remainingParts.Length%2 == 0)
                        {
                            for ( var ctr = 0; ctr < remainingParts.Length; ctr += 2 )
                            {
                                var instrument = remainingParts [ctr].Trim();
                                var artists = remainingParts [ctr + 1].Trim();
                                
                                Personnel.Add(new Tuple<string, string>(artists, instrument));
                            }
                            continue;
                        }
                    }


                    if (val.Contains(";")) // Or semicolons!
                    {
                        var remainingParts = val.Split(new[] {';'}).Select(x => x.Trim()).ToArray();

                        // Or "x : y" instead of "y x"?
                        if (remainingParts.All(x => x.Contains(":")))
                        {
                            // For example, "guitar: X; bass: Y" adds (X, guitar) and (Y, bass). A
                            // trailing empty part has no colon, so the even-count branch below is
                            // used instead.
                            foreach (var part in remainingParts)
                            {
                                var splitAt = part.IndexOf(':');
                                var instrument = part.Substring(0, splitAt).Trim();
                                var artist = part.Substring(splitAt + 1).Trim();
                                Personnel.Add(new Tuple<string, string>(artist, instrument));
                            }
                        }
                        else if (remainingParts.Length%2 == 0)
                        {
                            // For example, "a;b;c;d" adds (b, a) and (d, c). An odd number of
                            // parts adds nothing.
                            for ( var ctr = 0; ctr < remainingParts.Length; ctr += 2 )
                            {
                                var instrument = remainingParts [ctr].Trim();
                                var artists = remainingParts [ctr + 1].Trim();
                                
                                Personnel.Add(new Tuple<string, string>(artists, instrument));
                            }
                        }
                    }
                }
            }

            // Each value overwrites the previous one, so the last value yielded across these keys
            // wins. The same applies to the catalog number, ISRC, country, dates and location
            // below.
            foreach (var val in tags.GetValues(new []{"BARCODE", "UPC", "EAN/UPN", "PRODUCTCODE"}))
            {
                ProductCode = val;
            }
            foreach (var val in tags.GetValues(new[] { "CATALOGNUMBER", "CATALOGUE #", "CATALOGNO", "CATALOG NUMBER", "CATALOGUE NUMBER", "CATALOG", "CATALOGUE", "LABELNO" }))
            {
                CatalogNumber = val;
            }

			// Labels are split with the artist delimiters and added with plain Add, so repeated
			// labels are kept.
			foreach (var val in tags.GetValues(Settings.ArtistDelimiters, new[] { "TPUB", "ORGANIZATION", "LABEL" }))
            {
                Labels.Add(val);
            }

            foreach (var val in tags.GetValues(new []{"TSRC", "ISRC"}))
            {
                Isrc = val;
            }

            foreach (var val in tags.GetValues(new []{"RELEASECOUNTRY", "COUNTRY", "RELEASE COUNTRY"}))
            {
                Country = val;
            }

            // TDOR appears here and also at the head of the ReleaseDate chain, so one tag can fill
            // both dates.
            foreach (var val in tags.GetValues(new[] { "ORIGINALDATE", "TDOR", "TORY", "ORIGINALRELEASEDATE" }))
            {
                OriginalReleaseDate = _TryParseDate(val);
            }

            foreach (var val in tags.GetValues(new[] { "RECORDING DATE", "PERFORMANCE DATE", "RECORDINGDATE", "PERFORMANCEDATE" }))
            {
                PerformanceDate = _TryParseDate(val);
            }
            foreach (var val in tags.GetValues(new[] { "RECORDING END DATE", "PERFORMANCE END DATE", "RECORDINGENDDATE", "PERFORMANCEENDDATE" }))
            {
                PerformanceEndDate = _TryParseDate(val);
            }
            foreach (var val in tags.GetValues(new[] { "RECORDING START DATE", "PERFORMANCE START DATE", "RECORDINGSTARTDATE", "PERFORMANCESTARTDATE" }))
            {
                PerformanceStartDate = _TryParseDate(val);
            }
            foreach (var val in tags.GetValues(new[] { "RECORDING LOCATION", "PERFORMANCE LOCATION", "RECORDINGLOCATION", "PERFORMANCELOCATION", "LOCATION" }))
            {
                PerformanceLocation = val;
            }
		
			// Parsed with the current culture. On failure a warning is logged and the field stays
			// null.
			var tagItunesImportDate = _TryGetValue(tags, "ITUNESIMPORTDATE");
			if (tagItunesImportDate != null) {
				try {
					ITunesImportDate = DateTime.Parse (tagItunesImportDate);
				} catch {Base.Log.WriteWarning("[musictags] invalid itunes import date: " + tagItunesImportDate);}
			}

			// Reverses the ToBinary long written by ToCleanTags, keeping the DateTime Kind. A bad
			// number is logged and ignored.
			var tagTidalImportDate = _TryGetValue(tags, "TIDALIMPORTDATE");
			if (tagTidalImportDate != null) {
				try {
					TidalImportDate = DateTime.FromBinary (Utils.ParseLong (tagTidalImportDate));
				} catch {Base.Log.WriteWarning("[musictags] invalid tidal import date: " + tagTidalImportDate);}
			}

			var tagQobuzImportDate = _TryGetValue(tags, "QOBUZIMPORTDATE");
			if (tagQobuzImportDate != null) {
				try {
					QobuzImportDate = DateTime.FromBinary(Utils.ParseLong (tagQobuzImportDate));
				} catch {Base.Log.WriteWarning("[musictags] invalid qobuz import date: " + tagQobuzImportDate);}
			}

			var tagItunesPlayCount = _TryParseInt(tags, "ITUNESPLAYCOUNT");
			if (tagItunesPlayCount != null)
				ITunesPlayCount = tagItunesPlayCount;

			// Presence of PCST or ISPODCAST is enough, whatever its value. TCON must equal
			// "Podcast" exactly after trimming, and the check is case-sensitive.
			if (tags.ContainsKey("PCST") || _TryGetValue (tags, "TCON") == "Podcast" || tags.ContainsKey("ISPODCAST")) {
				IsMusic = false;
				IsPodcast = true;
			}

			// Checked independently of the podcast test, so IsPodcast and IsAudioBook can both end
			// up true.
			if (tags.ContainsKey("PCSP") || _TryGetValue (tags, "TCON") == "Literature" || tags.ContainsKey("ISAUDIOBOOK")) {
				IsMusic = false;
				IsAudioBook = true;
			}

            if (tags.ContainsKey("ISOTHERNONMUSIC"))
            {
                IsMusic = false;
            }

			// The value must read as true through IsBooleanTrue. A key that is present with "0"
			// leaves the flag false.
			if (tags.Contains("ROONRADIOBAN") && IsBooleanTrue(_TryGetValue (tags, "ROONRADIOBAN"))) {
				IsRadioBan = true;
			}

			// The encoder text must contain "MQAEncode" with this exact casing. ORIGINALSAMPLERATE
			// overrides ORFS, and a valid MQASAMPLERATE in the clean pass overrides both.
			foreach (var encoder in tags.GetValues(new[] {"ENCODER", "ENCODEDBY"}))
            {
				if (encoder.Contains ("MQAEncode")) {
					var encoderOriginalSampleRate = _TryParseInt(tags, "ORFS");
					if (encoderOriginalSampleRate.HasValue) {
						MQASampleRate = encoderOriginalSampleRate.Value;
					}
					var originalSampleRate = _TryParseInt(tags, "ORIGINALSAMPLERATE");
					if (originalSampleRate.HasValue) {
						MQASampleRate = originalSampleRate.Value;
					}
				}
			}

            // Any of these keys equal to "bootleg", in any letter case, sets the flag. A BOOTLEG
            // tag read later in _ParseCleanTags can still set it to false.
            foreach (var name in new[] { "MEDIATYPE", "MEDIA_TYPE", "RELEASETYPE", "RELEASE_TYPE", "MUSICBRAINZ ALBUM TYPE" })
            {
                var val = _TryGetValue(tags, name);
                if (val != null && val.ToLowerInvariant() == "bootleg")
                {
                    IsBootleg = true;
                }
            }
		}

        /// <summary>
        /// Callers treat null as absent. A value that is empty after trimming is therefore returned
        /// as null, and other values are returned trimmed.
        /// </summary>
        private static string _TryGetValue(MultiDictionary<string, string> dictionary, string key)
        {
            var value = (string) null;
            if (dictionary.TryGetValue(key, out value))
            {
                value = value.Trim();
                if (value == "")
                    return null;
            }
            return value;
        }

        /// <summary>
        /// Collects the key's values from GetValues with the given delimiters, drops repeats while
        /// keeping first-seen order, and joins them with " / ". For example, A, B, A gives "A / B".
        /// A blank result becomes null.
        /// </summary>
        private static string _TryGetValue_ConcatMulti(MultiDictionary<string, string> tags, string[] delim, string key)
        {
            var seen = new HashSet<string>();
            var keep = new List<string>();
            foreach (var val in tags.GetValues(delim, new[] { key }))
            {
                if (seen.Add(val))
                {
                    keep.Add(val);
                }
            }
            string data;
            if (keep.Count == 0) data = null;
            else if (keep.Count == 1) data = keep[0];
            else data = string.Join(" / ", keep);
            if (string.IsNullOrWhiteSpace(data)) data = null;
            return data;
        }

        /// <summary>
        /// Splits on '/' with empty parts removed. "3/12" gives (3, 12), "3" gives (3, null), and
        /// three parts give the first number with no count. A non-numeric part throws, a warning is
        /// sent through Debug.WriteWarning when the path is known, and false is returned.
        /// </summary>
        private bool _TryParseNumCount(string s, out int? num, out int? count)
        {
            num = null;
            count = null;
            try
            {
                var arr = s.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                num = int.Parse(arr[0]);
                if (arr.Length == 2)
                    count = int.Parse(arr[1]);
                return true;
            } catch
            {
                if (OriginalPath != null)
                    Debug.WriteWarning("bad track/media \"{0}\" in {1}", s, OriginalPath);
            }
            return false;
        }

		/// <summary>
		/// Runs last in the parsing constructor. It fills the file-name numbers and takes a disc
		/// number embedded in the album title when no disc tag supplied one.
		/// </summary>
		private void _FixMissingMediaTrackNumbers (string originalpath, MultiDictionary<string, string> tags)
		{
            int? titlemedianum = null;
            if (originalpath != null)
            {
                int? medianum, tracknum;
                // The helper's outputs are assigned even when they are null, replacing any earlier
                // values of the two file-name fields.
                MusicTagsUtils.TryGetMediaTrackNumbersFromPath(originalpath, out medianum, out tracknum);
                TrackNumberFromFilename = tracknum;
                MediaNumberFromFilename = medianum;
            }

			if (Album != null)
			{
                string title;
                int? mediaNumber;
			    // On success the album title is replaced by the title returned from the helper,
			    // and its media number is kept for the check below.
			    if (MusicTagsUtils.TryGetMediaNumberFromTitle(Album, out title, out mediaNumber, false))
			    {
			        Album = title;
			        titlemedianum = mediaNumber;
			    }
			}

            // The number taken from the title is used only when no tag gave a media number.
            if (MediaNumber == null && titlemedianum != null)
                MediaNumber = titlemedianum;
            // A lifted comparison, so nothing changes if either side is null. For example, a
            // MediaCount of 1 with a MediaNumber of 2 becomes 2.
            if (MediaCount < MediaNumber)
                MediaCount = MediaNumber;
		}

    }
}
