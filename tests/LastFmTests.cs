/*
 * Feeds Last.fm-style replies to WebServices.ParseResponse and checks the objects it returns, the
 * errors it throws and what it gives back for broken input. It then checks the indentation that
 * Utils.PrettifyXml produces. Every parse goes through the Parse helper, which bounds it in time
 * and passes its exceptions on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Eldelin.LastFm;
using Xunit;

namespace Eldelin.Tests
{
    public class LastFmTests
    {
        // A parse that loops on its reader fails here instead of hanging the run.
        static List<object> Parse(string xml)
        {
            var task = Task.Run(() => WebServices.ParseResponse(xml));
            Assert.True(((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)), "ParseResponse did not finish");
            // GetAwaiter().GetResult() rethrows the parse's own exception rather than an
            // AggregateException, so the tests below can assert on LastFmException directly.
            return task.GetAwaiter().GetResult();
        }

        [Fact]
        public void AlbumsKeepTheirLargestImageAndTheirReleaseDate()
        {
            var list = Parse(@"<?xml version=""1.0"" encoding=""utf-8""?>
<lfm status=""ok"">
  <album>
    <name>Believe</name>
    <artist>Cher</artist>
    <releasedate>    6 Apr 1999, 00:00</releasedate>
    <image size=""medium"">http://img/m.png</image>
    <image size=""extralarge"">http://img/xl.png</image>
    <image size=""small"">http://img/s.png</image>
    <wiki><summary>skipped</summary></wiki>
    <listeners>100</listeners>
    <playcount></playcount>
  </album>
  <album><name>Second</name><image size=""small""/><image size="""">http://img/e.png</image><image size=""mega"">http://img/x.png</image><image size=""small"">http://img/2.png</image></album>
</lfm>");

            Assert.Equal(2, list.Count);
            var a = (Album)list[0];
            Assert.Equal("Believe", a.Name);
            // Of medium, extralarge and small, the largest wins whatever the order of the image
            // elements. The date's leading spaces and the skipped wiki block do not disturb the
            // fields after them.
            Assert.Equal("http://img/xl.png", a.Image);
            Assert.Equal(Album.Size.extralarge, a.ImageSize);
            Assert.Equal(new[] { 1999, 4, 6 }, new[] { a.ReleaseDate.Year, a.ReleaseDate.Month, a.ReleaseDate.Day });
            Assert.Equal(100, a.Listeners);
            // An empty playcount element yields -1 rather than 0.
            Assert.Equal(-1, a.PlayCount);
            // The URL of the last small image is kept. The self-closed small element, the blank
            // size and the unknown mega size do not displace it.
            Assert.Equal("http://img/2.png", ((Album)list[1]).Image);
        }

        [Fact]
        public void ImagesKeepTheirLargestSizeAndTheirVotes()
        {
            var list = Parse("<lfm status=\"ok\"><images>"
                + "<image><url>u</url><sizes><size name=\"small\">s</size><size name=\"original\">o</size>"
                + "<size name=\"large\">l</size></sizes><votes><thumbsup>3</thumbsup><thumbsdown>1</thumbsdown></votes></image>"
                + "<image><sizes><size name=\"bogus\">b</size><size name=\"largesquare\">q</size></sizes></image>"
                + "</images><other/></lfm>");

            var images = list.Cast<Image>().ToArray();
            Assert.Equal(2, images.Length);
            // ToString gives the chosen URL and both vote counts. Here original outranks large and
            // small, and the trailing other element adds no entry.
            Assert.Equal("o upvotes: 3 downvotes: 1", images[0].ToString());
            Assert.Equal(Image.Size.original, images[0].ImageSize);
            // An unknown size name is passed over, so largesquare is kept, and an image without
            // votes reads 0.
            Assert.Equal("q", images[1].Url);
            Assert.Equal(0, images[1].UpVotes);
        }

        [Fact]
        public void FailedStatusThrowsItsError()
        {
            // The code attribute is read as an int, and the message is trimmed of its surrounding
            // newline and spaces.
            var e = Assert.Throws<LastFmException>(() => Parse("<lfm status=\"failed\"><error code=\"10\">\n Invalid API key\n</error></lfm>"));
            Assert.Equal(10, e.ErrorCode);
            Assert.Equal("Invalid API key", e.ErrorMessage);

            e = Assert.Throws<LastFmException>(() => Parse("<lfm status=\"failed\"><note>x</note><error code=\"6\">No such album</error></lfm>"));
            Assert.Equal(6, e.ErrorCode);

            // A failed status with no error element gives null, neither an exception nor an empty
            // list.
            Assert.Null(Parse("<lfm status=\"failed\"></lfm>"));
        }

        [Fact]
        public void BadXmlGivesWhatWasRead()
        {
            // The second album is never closed, so only the first is returned.
            var list = Parse("<lfm status=\"ok\"><album><name>A</name></album><album><name>B</name>");
            Assert.Equal("A", ((Album)Assert.Single(list)).Name);

            // A root other than lfm, or text that is not XML at all, gives an empty list.
            Assert.Empty(Parse("<html><body/></html>"));
            Assert.Empty(Parse("not xml"));
        }

        [Fact]
        public void PrettifyXmlIndents()
        {
            var pretty = Eldelin.LastFm.Utils.PrettifyXml("<lfm status=\"ok\"><user><name>rj</name></user></lfm>");
            // The declaration is left out and each level indents by two spaces. Stripping carriage
            // returns lets the check hold for either line ending.
            Assert.Equal(new[] { "<lfm status=\"ok\">", "  <user>", "    <name>rj</name>", "  </user>", "</lfm>" },
                         pretty.Split('\n').Select(l => l.TrimEnd('\r')));

            // Unlike ParseResponse, PrettifyXml lets an XmlException from unbalanced input
            // through.
            Assert.Throws<XmlException>(() => Eldelin.LastFm.Utils.PrettifyXml("<lfm>"));
        }
    }
}
