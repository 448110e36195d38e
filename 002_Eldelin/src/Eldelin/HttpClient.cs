/*
 * Runs asynchronous HTTP GET, POST and multipart GET requests on the thread pool and hands results
 * back through callbacks posted to the CallingThread that started them. Each public entry point
 * builds a request with _CreateRequest, reads the whole body into a ByteBuffer with CopyAsync, and
 * then either posts the buffer to the caller or routes the exception through HandleException,
 * which maps it to a Status. Typed overloads wrap the callback with _MakeConversionCallback so
 * that a converter turns the raw bytes into a Result<T>. GET can consult an IHttpCache, sending a
 * stored ETag as If-None-Match and answering a 304 with the cached bytes. Multipart responses are
 * split on their boundary by HandleMultipartResponses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using Base;

namespace Eldelin {
    public static class HttpClient {
        /// <summary>
        /// Copied onto the ServicePoint of every request that _CreateRequest builds, so a change
        /// takes effect from the next request onward.
        /// </summary>
        public static int ConnectionLimit = 10;

        /// <summary>
        /// Builds the request but does not send it. A null useragent falls back to the shared
        /// external string, and a non-null etag makes the request conditional.
        /// </summary>
        static HttpWebRequest _CreateRequest(
            string url, string method,
            string content_type = null, int? timeout = null,
            string useragent = null, string etag = null) {

            var req = (HttpWebRequest)WebRequest.Create(url);

            req.ContentType = content_type;
            req.Method = method;
            req.UserAgent = useragent ?? UserAgentStrings.ZalsabexExternal;
            req.ServicePoint.ConnectionLimit = ConnectionLimit;
            // An idle connection is dropped after 30000 ms, which is 30 seconds.
            req.ServicePoint.MaxIdleTime = 30000;
            // Without this setting, a POST body would wait for a 100-Continue reply from the
            // server before being sent.
            req.ServicePoint.Expect100Continue = false;
            // Gzip-encoded bodies are inflated before the stream reaches CopyAsync.
            req.AutomaticDecompression = DecompressionMethods.GZip;

            if (etag != null) {
                // A server that still holds this ETag answers with a 304, and GET turns that into
                // its cached content.
                req.Headers["If-None-Match"] = etag;
            }

            if (timeout != null) {
                // The timer is armed on the calling thread and aborts the request after
                // timeout.Value, in whatever unit AddOneShotTimer takes. An abort makes the
                // pending End call throw a WebException with no Response, which HandleException
                // reports as NetworkError. The timer fires whether or not the request has already
                // finished, and the empty catch absorbs anything Abort throws at that point.
                CallingThread.Current.AddOneShotTimer(timeout.Value, () => {
                    try {
                        if (req != null) {
                            req.Abort();
                        }
                    } catch {
                    }
                });
            }

            return req;
        }

        /// <summary>
        /// Invokes cb_result directly on whichever thread calls this overload, instead of posting
        /// it.
        /// </summary>
        public static void HandleException<T>(
            Exception ex, string url, ResultCallback<T> cb_result) {
            HandleException<T>(null, ex, url, cb_result);
        }

        /// <summary>
        /// Reports the failure to HttpFailure, then invokes cb_result once with a Status chosen by
        /// exception type. FormatException gives InvalidRemoteData and IOException gives
        /// NetworkError. A WebException gives NotModified, NotFound or Unauthorized according to
        /// its HTTP status, and NetworkError otherwise. Any other exception gives UnexpectedError.
        /// </summary>
        public static void HandleException<T>(
            CallingThread cx, Exception ex, string url, ResultCallback<T> cb_result) {

            HttpFailure.Notify(url, ex);

            if (cx != null) {
                // When a CallingThread is given, the callback is rewrapped so the result runs on
                // that thread rather than on the I/O thread that caught the error.
                var orig = cb_result;
                cb_result = r => {
                    cx.Post(() => {
                        orig(r);
                    });
                };
            }

            if (ex is FormatException) {
                Log.WriteWarning(
                    "Error in web request {0}: {1}", url, Status.InvalidRemoteData);
                cb_result(new Result<T>(Status.InvalidRemoteData, ex.Message));
            }
            else if (ex is IOException) {
                Log.WriteWarning("Error in web request {0}: {1} ({2})",
                        url, Status.NetworkError, ex.Message);
                cb_result(new Result<T>(Status.NetworkError, ex.Message));
            }
            else if (ex is WebException) {
                var web_ex = (WebException)ex;

                // Response is null for failures that produced no HTTP reply, such as name
                // resolution errors, timeouts and aborts, so those fall through to NetworkError.
                if (web_ex.Response != null &&
                    ((HttpWebResponse)web_ex.Response).StatusCode ==
                    HttpStatusCode.NotModified) {
                    // NotModified, NotFound and Unauthorized count as expected outcomes and are
                    // not logged.
                    cb_result(new Result<T>(Status.NotModified));
                }
                else if (
                    web_ex.Response != null &&
                    ((HttpWebResponse)web_ex.Response).StatusCode ==
                    HttpStatusCode.NotFound) {
                    cb_result(new Result<T>(Status.NotFound));
                }
                else if (
                    web_ex.Response != null &&
                    ((HttpWebResponse)web_ex.Response).StatusCode ==
                    HttpStatusCode.Unauthorized) {
                    cb_result(new Result<T>(Status.Unauthorized));
                }
                else {
                    Log.WriteWarning("Error in web request {0}: {1} ({2})",
                        url, Status.NetworkError, ex.Message);
                    cb_result(new Result<T>(Status.NetworkError, ex.Message));
                }

                // The error response holds a connection until it is closed.
                if (web_ex.Response != null) {
                    web_ex.Response.Close();
                }
            }
            else {
                // For unexpected exception types, the whole exception is logged, including its
                // stack trace, not just its message.
                Log.WriteWarning("Error in web request {0}: {1} ({2})",
                    url, Status.UnexpectedError,
                    ex);
                cb_result(new Result<T>(Status.UnexpectedError, ex.Message));
            }
        }

        /// <summary>
        /// Adapts a callback for Result&lt;T&gt; into a callback for Result&lt;F&gt;. On success,
        /// conv maps the value, and an exception thrown by conv becomes InvalidRemoteData. A failed
        /// result is rewrapped with new Result&lt;T&gt;(result) without calling conv.
        /// </summary>
        public static ResultCallback<F> _MakeConversionCallback<F, T>(
            Func<F, Result<T>> conv, ResultCallback<T> cb_result) {

            return result => {
                if (result.IsSuccess) {
                    Result<T> r;
                    try {
                        r = conv(result.Value);
                    }
                    catch (Exception e) {
                        // Only conv is guarded here. An exception thrown by cb_result(r) below
                        // escapes to whoever invoked this callback.
                        Log.WriteWarning("While processing HTTP response: " + e);
                        cb_result(
                            new Result<T>(Status.InvalidRemoteData, e.Message));
                        return;
                    }

                    cb_result(r);
                }
                else {
                    cb_result(new Result<T>(result));
                }
            };
        }

        /// <summary>
        /// Typed GET: the bytes from the untyped GET pass through conv before cb_result sees them,
        /// and the cache still stores the raw bytes.
        /// </summary>
        public static void GET<T>(
                           string url, Func<ByteBuffer, Result<T>> conv,
                           ResultCallback<T> cb_result,
                           int? timeout = null, string useragent = null,
                           IHttpCache cache = null, string authorization = null,
                           DateTime? date = null) {

            GET(url, _MakeConversionCallback(conv, cb_result),
                timeout, useragent, cache, authorization, date);
        }

        /// <summary>
        /// Typed GETMULTIPART: conv receives the list of part bodies. This path has no cache
        /// parameter.
        /// </summary>
        public static void GETMULTIPART<T>(
                           string url,
                           Func<IList<ByteBuffer>, Result<T>> conv,
                           ResultCallback<T> cb_result, int? timeout = null,
                           string useragent = null, string authorization = null,
                           DateTime? date = null) {

            GETMULTIPART(
                url, _MakeConversionCallback(conv, cb_result), timeout,
                useragent, authorization, date);
        }

        /// <summary>
        /// Moves index past a run of header lines that begin with "Content-", then past any CR and
        /// LF bytes, leaving it at the start of a part body. A header line counts as ended once
        /// both a CR and an LF have been seen, in either order. Example: at "Content-Type:
        /// x\r\n\r\nabc", the prefix matches and the scan stops after the first \r\n. The next byte
        /// is \r, which ends the header run, and the final loop skips \r\n, leaving index on 'a'. A
        /// header line that does not start with "Content-" stays in the body.
        /// </summary>
        static void _AdvancePastHeaders(ByteBuffer bytes, ref int index) {
            byte[] ContentPrefixBytes = UTF8Encoding.UTF8.GetBytes("Content-");
            int ContentPrefixLength = ContentPrefixBytes.Length;
            int headerstart = index;
            int length = bytes.Length;

            bool notdone = true;
            while (notdone) {
                // Compares the bytes at headerstart with the prefix. Running off the end of the
                // buffer also ends the header scan.
                for (var i = 0; i < ContentPrefixLength && notdone; i++)
                    if (i + headerstart >= length ||
                        bytes.Data[i + headerstart] != ContentPrefixBytes[i])
                        notdone = false;
                if (notdone) {
                    index += ContentPrefixLength;
                    bool foundcr = false;
                    bool foundlf = false;
                    // Consumes the rest of the header line, including its CR and LF.
                    while ((!foundlf || !foundcr) && index < length) {
                        if (bytes.Data[index] == '\n')
                            foundlf = true;
                        else if (bytes.Data[index] == '\r')
                            foundcr = true;
                        index++;
                    }
                }
                headerstart = index;
            }

            while (index < length &&
                   (bytes.Data[index] == '\n' || bytes.Data[index] == '\r'))
                index++;
        }

        /// <summary>
        /// The work runs on a pool thread, and every outcome, success or error, is delivered with
        /// cx.Post, so cb_result runs on the thread that called GET.
        /// </summary>
        public static void GET(string url, ResultCallback<ByteBuffer> cb_result,
                               int? timeout = null, string useragent = null,
                               IHttpCache cache = null, string authorization = null,
                               DateTime? date = null) {
            CallingThread.Current.DoThreadPoolWork(cx => {
                ByteBuffer cached_content = null;
                string etag = null;
                // A cache hit without an ETag is served at once, with no network request. A hit
                // with an ETag is revalidated, and cached_content is kept in case the server
                // answers 304.
                if (cache != null &&
                    cache.TryGetCachedRequest(url, out etag, out cached_content))
                {
                    if (etag == null) {
                        cx.Post(() => {
                            cb_result(cached_content);
                        });
                        return;
                    }
                }

                // etag is null on a cache miss, so If-None-Match is sent only for a cache hit that
                // has an ETag.
                var req = _CreateRequest(url, "GET", timeout: timeout,
                    useragent: useragent, etag: etag);

                if (authorization != null) {
                    req.Headers.Add("Authorization", authorization);
                }

                if (date != null) {
                    req.Date = date.Value;
                }

                try {
                    req.BeginGetResponse(resp_ar => {
                        try {
                            WebResponse response = req.EndGetResponse(resp_ar);

                            Stream stream = response.GetResponseStream();
                            // etag and max_age are read from the new response; the new etag
                            // overwrites the value that was sent with the request.
                            HttpUtils.GetETag(response, out etag);
                            TimeSpan? max_age;
                            HttpUtils.GetCacheControlExpiration(response, out max_age);
                            CopyAsync(stream, (ex, to) => {
                                try {
                                    if (ex != null) {
                                        HandleException(
                                            cx, ex, url, cb_result);
                                    }
                                    else {
                                        // The body is stored only when the response yielded an
                                        // ETag or a max_age. A response with neither is never
                                        // cached.
                                        if (cache != null &&
                                            (etag != null || max_age != null)) {
                                            cache.PutCachedRequest(
                                                url, etag, max_age, to);
                                        }

                                        cx.Post(() => {
                                            cb_result(to);
                                        });
                                    }
                                }
                                finally {
                                    // Closing in the finally block releases the connection after
                                    // both a successful read and a failed one.
                                    response.Close();
                                    stream.Close();
                                }
                            });
                        }
                        catch (WebException wex) {
                            // A 304 is expected only when a cached ETag was sent. In that case the
                            // cached bytes are returned and the error response is closed to free
                            // its connection. Without a cache, a 304 goes to HandleException,
                            // which reports NotModified.
                            if (cache != null && wex.Response != null &&
                                ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.NotModified) {
                                wex.Response.Close();
                                cx.Post(() => {
                                    cb_result(cached_content);
                                });
                            }
                            else {
                                HandleException(cx, wex, url, cb_result);
                            }
                        }
                        catch (Exception ex) {
                            HandleException(cx, ex, url, cb_result);
                        }
                    }, null);
                }
                catch (Exception e) {
                    // Catches exceptions thrown while starting the asynchronous request, as
                    // opposed to those raised later in the response callback.
                    HandleException(cx, e, url, cb_result);
                }
            });
        }

        /// <summary>
        /// Typed POST: conv turns the response body into T.
        /// </summary>
        public static void POST<T>(string url, ByteBuffer request_data,
                                   Func<ByteBuffer, Result<T>> conv,
                                   ResultCallback<T> cb_result,
                                   int? timeout = null, string content_type = null,
                                   string useragent = null, string authorization = null,
                                   DateTime? date = null) {
            POST(url, request_data, _MakeConversionCallback(conv, cb_result),
                timeout, content_type, useragent, authorization, date);
        }

        /// <summary>
        /// Sends request_data as the body and delivers the response body to cb_result on the
        /// calling thread. Unlike GET, it uses no cache and no ETag.
        /// </summary>
        public static void POST(string url, ByteBuffer request_data,
                                ResultCallback<ByteBuffer> cb_result,
                                int? timeout = null, string content_type = null,
                                string useragent = null, string authorization = null,
                                DateTime? date = null) {
            // Takes a reference before the pool work starts, so the buffer stays valid after POST
            // returns. The matching Release follows the write below.
            request_data.Retain();

            CallingThread.Current.DoThreadPoolWork(cx => {
                var req = _CreateRequest(url, "POST", content_type, timeout,
                    useragent);

                if (authorization != null) {
                    req.Headers.Add("Authorization", authorization);
                }

                if (date != null) {
                    req.Date = date.Value;
                }

                try {
                    req.BeginGetRequestStream(req_ar => {
                        try {
                            using (var stream = req.EndGetRequestStream(req_ar)) {
                                // The whole body is written and the stream disposed before the
                                // response is requested.
                                stream.Write(request_data.Data, 0, request_data.Length);
                                request_data.Release();
                            }

                            req.BeginGetResponse(resp_ar => {
                                try {
                                    WebResponse response = req.EndGetResponse(resp_ar);

                                    Stream stream = response.GetResponseStream();
                                    CopyAsync(stream, (ex, to) => {
                                        try {
                                            if (ex != null) {
                                                HandleException(
                                                    cx, ex, url, cb_result);
                                            }
                                            else {
                                                Log.WriteTrace(
                                            "Successful POST response from {0}", url);
                                                cx.Post(() => {
                                                    cb_result(to);
                                                });
                                            }
                                        }
                                        finally {
                                            response.Close();
                                            stream.Close();
                                        }
                                    });
                                }
                                catch (Exception e) {
                                    HandleException(cx, e, url, cb_result);
                                }
                            }, null);
                        }
                        catch (Exception ex) {
                            HandleException(cx, ex, url, cb_result);
                        }
                    }, null);
                }
                catch (Exception e) {
                    HandleException(cx, e, url, cb_result);
                }
            });
        }

        /// <summary>
        /// Splits data into part bodies at each "--" + boundary marker and posts the list to
        /// cb_result on cx. Bytes before the first marker become a part if they are not empty.
        /// After each marker, two line-break bytes are skipped, and then the Content- headers and
        /// the blank line are skipped by _AdvancePastHeaders. A marker followed by "--" ends the
        /// scan, and without one the bytes after the last marker are not added. Example: with
        /// boundary b and data "--b\r\nContent-Type: x\r\n\r\nhi\r\n--b--", the single part is
        /// "hi\r\n", keeping the line break before the closing marker.
        /// </summary>
        public static void HandleMultipartResponses(
                                 CallingThread cx, ByteBuffer data, string boundary,
                                 ResultCallback<IList<ByteBuffer>> cb_result) {

            var parts = new List<ByteBuffer>();

            byte[] BoundaryMatchString =
                UTF8Encoding.UTF8.GetBytes("--" + boundary);
            int BoundaryMatchStringLength = BoundaryMatchString.Length;
            int bufferstartindex = 0;
            int bufferendindex = 0;
            int datalength = data.Length;
            int databufferindex = 0;
            int matchindex = 0;
            int rewind_index;
            // At each position, the loop tries to match the whole marker. On a mismatch it
            // restarts one byte after where that attempt began.
            while (databufferindex < datalength) {
                rewind_index = databufferindex;
                bufferendindex = databufferindex;
                while (matchindex < BoundaryMatchStringLength &&
                       databufferindex < datalength &&
                       data.Data[databufferindex] == BoundaryMatchString[matchindex]) {
                    ++matchindex;
                    ++databufferindex;
                }

                // found a boundary
                if (matchindex == BoundaryMatchStringLength)
                {
                    // Create a ByteBuffer & save data so far
                    if (bufferstartindex != bufferendindex)
                    {
                        var size = bufferendindex - bufferstartindex;
                        // Each part is copied into its own new buffer; the list holds no
                        // references into data.
                        var buff = ByteBuffer.Get(size, false);
                        Buffer.BlockCopy(data.Data, bufferstartindex, buff.Data, 0, size);
                        parts.Add(buff);
                    }

                    // Might have found the end of the multipart
                    if (databufferindex + 1 < datalength &&
                        data.Data[databufferindex] == '-' &&
                        data.Data[databufferindex + 1] == '-')
                        break;

                    // Expects a two-byte line break after the marker. The index may pass
                    // datalength here, in which case _AdvancePastHeaders and the loop condition
                    // both stop.
                    databufferindex += 2; // eat Line feed and Carriage return

                    _AdvancePastHeaders(data, ref databufferindex);

                    // found the beginning of a multipart
                    bufferstartindex = databufferindex;
                }
                else
                {
                    databufferindex = rewind_index + 1;
                }
                matchindex = 0;
            }

            cx.Post(() => {
                cb_result(parts);
            });
        }

        /// <summary>
        /// Untyped multipart GET. It always yields a list of buffers, holding the whole body as its
        /// one element when the response is not multipart.
        /// </summary>
        public static void GETMULTIPART(
                           string url, ResultCallback<IList<ByteBuffer>> cb_result,
                           int? timeout = null, string useragent = null,
                           string authorization = null, DateTime? date = null) {
            CallingThread.Current.DoThreadPoolWork(cx => {
                var req = _CreateRequest(url, "GET", timeout: timeout,
                    useragent: useragent);

                if (authorization != null) {
                    req.Headers.Add("Authorization", authorization);
                }

                if (date != null) {
                    req.Date = date.Value;
                }

                try {
                    req.BeginGetResponse(resp_ar => {
                        try {
                            WebResponse response = req.EndGetResponse(resp_ar);

                            Stream stream = response.GetResponseStream();
                            CopyAsync(stream, (ex, to) => {
                                try {
                                    if (ex != null) {
                                        HandleException(
                                            cx, ex, url, cb_result);
                                    }
                                    else {
                                        // ContentType is matched by substring, so any content type
                                        // containing "multipart" is split.
                                        if (response.ContentType.Contains("multipart"))
                                        {
                                            var boundaryindex = response.ContentType.IndexOf("boundary=");
                                            if (boundaryindex == -1) {
                                                // A multipart type without a boundary parameter
                                                // takes the FormatException branch, which reports
                                                // InvalidRemoteData.
                                                HandleException(cx, new FormatException(),
                                                                url, cb_result);
                                                return;
                                            }
                                            // 9 is the length of "boundary="; the boundary ends at
                                            // the next parameter, without its quotes.
                                            var boundary = response.ContentType.Substring(boundaryindex + 9).Split(';')[0].Trim().Trim('"');
                                            HandleMultipartResponses(cx, to, boundary, cb_result);
                                        }
                                        else {
                                            cx.Post(() => {
                                                cb_result(
                                                    new List<ByteBuffer> { to });
                                            });
                                        }
                                    }
                                }
                                finally {
                                    response.Close();
                                    stream.Close();
                                }
                            });
                        }
                        catch (Exception e) {
                            HandleException(cx, e, url, cb_result);
                        }
                    }, null);
                }
                catch (Exception e) {
                    HandleException(cx, e, url, cb_result);
                }
            });
        }

        /// <summary>
        /// Reads the stream to its end into a pooled ByteBuffer and calls cb_done once, with either
        /// the filled buffer (its Length set to the number of bytes read) or the exception and
        /// null. Each read asks for 4096 bytes. Before the next read, the buffer doubles whenever
        /// fewer than 4096 bytes remain after pos, so a read always fits. Example: with a buffer
        /// Length of 4096, a first read of 100 bytes leaves 3996 free, so the buffer grows to 8192
        /// and the next read goes in at offset 100.
        /// </summary>
        public static void CopyAsync(Stream from,
                                     Action<Exception, ByteBuffer> cb_done) {
            var to = ByteBuffer.Get(4096, false);
            int pos = 0;
            AsyncCallback cb = null;
            cb = ar => {
                int bytes_read = -1;
                try {
                    bytes_read = from.EndRead(ar);
                    if (bytes_read > 0) {
                        pos += bytes_read;
                        if (to.Length - pos < 4096) {
                            var new_bytes = ByteBuffer.Get(to.Length*2, false);
                            to.Data.CopyTo(new_bytes.Data, 0);
                            // The old buffer goes back through Release once its bytes have been
                            // copied into the larger one.
                            to.Release();
                            to = new_bytes;
                        }

                        // The next read is chained from inside the callback, and the chain ends
                        // when a read returns 0 at the end of the stream.
                        from.BeginRead(to.Data, pos, 4096, cb, null);
                    }
                }
                catch (Exception e) {
                    cb_done(e, null);
                    return;
                }

                // The exception path has already returned, so reaching this point with 0 means end
                // of stream and completes the copy.
                if (bytes_read == 0) {
                    to.Length = pos;
                    cb_done(null, to);
                }
            };

            try {
                from.BeginRead(to.Data, pos, 4096, cb, null);
            }
            catch (Exception e) {
                cb_done(e, null);
            }
        }

        /// <summary>
        /// A leading "?" is dropped. A repeated key keeps its last value, and values are not
        /// URL-decoded. A part without "=" is a key with an empty value; empty parts are skipped.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(string query) {
            var values = new Dictionary<string, string>();
            // StartsWith is called on query directly, so a null query throws here.
            if (query.StartsWith("?")) {
                query = query.Substring(1);
            }

            foreach (var part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                // Splits at the first "=" only, so "a=b=c" gives key a with the value b=c.
                var pair = part.Split(new[] { '=' }, 2);
                values[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            return values;
        }
    }
}
