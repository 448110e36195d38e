/*
 * Tests the Imgur client against a Services object whose Imgur member is given an app and the
 * account alice, and which can report which account owns an uploaded link. GetPin signs in with a
 * plain System.Net.Http.HttpClient by posting alice's form to the client's PIN URL, and takes the
 * reply body as the PIN. The tests cover the PIN exchange, signed-in and anonymous uploads from
 * bytes, a file, a stream and a read-only file, and restoring saved credentials followed by a
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eldelin.Stubs;
using Xunit;
using Zalsabex.Imgur;

namespace Eldelin.Tests
{
    public class ImgurTests : IDisposable
    {
        /// <summary>
        /// UseProxy = false keeps requests to the local services from going through a system proxy.
        /// The client is static and shared by all tests.
        /// </summary>
        static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient(new SocketsHttpHandler { UseProxy = false });
        /// <summary>
        /// The first 8 bytes are the PNG signature, and the stream test uploads only the 5 bytes
        /// after it.
        /// </summary>
        static readonly byte[] _image = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3, 0, 255 };
        readonly Services _services = new Services();

        public ImgurTests()
        {
            // The keys the code holds.
            _services.Imgur.AddApp("YOUR_IMGUR_CLIENT_ID", "YOUR_IMGUR_CLIENT_SECRET", "YOUR_MASHAPE_KEY");
            // These are the name and password GetPin posts on the PIN page.
            _services.Imgur.AddAccount("alice", "secret");
        }

        public void Dispose()
        {
            _services.Dispose();
        }

        /// <summary>
        /// Signs in on the PIN page as a user would, and gives the PIN it shows.
        /// </summary>
        static async Task<string> GetPin(Imgur imgur)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", "alice" }, { "password", "secret" } });
            var res = await _http.PostAsync(imgur.GetPinUrl(), form);
            Assert.True(res.IsSuccessStatusCode);
            return await res.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task SignedInUploadIsTheAccountsAndItsLinkServesTheImage()
        {
            var imgur = new Imgur();
            string pin = await GetPin(imgur);

            // The PIN is exchanged for an access token, which makes the following upload a
            // signed-in one.
            Assert.True((await imgur.GetAccessToken(pin, CancellationToken.None)).IsSuccess);
            var upload = await imgur.UploadImage(_image, CancellationToken.None);

            Assert.True(upload.IsSuccess, upload.Message);
            // The returned link must serve the same bytes, and the upload must belong to alice.
            Assert.Equal(_image, await _http.GetByteArrayAsync(upload.Value));
            Assert.Equal("alice", _services.Imgur.AccountOf(upload.Value));
            // A PIN is good for one exchange; a refused one is reported as Unauthorized.
            Assert.Equal("Unauthorized", (string)(await new Imgur().GetAccessToken(pin, CancellationToken.None)).Status);
        }

        [Fact]
        public async Task AnonymousUploadsOfAFileAndOfTheRestOfAStream()
        {
            var imgur = new Imgur();
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, _image);
                var fromfile = await imgur.UploadImage(path, CancellationToken.None);
                var stream = new MemoryStream(_image);
                // The upload reads from the stream's current position, so only _image[8..] is
                // sent.
                stream.Position = 8;
                var fromstream = await imgur.UploadImage(stream, CancellationToken.None);

                Assert.Equal(_image, await _http.GetByteArrayAsync(fromfile.Value));
                Assert.Equal(_image[8..], await _http.GetByteArrayAsync(fromstream.Value));
                // An anonymous upload has no owning account.
                Assert.Null(_services.Imgur.AccountOf(fromfile.Value));
                // A file that may only be read: the running program (no one may open it for writing).
                var fromreadonly = await imgur.UploadImage(Environment.ProcessPath, CancellationToken.None);
                Assert.Equal(File.ReadAllBytes(Environment.ProcessPath), await _http.GetByteArrayAsync(fromreadonly.Value));
            }
            finally
            {
                // The temporary file is removed even when an assertion fails.
                File.Delete(path);
            }
        }

        [Fact]
        public async Task SavedCredentialsRefreshToATokenThatReplacesTheOldOne()
        {
            var imgur = new Imgur();
            Assert.True((await imgur.GetAccessToken(await GetPin(imgur), CancellationToken.None)).IsSuccess);
            var restored = new Imgur();

            // Text that is not JSON is rejected and the client stays signed out.
            Assert.False(restored.Init("not json"));
            Assert.False(restored.LoggedIn);
            // The Credentials of a signed-in client are accepted by a new one.
            Assert.True(restored.Init(imgur.Credentials));
            Assert.True((await restored.RefreshAccessToken(CancellationToken.None)).IsSuccess);

            var upload = await restored.UploadImage(_image, CancellationToken.None);
            Assert.Equal("alice", _services.Imgur.AccountOf(upload.Value));
            // After the restored client refreshes, the first client's token is refused, because
            // the new token replaced it.
            Assert.Equal("Unauthorized", (string)(await imgur.UploadImage(_image, CancellationToken.None)).Status);
            // Without a refresh token there is nothing to refresh.
            Assert.Equal("Unauthorized", (string)(await new Imgur().RefreshAccessToken(CancellationToken.None)).Status);
        }
    }
}
