using System;
using System.Threading.Tasks;
using Base;
using Eldelin.LastFm;
using Eldelin.Stubs;
using Xunit;

namespace Eldelin.Tests
{
    public class LastFmWebServicesTests : IDisposable
    {
        readonly Services _services = new Services();

        public LastFmWebServicesTests()
        {
            // The version that a program's bundle holds; the user agent names it.
            EldelinCommandLine.Init(new[] { "-version=100:1.0 (100):test" });
            // The key and secret the code holds; the stand-in checks each call's signature with them.
            _services.LastFm.AddApiKey("YOUR_LASTFM_API_KEY", "YOUR_LASTFM_API_SECRET");
            _services.LastFm.AddAccount("alice", "p@ss word&1", "Alice Liddell", "a1.png");
        }

        public void Dispose()
        {
            _services.Dispose();
            EldelinCommandLine.Init(new string[0]);
        }

        /// <summary>
        /// Logs in from a thread whose context queues posts, and gives the status that the callback
        /// receives when that context runs it.
        /// </summary>
        static string Login(WebServices lastfm, string user, string password)
        {
            string status = null;
            var cx = new QueueContext();
            using (cx)
            {
                lastfm.Login(user, password, s => status = s);
            }
            Action posted;
            Assert.True(cx.Posted.TryTake(out posted, 5000));
            Assert.Null(status);
            posted();
            return status;
        }

        static Result<UserInfo> GetUserInformation(WebServices lastfm)
        {
            var done = new TaskCompletionSource<Result<UserInfo>>();
            lastfm.GetUserInformation(r => done.SetResult(r));
            Assert.True(done.Task.Wait(5000));
            return done.Task.Result;
        }

        [Fact]
        public void LoginKeepsTheSessionThatGetsTheUsersInformation()
        {
            var lastfm = new WebServices();

            Assert.Equal("Success", Login(lastfm, "alice", "p@ss word&1"));
            var info = GetUserInformation(lastfm);

            Assert.True(info.IsSuccess);
            Assert.Equal("alice", info.Value.Username);
            Assert.Equal("Alice Liddell", info.Value.Name);
            Assert.Equal("https://lastfm.freetls.fastly.net/i/u/174s/a1.png", info.Value.ImageUrl);
        }

        [Fact]
        public void FailuresReachTheCallbacksAsUnexpectedError()
        {
            var lastfm = new WebServices();

            Assert.Equal("UnexpectedError", Login(lastfm, "alice", "wrong"));
            Assert.Null(lastfm.SessionKey);
            // Without a session there is no user to describe.
            Assert.Equal("UnexpectedError", (string)GetUserInformation(lastfm).Status);
        }

        [Fact]
        public void BlockingRequestGivesTheReplyOrThrowsWithIt()
        {
            var lastfm = new WebServices();

            Assert.Contains("<realname>Alice Liddell</realname>", lastfm.Request("user.getInfo", new[] { "user", "alice" }));
            var e = Assert.Throws<Exception>(() => lastfm.Request("user.getInfo", new[] { "user", "nobody" }, false));
            Assert.Contains("HTTP 400", e.Message);
            Assert.Contains("User not found", e.Message);
        }
    }
}
