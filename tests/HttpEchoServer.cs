/*
 * Serves HTTP on a loopback port from FreePort. The constructor starts _Loop in the background,
 * which accepts requests while the listener is running and hands each one to _Answer on its own
 * task, so a delayed reply does not hold up others. _Answer records each request in Requests
 * before acting on its controls, so tests can count requests even when the reply is delayed,
 * redirected or 304. Dispose closes the listener, which makes the pending accept throw and ends
 * the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;

namespace Eldelin.Tests
{
    /// <summary>
    /// HTTP server on a free loopback port that answers from what it is sent. Parameters (query and
    /// url-encoded form) starting with "_" steer the reply: _status, _delay (ms), _redirect,
    /// _etag (304 when If-None-Match matches), _maxage, _ct and _body (a raw reply). Otherwise it
    /// replies with JSON: n (request number), method, path, query, body, headers (lowercase names)
    /// and every other parameter.
    /// </summary>
    sealed class HttpEchoServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Answers run concurrently, so this is incremented with Interlocked. The first request
        /// gets n = 1.
        /// </summary>
        int _count;

        public HttpEchoServer()
        {
            Url = "http://127.0.0.1:" + FreePort();
            // HttpListener prefixes must end with "/".
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(_Loop);
        }

        public string Url { get; private set; }

        public ConcurrentQueue<JDictionary> Requests { get; } = new ConcurrentQueue<JDictionary>();

        // A loopback port nobody listens on: connecting to it is refused.
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. After Stop, nothing listens there until
            // something binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        async Task _Loop()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var cx = await _listener.GetContextAsync();
                    // The task is discarded so the loop goes straight back to accepting.
                    _ = Task.Run(() => _Answer(cx.Request, cx.Response));
                }
                catch
                {
                    // Any failure of the accept, such as the listener being closed by Dispose,
                    // ends the loop.
                    return;
                }
            }
        }

        async Task _Answer(HttpListenerRequest req, HttpListenerResponse res)
        {
            try
            {
                string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                var headers = new JDictionary();
                foreach (string name in req.Headers.AllKeys)
                {
                    // Lowercasing lets tests look up names such as "if-none-match" regardless of
                    // how the client spelled them.
                    headers[name.ToLowerInvariant()] = req.Headers[name];
                }
                var echo = new JDictionary
                {
                    { "n", Interlocked.Increment(ref _count) }, { "method", req.HttpMethod }, { "path", req.Url.AbsolutePath },
                    { "query", req.Url.Query.TrimStart('?') }, { "body", body }, { "headers", headers },
                };
                var ps = global::System.Web.HttpUtility.ParseQueryString(req.Url.Query);
                // Form fields are read only for url-encoded bodies. A name in both the query and
                // the body ends up with its values comma-joined in ps[name].
                if ((req.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                {
                    ps.Add(global::System.Web.HttpUtility.ParseQueryString(body));
                }
                var control = new Dictionary<string, string>();
                foreach (string name in ps.AllKeys)
                {
                    // Underscore names steer the reply and are left out of the echo.
                    if (name.StartsWith("_"))
                    {
                        control[name] = ps[name];
                    }
                    else
                    {
                        echo[name] = ps[name];
                    }
                }
                // The request is enqueued before any delay, so one the client times out on is
                // still counted.
                Requests.Enqueue(echo);

                string v;
                if (control.TryGetValue("_delay", out v))
                {
                    await Task.Delay(int.Parse(v));
                }
                // Precedence is _redirect first, then a matching _etag, then the normal reply.
                if (control.TryGetValue("_redirect", out v))
                {
                    res.Redirect(v);
                }
                else if (control.TryGetValue("_etag", out v) && req.Headers["If-None-Match"] == v)
                {
                    res.StatusCode = 304;
                }
                else
                {
                    // v still holds the _etag value from the failed match (null when absent), so
                    // an unmatched ETag is sent back as the ETag header.
                    if (v != null)
                    {
                        res.AddHeader("ETag", v);
                    }
                    if (control.TryGetValue("_maxage", out v))
                    {
                        res.AddHeader("Cache-Control", "max-age=" + v);
                    }
                    // _status applies only to this normal-reply branch.
                    res.StatusCode = control.TryGetValue("_status", out v) ? int.Parse(v) : 200;
                    res.ContentType = control.TryGetValue("_ct", out v) ? v : "application/json";
                    byte[] bytes = Encoding.UTF8.GetBytes(control.TryGetValue("_body", out v) ? v : JSON.JsonEncode(echo));
                    res.OutputStream.Write(bytes, 0, bytes.Length);
                }
                // For a redirect or a 304 the response is closed with no body written.
                res.Close();
            }
            catch
            {
                // The client gave up (a timeout) or the server was disposed.
            }
        }

        public void Dispose()
        {
            // Closing the listener clears IsListening and fails the pending GetContextAsync.
            _listener.Close();
        }
    }
}
