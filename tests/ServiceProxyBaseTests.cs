/*
 * Checks ServiceProxyBase against a local HttpEchoServer, once with the EasyHttp bit set and once
 * without. It covers how GET and POST send their parameters, how the reply's status field and HTTP
 * failures become Result statuses, and when OnErrorStatus runs. MusicService exposes three
 * overloads each for GET and POST: JDictionary, a string title, and untyped. _Outcomes runs all
 * six with the same parameters and joins their results into one string. The parameters _status and
 * _body set the echo reply's HTTP code and body. The constructor records the bit's prior state,
 * and Dispose restores it, resets the log and stops the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Base;
using Eldelin.JSONExtensions;
using Xunit;

namespace Eldelin.Tests
{
    public class ServiceProxyBaseTests : IDisposable
    {
        /// <summary>
        /// A service client as its callers write one. The server echoes the parameters it got, so
        /// "status" and "title" come back as sent.
        /// </summary>
        class MusicService : ServiceProxyBase
        {
            /// <summary>
            /// Appended under a lock because OnErrorStatus may run off the test thread; _Outcomes
            /// compares its Count before and after each call.
            /// </summary>
            public readonly List<string> ErrorStatuses = new List<string>();

            /// <summary>
            /// Because the base URL ends in '/', the requests arrive at /lookup and /save, and
            /// "MusicTest/1.0" is the user agent that the GET test expects.
            /// </summary>
            public MusicService(string url) : base("music", url + "/", "MusicTest/1.0")
            {
            }

            public void Lookup(object[] ps, ResultCallback<JDictionary> cb) { GET("lookup", ps, cb); }
            /// <summary>
            /// The selector maps the reply dictionary to its "title". The tests show that this
            /// overload and the untyped one fail with InvalidRemoteData when the reply carries no
            /// status.
            /// </summary>
            public void LookupTitle(object[] ps, ResultCallback<string> cb) { GET("lookup", ps, d => d.GetString("title"), cb); }
            public void Check(object[] ps, ResultCallback cb) { GET("lookup", ps, cb); }
            public void Save(object[] ps, ResultCallback<JDictionary> cb) { POST("save", ps, cb); }
            public void SaveTitle(object[] ps, ResultCallback<string> cb) { POST("save", ps, d => d.GetString("title"), cb); }
            public void SaveCheck(object[] ps, ResultCallback cb) { POST("save", ps, cb); }

            protected override void OnErrorStatus(Status status)
            {
                lock (ErrorStatuses)
                {
                    ErrorStatuses.Add(status);
                }
            }
        }

        /// <summary>
        /// Every log level goes into one queue so that a test can search everything logged, for
        /// example for the single BODY line.
        /// </summary>
        class CaptureLog : ConcurrentQueue<string>, ILogWriter
        {
            public void WriteDebug(string s) { Enqueue(s); }
            public void WriteTrace(string s) { Enqueue(s); }
            public void WriteInfo(string s) { Enqueue(s); }
            public void WriteWarning(string s) { Enqueue(s); }
            public void WriteError(string s) { Enqueue(s); }
            public void WriteCritical(string s) { Enqueue(s); }
        }

        const string EasyHttpBit = "zalsabex.base.service_proxy_base_uses_easyhttp";

        readonly HttpEchoServer _server = new HttpEchoServer();
        readonly MusicService _service;
        readonly object _savedbit;
        readonly bool _bitwasset;

        public ServiceProxyBaseTests()
        {
            _service = new MusicService(_server.Url);
            // Whether the bit existed, and its old value, are recorded so Dispose can restore that
            // exact state or unset the bit if it was absent.
            _bitwasset = Bits.Get(EasyHttpBit).TryGetObject(out _savedbit);
        }

        public void Dispose()
        {
            TestBits.Set(EasyHttpBit, _savedbit, unset: !_bitwasset);
            Log.Init(null);
            _server.Dispose();
        }

        static T Call<T>(bool easyhttp, Action<Action<T>> start)
        {
            // The transport bit is set before each request so the choice applies to that call, and
            // the call itself is handed to HttpClientTests.Call.
            TestBits.Set(EasyHttpBit, easyhttp);
            return HttpClientTests.Call(start);
        }

        /// <summary>
        /// Each overload, GET then POST: the status, or the title for a typed success, and "!"
        /// when the call reached OnErrorStatus.
        /// </summary>
        static string _Outcomes(bool easyhttp, MusicService s, params object[] ps)
        {
            // The order is fixed, the three GET overloads followed by the three POST ones, to
            // match the comma-separated expectations.
            var calls = new Action<Action<string>>[]
            {
                cb => s.Lookup(ps, r => cb(r.Status)),
                cb => s.LookupTitle(ps, r => cb(r.IsSuccess ? r.Value : r.Status)),
                cb => s.Check(ps, r => cb(r.Status)),
                cb => s.Save(ps, r => cb(r.Status)),
                cb => s.SaveTitle(ps, r => cb(r.IsSuccess ? r.Value : r.Status)),
                cb => s.SaveCheck(ps, r => cb(r.Status)),
            };
            return string.Join(",", calls.Select(call =>
            {
                // Comparing the count before and after each call marks with "!" the calls that
                // reached OnErrorStatus.
                int before = s.ErrorStatuses.Count;
                string got = Call(easyhttp, call);
                return got + (s.ErrorStatuses.Count > before ? "!" : "");
            }));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GetSendsParametersAndReturnsTheJsonReply(bool easyhttp)
        {
            // Parameters are flat name/value pairs, so ("id", 7) becomes id=7 in the query string.
            var r = Call<Result<JDictionary>>(easyhttp, cb => _service.Lookup(new object[] { "id", 7, "status", "Success" }, x => cb(x)));
            Assert.Equal(new object[] { "GET", "/lookup", "id=7&status=Success", "MusicTest/1.0" },
                new[] { r.Value["method"], r.Value["path"], r.Value["query"], ((JDictionary)r.Value["headers"])["user-agent"] });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PostSendsAFormAndLogsItWithThePasswordMasked(bool easyhttp)
        {
            var log = new CaptureLog();
            Log.Init(log);
            // In the form, a space encodes as %20 and an array becomes repeated ids[] entries
            // (%5B%5D) with its null element dropped. The null value of "skip" drops the whole
            // pair.
            var ps = new object[] { "name", "a b", "ids", new object[] { 1, null, 2 }, "skip", null, "password", "s3cret", "status", "Success" };
            var r = Call<Result<JDictionary>>(easyhttp, cb => _service.Save(ps, x => cb(x)));
            Assert.Equal(new object[] { "POST", "/save", "", "name=a%20b&ids%5B%5D=1&ids%5B%5D=2&password=s3cret&status=Success" },
                new[] { r.Value["method"], r.Value["path"], r.Value["query"], r.Value["body"] });
            Assert.StartsWith("application/x-www-form-urlencoded", (string)((JDictionary)r.Value["headers"])["content-type"]);
            // The password reaches the server unmasked, but the logged body replaces it with
            // <<<PASSWORD>>> and is prefixed with the service name.
            Assert.Equal("[music] BODY name=a%20b&ids%5B%5D=1&ids%5B%5D=2&password=<<<PASSWORD>>>&status=Success",
                log.Single(l => l.Contains(" BODY ")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReplyStatusDecidesTheResultAndReachesOnErrorStatus(bool easyhttp)
        {
            // With status Success the typed overloads return the title. With status Banned every
            // call reaches OnErrorStatus, yet the JDictionary overloads still report Success while
            // the others report Banned.
            Assert.Equal("Success,Yellow,Success,Success,Yellow,Success", _Outcomes(easyhttp, _service, "status", "Success", "title", "Yellow"));
            Assert.Empty(_service.ErrorStatuses);

            Assert.Equal("Success!,Banned!,Banned!,Success!,Banned!,Banned!", _Outcomes(easyhttp, _service, "status", "Banned", "title", "Yellow"));
            Assert.Equal(new[] { "Banned" }, _service.ErrorStatuses.Distinct());
            _service.ErrorStatuses.Clear();

            // Without a status only the JDictionary overloads succeed; a reply that is not JSON fails all.
            Assert.Equal("Success,InvalidRemoteData,InvalidRemoteData,Success,InvalidRemoteData,InvalidRemoteData",
                _Outcomes(easyhttp, _service, "title", "Yellow"));
            Assert.Equal(string.Join(",", Enumerable.Repeat("InvalidRemoteData", 6)), _Outcomes(easyhttp, _service, "_body", "not json"));
            // Neither the missing status nor the non-JSON body reaches OnErrorStatus, unlike a
            // status sent by the server.
            Assert.Empty(_service.ErrorStatuses);
        }

        /// <summary>
        /// Code 0 stands for a refused connection (EasyHttp's 999).
        /// </summary>
        [Theory]
        [InlineData(true, 404, "NotFound")]
        [InlineData(false, 404, "NotFound")]
        [InlineData(true, 401, "Unauthorized")]
        [InlineData(false, 401, "Unauthorized")]
        [InlineData(true, 403, "Unauthorized")]
        [InlineData(true, 500, "UnexpectedError")]
        [InlineData(false, 500, "NetworkError")]
        [InlineData(true, 0, "NetworkError")]
        [InlineData(false, 0, "NetworkError")]
        public void HttpFailuresMapToStatuses(bool easyhttp, int code, string expected)
        {
            // Code 0 targets a free port where nothing listens; other codes ask the echo server to
            // reply with that HTTP status.
            var service = code == 0 ? new MusicService("http://127.0.0.1:" + HttpEchoServer.FreePort()) : _service;
            // The mapping depends on the transport: a 500 gives UnexpectedError with EasyHttp but
            // NetworkError without it.
            Assert.Equal(string.Join(",", Enumerable.Repeat(expected, 6)), _Outcomes(easyhttp, service, "_status", code, "status", "Success"));
        }
    }
}
