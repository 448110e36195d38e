using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class EasyHttpTests : IDisposable
    {
        readonly HttpEchoServer _server = new HttpEchoServer();

        public void Dispose()
        {
            EasyHttp.DefaultUserAgent = null;
            _server.Dispose();
        }

        // The echo of a request (to /echo unless Url is given) and the headers the server saw.
        async Task<(JDictionary, JDictionary)> _Echo(EasyHttp.HttpMethod method, EasyHttp.Params p)
        {
            p.Url = p.Url ?? _server.Url + "/echo";
            using (var res = await EasyHttp.QueryAsync(method, p))
            {
                Assert.Equal(200, res.StatusCode);
                var echo = await res.GetJDictionaryAsync();
                return (echo, (JDictionary)echo["headers"]);
            }
        }

        [Fact]
        public async Task PostedJsonReachesTheServerAndTheReplyReadsBack()
        {
            var content = EasyHttp.ContentFromJSON(new JDictionary { { "song", "Blue" } });
            var (echo, _) = await _Echo(EasyHttp.HttpMethod.Post, new EasyHttp.Params { Content = content });
            Assert.Equal("POST", echo["method"]);
            Assert.Equal("Blue", ((JDictionary)JSON.JsonDecode((string)echo["body"]))["song"]);
        }

        [Fact]
        public async Task EachParamsFieldReachesTheRequest()
        {
            var (echo, headers) = await _Echo(EasyHttp.HttpMethod.Get, new EasyHttp.Params
            {
                Url = _server.Url + "/echo?pre=1",
                UserAgent = "Custom/2",
                Authorization = "Bearer tok",
                Headers = new Dictionary<string, string> { { "X-Trace", "7" } },
                UrlQueryString = new Dictionary<string, string> { { "q", "a b&c" }, { "e", null } },
            });
            Assert.Equal(new object[] { "GET", "pre=1&q=a%20b%26c&e=", "Custom/2", "Bearer tok", "7", false },
                new[] { echo["method"], echo["query"], headers["user-agent"], headers["authorization"], headers["x-trace"], headers.ContainsKey("content-type") });

            // Without a UserAgent the default is sent; a content header in Headers goes onto the content.
            EasyHttp.DefaultUserAgent = "Default/1";
            (echo, headers) = await _Echo(EasyHttp.HttpMethod.Post, new EasyHttp.Params
            {
                Headers = new Dictionary<string, string> { { "Content-Language", "fr" } },
                Content = EasyHttp.ContentFromString("x"),
            });
            Assert.Equal(new object[] { "Default/1", "fr" }, new[] { headers["user-agent"], headers["content-language"] });
        }

        [Fact]
        public async Task EachKindOfContentIsSentAsWritten()
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes("xxxpayload"));
            stream.Position = 3;
            var form = new EasyHttp.MultiPartFormContent();
            form.Add(EasyHttp.ContentFromString("one"), "first");
            form.Add(EasyHttp.ContentFromStream(new MemoryStream(Encoding.UTF8.GetBytes("two"))), "file", "f.bin");
            var contents = new[]
            {
                (EasyHttp.ContentFromString("héllo"), "héllo", "text/plain; charset=utf-8"),
                (EasyHttp.ContentFromString("a,b", "text/csv"), "a,b", "text/csv; charset=utf-8"),
                (EasyHttp.ContentFromPostForm(new Dictionary<string, string> { { "a", "1 2" }, { "b", "&" } }), "a=1+2&b=%26", "application/x-www-form-urlencoded"),
                (EasyHttp.ContentFromStream(stream), "payload", "application/octet-stream"),
            };
            foreach (var (content, body, type) in contents)
            {
                var (echo, headers) = await _Echo(EasyHttp.HttpMethod.Post, new EasyHttp.Params { Content = content });
                Assert.Equal(new object[] { body, type }, new[] { echo["body"], headers["content-type"] });
            }

            var (mecho, mheaders) = await _Echo(EasyHttp.HttpMethod.Post, new EasyHttp.Params { Content = form });
            string ct = (string)mheaders["content-type"];
            Assert.StartsWith("multipart/form-data; boundary=", ct);
            var parts = ((string)mecho["body"]).Split("--" + ct.Substring(ct.IndexOf('=') + 1).Trim('"'));
            Assert.Equal(4, parts.Length);
            Assert.Matches("name=first(.*\r\n)+\r\none\r\n$", parts[1]);
            Assert.Matches("name=file; filename=f.bin(.*\r\n)+\r\ntwo\r\n$", parts[2]);
        }

        [Fact]
        public async Task ResultGivesStatusResponseUriAndBody()
        {
            using (var res = await EasyHttp.GetAsync(new EasyHttp.Params { Url = _server.Url + "/x?_status=404&_body=gone" }))
            {
                Assert.Equal(404, res.StatusCode);
                Assert.Equal("gone", await res.GetStringAsync());
            }
            using (var res = await EasyHttp.GetAsync(new EasyHttp.Params { Url = _server.Url + "/x?_redirect=/final%3F_body%3Dabc" }))
            {
                Assert.Equal("/final", res.ResponseUri.AbsolutePath);
                var bb = await res.GetByteBufferAsync(CancellationToken.None);
                Assert.Equal("abc", Encoding.UTF8.GetString(bb.Data, 0, bb.Length));
            }
            // JSON that is not an object gives no dictionary.
            using (var res = await EasyHttp.GetAsync(new EasyHttp.Params { Url = _server.Url + "/x?_body=%5B1%5D" }))
            {
                Assert.Null(await res.GetJDictionaryAsync());
            }
        }

        [Fact]
        public async Task NetworkTroubleBecomesAStatusNeverAnException()
        {
            string refused = "http://127.0.0.1:" + HttpEchoServer.FreePort() + "/x";
            using (var res = await EasyHttp.GetAsync(new EasyHttp.Params { Url = refused }))
            {
                Assert.Equal(new object[] { 999, refused, "", 0 }, new object[] { res.StatusCode, res.ResponseUri.ToString(),
                    await res.GetStringAsync(), (await res.GetByteBufferAsync(CancellationToken.None)).Length });
            }

            var sw = Stopwatch.StartNew();
            var late = new EasyHttp.Params { Url = _server.Url + "/x?_delay=3000", TimeOut = TimeSpan.FromMilliseconds(200), Content = EasyHttp.ContentFromString("x") };
            using (var res = await EasyHttp.PostAsync(late))
            {
                Assert.Equal(998, res.StatusCode);
            }
            Assert.True(sw.ElapsedMilliseconds < 2500, "timeout took " + sw.ElapsedMilliseconds + " ms");

            // Cancelling through the caller's token is the caller's doing: it throws.
            using (var cts = new CancellationTokenSource(200))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => EasyHttp.GetAsync(new EasyHttp.Params { Url = _server.Url + "/x?_delay=3000" }, cts.Token));
            }
        }
    }
}
