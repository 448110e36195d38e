/*
 * Holds the delimiter sets used to split artist and genre tags; Default splits artists on
 * semicolons and newlines, and genres on commas as well.
 */
namespace Eldelin
{
    public class MusicTagsSettings
    {
        public static readonly MusicTagsSettings Default = new MusicTagsSettings
        {
            ArtistDelimiters = MusicTagDelimiters.SemiLine,
            GenreDelimiters = MusicTagDelimiters.SemiCommaLine,
        };
        public string[] ArtistDelimiters { get; set; }
        public string[] GenreDelimiters { get; set; }
    }

}
