using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Eldelin.JSONExtensions;
using Eldelin.Stubs;
using Xunit;
using Zalsabex.Facebook;

namespace Eldelin.Tests
{
    public class FacebookTests : IDisposable
    {
        static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient(new SocketsHttpHandler { UseProxy = false });
        static readonly byte[] _picture = { 0xff, 0xd8, 0xff, 0xe0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0 };
        readonly Services _services = new Services();
        readonly CancellationToken _none = CancellationToken.None;

        public FacebookTests()
        {
            // The app id and client token the code holds.
            _services.Facebook.AddApp("YOUR_FACEBOOK_APP_ID", "YOUR_FACEBOOK_CLIENT_TOKEN");
            _services.Facebook.AddUser("1001", "Alice", "secret", _picture);
            _services.Facebook.PollInterval = 1;
        }

        public void Dispose()
        {
            _services.Dispose();
        }

        /// <summary>
        /// Enters the code on the page the code names and signs in, as the user would.
        /// </summary>
        static async Task Confirm(Facebook.OAuth code)
        {
            var form = new Dictionary<string, string> { { "user_code", code.CodeToEnter }, { "name", "Alice" }, { "password", "secret" } };
            var res = await _http.PostAsync(code.Url, new FormUrlEncodedContent(form));
            Assert.True(res.IsSuccessStatusCode);
        }

        async Task<Facebook> SignedIn()
        {
            var fb = new Facebook();
            var code = (await fb.GetCode(_none)).Value;
            await Confirm(code);
            Assert.True((await fb.PollForAuth(code, _none)).IsSuccess);
            return fb;
        }

        [Fact]
        public async Task DeviceLoginSucceedsOnceTheUserConfirmsTheCode()
        {
            var fb = new Facebook();
            var code = await fb.GetCode(_none);
            Assert.True(code.IsSuccess, code.Message);

            var poll = fb.PollForAuth(code.Value, _none);
            await Confirm(code.Value);

            Assert.Equal("Success", (string)(await poll).Status);
            Assert.True(fb.LoggedIn);
            var restored = new Facebook();
            Assert.True(restored.Init(fb.Credentials));
            Assert.Equal("Alice", (await restored.LookupUser("me", _none)).Value.GetString("name"));
        }

        [Fact]
        public async Task PollingEndsTimedOutOrCanceledWithoutAConfirmation()
        {
            _services.Facebook.CodeLifetime = 1;
            var fb = new Facebook();

            Assert.Equal("Timeout", (string)(await fb.PollForAuth((await fb.GetCode(_none)).Value, _none)).Status);
            Assert.Equal("Canceled", (string)(await fb.PollForAuth((await fb.GetCode(_none)).Value, new CancellationToken(true))).Status);
            Assert.False(fb.LoggedIn);
            Assert.True(fb.Init(fb.Credentials));
            Assert.False(fb.LoggedIn);
        }

        [Fact]
        public async Task PostsAndAPhotoWithItsCaptionGoToTheUser()
        {
            var fb = await SignedIn();

            Assert.True((await fb.PostToFeed("Listening to Blue Train", _none)).IsSuccess);
            var photo = await fb.PostPhoto(_picture, "Cover art", _none);

            Assert.True(photo.IsSuccess, photo.Message);
            var feed = (JList)(await fb.LookupUser("me/feed", _none)).Value["data"];
            Assert.Equal(new[] { "Cover art", "Listening to Blue Train" }, new[] { feed[0].GetString("message"), feed[1].GetString("message") });
            string id = photo.Value.GetString("id");
            Assert.Equal("Cover art", (await fb.LookupUser(id, _none)).Value.GetString("name"));
            Assert.Equal(_picture, await _http.GetByteArrayAsync("https://graph.facebook.com/v3.2/" + id + "/picture"));
        }

        [Fact]
        public async Task LooksUpAUserAndTheirProfilePhoto()
        {
            var fb = await SignedIn();

            Assert.Equal("Alice", (await fb.LookupUser("1001", _none)).Value.GetString("name"));
            var url = await fb.LookupUserProfilePhoto("1001", _none);
            Assert.True(url.IsSuccess, url.Message);
            Assert.Equal(_picture, await _http.GetByteArrayAsync(url.Value));
        }

        [Fact]
        public async Task WithoutAValidTokenEveryCallIsUnauthorized()
        {
            var fb = new Facebook();
            Assert.True(fb.Init("{ \"accesstoken\": \"revoked\" }"));

            Assert.Equal("Unauthorized", (string)(await fb.PostToFeed("hello", _none)).Status);
            Assert.Equal("Unauthorized", (string)(await fb.PostPhoto(_picture, null, _none)).Status);
            Assert.Equal("Unauthorized", (string)(await fb.LookupUser("me", _none)).Status);
            Assert.Equal("Unauthorized", (string)(await fb.LookupUserProfilePhoto("1001", _none)).Status);
        }
    }
}
