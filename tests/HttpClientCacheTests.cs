/*
 * Tests HttpClient.GET with a cache attached, against an HttpEchoServer that records every request
 * it receives. _Get returns the request number n written into the reply body, so getting 1 on a
 * second call means the reply came from the cache and not the server. The tests read the server's
 * Requests queue to count requests and to see the If-None-Match header. Dispose resets the command
 * line, stops the server and, only when a test created an HttpCache, disposes it before deleting
 * its directory.
 */
using System;
using System.IO;
using System.Linq;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class HttpClientCacheTests : IDisposable
    {
        readonly HttpEchoServer _server = new HttpEchoServer();
        readonly string _dbpath = Path.Combine(Path.GetTempPath(), "httpcache-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This field stays null in the test that uses DummyHttpCache, and Dispose uses null to
        /// skip the cache cleanup.
        /// </summary>
        HttpCache _cache;

        public HttpClientCacheTests()
        {
            EldelinCommandLine.Init(new[] { "-version=1000:1.0:test" });
        }

        public void Dispose()
        {
            EldelinCommandLine.Init(new string[0]);
            _server.Dispose();
            if (_cache != null)
            {
                _cache.Dispose();
                // The directory is deleted only after the cache is disposed.
                Directory.Delete(_dbpath, true);
            }
        }

        /// <summary>
        /// The request number the server wrote into the body, for a GET through the cache.
        /// </summary>
        int _Get(string url, IHttpCache cache)
        {
            var r = HttpClientTests.Call<Result<ByteBuffer>>(cb => HttpClient.GET(url, x => cb(x), cache: cache));
            // The status is cast to string so a failure message names it.
            Assert.True(r.IsSuccess, (string)r.Status);
            return (int)HttpClientTests.Json(r.Value)["n"];
        }

        [Fact]
        public void FreshCachedReplyIsServedWithoutARequest()
        {
            _cache = new HttpCache(_dbpath, 10);
            string url = _server.Url + "/art?_maxage=60";
            Assert.Equal(1, _Get(url, _cache));
            // The 60 s max-age keeps the stored reply fresh, so the second GET is answered from
            // the cache and the server sees one request.
            Assert.Equal(1, _Get(url, _cache));
            Assert.Single(_server.Requests);
        }

        /// <summary>
        /// Two GETs of one URL: the body of the second (1 when it came from the cache), how many
        /// requests reached the server and the If-None-Match the second one carried.
        /// </summary>
        [Theory]
        [InlineData("_etag=%22v1%22", 1, 2, "\"v1\"")]
        [InlineData("_etag=%22v1%22&_maxage=60", 1, 1, null)]
        [InlineData("_maxage=0", 2, 2, null)]
        [InlineData("", 2, 2, null)]
        public void CachedRepliesFollowETagAndMaxAge(string controls, int second, int requests, string ifnonematch)
        {
            _cache = new HttpCache(_dbpath, 10);
            string url = _server.Url + "/art?" + controls;
            // For the rows: with an ETag only, the second GET sends If-None-Match "v1", the server
            // answers 304, and the stored body (n = 1) is used, so there are two requests. With an
            // ETag and max-age 60, no second request is sent. With max-age 0 or no controls, the
            // reply is fetched again, giving n = 2.
            Assert.Equal(1, _Get(url, _cache));
            Assert.Equal(second, _Get(url, _cache));
            var seen = _server.Requests.ToArray();
            Assert.Equal(requests, seen.Length);
            object sent;
            ((JDictionary)seen.Last()["headers"]).TryGetValue("if-none-match", out sent);
            // The header is only compared when a second request reached the server. TryGetValue
            // leaves sent null when the header is absent.
            Assert.Equal(ifnonematch, seen.Length > 1 ? sent : null);
        }

        [Fact]
        public void DummyCacheSendsEveryRequest()
        {
            var cache = new DummyHttpCache();
            string url = _server.Url + "/art?_etag=%22v1%22&_maxage=60";
            Assert.Equal(1, _Get(url, cache));
            // Even with an ETag and max-age, each GET reaches the server (n goes 1, then 2) and no
            // If-None-Match is sent.
            Assert.Equal(2, _Get(url, cache));
            Assert.False(((JDictionary)_server.Requests.Last()["headers"]).ContainsKey("if-none-match"));
        }
    }
}
