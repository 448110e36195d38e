/*
 * Tests HttpClient's GET, POST and GETMULTIPART against an HttpEchoServer, whose JSON echo shows
 * what was sent and whose underscore parameters force statuses, delays and raw bodies. Call turns
 * the callback API into a blocking wait by completing a TaskCompletionSource from the callback,
 * and fails the test after 5 seconds. Text and Json decode reply buffers and are also used by
 * HttpClientCacheTests. The tests cover headers and options, status mapping, refused connections
 * and timeouts, converters, multipart splitting, which thread callbacks run on, and query-string
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class HttpClientTests : IDisposable
    {
        readonly HttpEchoServer _server = new HttpEchoServer();

        public HttpClientTests()
        {
            // The default user agent names the program's version, which a program always has.
            EldelinCommandLine.Init(new[] { "-version=1000:1.0:test" });
        }

        public void Dispose()
        {
            // Resetting the command line after each test keeps the version set in the constructor
            // from carrying over to other tests.
            EldelinCommandLine.Init(new string[0]);
            _server.Dispose();
        }

        // Starts a call with its callback and waits a few seconds for the result.
        internal static T Call<T>(Action<Action<T>> start)
        {
            // RunContinuationsAsynchronously stops continuations from running inline on whatever
            // thread invokes the callback.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult ignores a second call of the callback instead of throwing.
            start(r => tcs.TrySetResult(r));
            Assert.True(tcs.Task.Wait(5000), "no result within 5 s");
            return tcs.Task.Result;
        }

        /// <summary>
        /// Only the first Length bytes of Data are decoded.
        /// </summary>
        internal static string Text(ByteBuffer bb) => Encoding.UTF8.GetString(bb.Data, 0, bb.Length);

        internal static JDictionary Json(ByteBuffer bb) => (JDictionary)JSON.JsonDecode(Text(bb));

        [Fact]
        public void GetReturnsTheServersReply()
        {
            var got = Call<Result<ByteBuffer>>(cb => HttpClient.GET(_server.Url + "/echo", r => cb(r)));
            Assert.Equal("GET", Json(got.Value)["method"]);
            // With no useragent option, the default agent string is sent. The echo server
            // lowercases header names, so the lookup is "user-agent".
            Assert.Equal(UserAgentStrings.ZalsabexExternal, ((JDictionary)Json(got.Value)["headers"])["user-agent"]);
        }

        [Fact]
        public void PostSendsBodyAndOptionsAndConvertsTheReply()
        {
            // A body of several reads' worth comes back whole.
            string large = "x=" + new string('y', 10000);
            // The body is 10,002 bytes. Because it is sent as text/plain, the server does not
            // parse "x=..." as a form parameter and echoes it whole. The date option is sent as an
            // RFC 1123 GMT string; 2 January 2020 falls on a Thursday.
            var posted = Call<Result<JDictionary>>(cb => HttpClient.POST<JDictionary>(_server.Url + "/echo", ByteBuffer.Get(Encoding.UTF8.GetBytes(large)),
                bb => Json(bb), r => cb(r), content_type: "text/plain", useragent: "UA/1", authorization: "Bearer t",
                date: new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
            var headers = (JDictionary)posted.Value["headers"];
            Assert.Equal(new object[] { "POST", large, "text/plain", "UA/1", "Bearer t", "Thu, 02 Jan 2020 03:04:05 GMT" },
                new[] { posted.Value["method"], posted.Value["body"], headers["content-type"], headers["user-agent"], headers["authorization"], headers["date"] });
        }

        [Theory]
        [InlineData(304, "NotModified")]
        [InlineData(404, "NotFound")]
        [InlineData(401, "Unauthorized")]
        [InlineData(500, "NetworkError")]
        public void ErrorStatusesMapToResultStatuses(int code, string expected)
        {
            // 304, 404 and 401 map to their own statuses, but 500 becomes NetworkError. GET and
            // POST must map them the same way.
            var got = Call<Result<ByteBuffer>>(cb => HttpClient.GET(_server.Url + "/x?_status=" + code, r => cb(r)));
            Assert.Equal(expected, (string)got.Status);

            var posted = Call<Result<string>>(cb => HttpClient.POST<string>(_server.Url + "/x?_status=" + code, ByteBuffer.Get(new byte[1]),
                bb => Text(bb), r => cb(r)));
            Assert.Equal(expected, (string)posted.Status);
        }

        [Fact]
        public void RefusedConnectionsAndTimeoutsGiveNetworkError()
        {
            // FreePort returns a port that was just released, so nothing is listening there and
            // the connection is refused.
            string refused = "http://127.0.0.1:" + HttpEchoServer.FreePort() + "/x";
            Assert.Equal(Status.NetworkError, Call<Result<ByteBuffer>>(cb => HttpClient.GET(refused, r => cb(r))).Status);
            Assert.Equal(Status.NetworkError, Call<Result<ByteBuffer>>(cb => HttpClient.POST(refused, ByteBuffer.Get(new byte[1]), r => cb(r))).Status);
            Assert.Equal(Status.NetworkError, Call<Result<IList<ByteBuffer>>>(cb => HttpClient.GETMULTIPART(refused, r => cb(r))).Status);

            var sw = Stopwatch.StartNew();
            // The server holds the reply for 3,000 ms but the timeout is 200 ms. Finishing under
            // 2,500 ms shows the timeout ended the call, not the server's late reply.
            var late = Call<Result<ByteBuffer>>(cb => HttpClient.GET(_server.Url + "/x?_delay=3000", r => cb(r), timeout: 200));
            Assert.Equal(Status.NetworkError, late.Status);
            Assert.True(sw.ElapsedMilliseconds < 2500, "timeout took " + sw.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void TypedCallsConvertOnlySuccessesAndReportAFailingConverter()
        {
            int converted = 0;
            var missing = Call<Result<string>>(cb => HttpClient.GET<string>(_server.Url + "/x?_status=404",
                bb => { converted++; return Text(bb); }, r => cb(r)));
            // On a 404 the converter is never run, so converted stays 0.
            Assert.Equal(Status.NotFound, missing.Status);
            Assert.Equal(0, converted);

            // int.Parse throws on "abc", and the call reports InvalidRemoteData instead of passing
            // the exception on.
            var bad = Call<Result<int>>(cb => HttpClient.GET<int>(_server.Url + "/x?_body=abc", bb => int.Parse(Text(bb)), r => cb(r)));
            Assert.Equal(Status.InvalidRemoteData, bad.Status);
        }

        [Theory]
        [InlineData("multipart/mixed; boundary=XyZ", "--XyZ\r\nContent-Type: text/plain\r\nContent-Length: 3\r\n\r\none\r\n--XyZ\r\n\r\ntwo\r\n--XyZ--\r\n", "one\r\n|two\r\n")]
        [InlineData("multipart/mixed; boundary=XyZ", "pre\r\n--XyZ\r\n\r\nA---XyZ--", "pre\r\n|A-")]
        [InlineData("multipart/mixed; boundary=\"XyZ\"; charset=utf-8", "--XyZ\r\n\r\none\r\n--XyZ--", "one\r\n")]
        [InlineData("text/plain", "--XyZ\r\nnot split", "--XyZ\r\nnot split")]
        [InlineData("multipart/mixed", "--XyZ\r\n\r\none\r\n--XyZ--", "InvalidRemoteData")]
        public void MultipartRepliesAreSplitAtTheBoundary(string contenttype, string body, string expected)
        {
            // Row 1 gives two parts: each part's header lines are dropped and it keeps the CRLF
            // before the next delimiter. In row 2, "pre\r\n" before the first delimiter counts as
            // a part, and "A---XyZ--" yields "A-" even without a preceding CRLF. Row 3 accepts a
            // quoted boundary followed by a charset. Row 4 is not multipart, so the whole body is
            // one part. Row 5 has no boundary and fails.
            string url = _server.Url + "/x?_ct=" + Uri.EscapeDataString(contenttype) + "&_body=" + Uri.EscapeDataString(body);
            var got = Call<Result<string>>(cb => HttpClient.GETMULTIPART<string>(url,
                parts => string.Join("|", parts.Select(Text)), r => cb(r)));
            Assert.Equal(expected, got.IsSuccess ? got.Value : (string)got.Status);
        }

        [Fact]
        public void ResultsArePostedBackToTheCallersContext()
        {
            using (var pool = new FIFOThreadPool(1))
            {
                // This learns the id of the pool's only thread by running a callback on it.
                int poolthread = Call<int>(cb => pool.Enqueue(() => cb(Thread.CurrentThread.ManagedThreadId)));
                string refused = "http://127.0.0.1:" + HttpEchoServer.FreePort() + "/x";
                var starts = new Action<Action<Result>>[]
                {
                    cb => HttpClient.GET(_server.Url + "/x", r => cb(r)),
                    cb => HttpClient.GET(refused, r => cb(r)),
                    cb => HttpClient.POST(_server.Url + "/x", ByteBuffer.Get(new byte[1]), r => cb(r)),
                    cb => HttpClient.GETMULTIPART(_server.Url + "/x?_ct=multipart%2Fmixed%3B%20boundary%3Db&_body=--b--", r => cb(r)),
                };
                foreach (var start in starts)
                {
                    // Each call is started from the pool thread, and its callback must run on that
                    // same thread, whether the call succeeds, is refused, posts, or parses
                    // multipart. The multipart body "--b--" holds only a closing delimiter.
                    int thread = Call<int>(done => pool.Enqueue(() => start(r => done(Thread.CurrentThread.ManagedThreadId))));
                    Assert.Equal(poolthread, thread);
                }
            }
        }

        [Theory]
        [InlineData("?a=1&b=x%20y", "a=1,b=x%20y")]
        [InlineData("a=1&a=2&c==d", "a=2,c==d")]
        [InlineData("", "")]
        [InlineData("?flag&b=1", "flag=,b=1")]
        public void ParseQueryStringSplitsPairs(string query, string expected)
        {
            // The leading "?" is dropped and values stay percent-encoded. A repeated key keeps its
            // last value, "c==d" splits at the first "=", a bare "flag" gets an empty value, and
            // an empty query gives no pairs.
            Assert.Equal(expected, string.Join(",", HttpClient.ParseQueryString(query).Select(kvp => kvp.Key + "=" + kvp.Value)));
        }
    }
}
