/*
 * Tests ITunes.GetITunesXmlPath and GetPathsFromITunesXml on files under a temporary directory
 * with a "lib" subdirectory, created per test and deleted in Dispose. Write creates a file with
 * the given text and sets its last-write time to 1 January of a year, so each test controls which
 * file is newest.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Eldelin.Tests
{
    public class ITunesTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "itunes-" + Guid.NewGuid().ToString("N"));

        public ITunesTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "lib"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        string Write(string name, int year, string text = "")
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            return path;
        }

        [Fact]
        public void PicksTheNewestLibraryXmlThroughLinks()
        {
            var lib = Path.Combine(_dir, "lib");
            Write("lib/iTunes Library.xml", 2019);
            var music = Write("lib/iTunes Music Library.xml", 2021);
            Write("lib/Other.xml", 2024);
            Write("lib/iTunes Library.itl", 2024);
            // Other.xml and the .itl file are from 2024, newer than anything else, but are not
            // picked. Of the iTunes library XML files, the 2021 one beats 2019.
            Assert.Equal(music, ITunes.GetITunesXmlPath(lib));

            var target = Write("elsewhere.xml", 2022);
            // The link's target is dated 2022, so it now wins. The result is the target's path
            // rather than the link's, which shows the time is read through the link.
            File.CreateSymbolicLink(Path.Combine(lib, "iTunes Alias.xml"), target);
            Assert.Equal(target, ITunes.GetITunesXmlPath(lib));

            // Both a missing directory and an empty one give null.
            Assert.Null(ITunes.GetITunesXmlPath(Path.Combine(_dir, "missing")));
            Assert.Null(ITunes.GetITunesXmlPath(Directory.CreateDirectory(Path.Combine(_dir, "empty")).FullName));
        }

        [Fact]
        public void PathsFromITunesXmlAreDecoded()
        {
            var xml = Write("iTunes Library.xml", 2020, string.Join("\n",
                "<plist version=\"1.0\"><dict>",
                "\t\t\t<key>Location</key><string>file:///Users/me/Music/A%20B/01%20Song.m4a</string>",
                "\t\t\t<key>Location</key><string>file:///Music/%C3%89t%C3%A9.mp3</string>",
                "\t\t\t<key>URL</key><string>http://example.com/stream</string>",
                "\t\t\t<key>Location</key><string>file:///broken.mp3",
                "</dict></plist>"));

            // Only file URLs under a Location key are returned, percent-decoded: %20 becomes a
            // space and the UTF-8 escapes become "Été". The http URL and the Location with no
            // closing tag are skipped.
            Assert.Equal(new[] { "/Users/me/Music/A B/01 Song.m4a", "/Music/Été.mp3" }, ITunes.GetPathsFromITunesXml(xml).ToArray());
        }
    }
}
