/*
 * Sends GET and POST requests through one process-wide HttpClient and turns each outcome into an
 * HttpResult. GetAsync and PostAsync only pick the verb for QueryAsync. QueryAsync builds the URL
 * with _MakeUrl, attaches content made by the ContentFrom helpers along with the user agent,
 * authorization and extra headers, then sends with a per-call timeout. The shared client's own
 * timeout is disabled, so the linked token source made in QueryAsync sets the only deadline.
 * Timeouts and network errors are reported through HttpFailure.Notify and returned as statuses 998
 * and 999 instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
    /// <summary>
    /// Small async HTTP client over one shared HttpClient. It never throws for network trouble:
    /// the result carries status 999 when the network fails and 998 when the request times out.
    /// </summary>
    public static class EasyHttp
    {
        /// <summary>
        /// Both codes lie outside the 1xx to 5xx classes of real HTTP statuses, so callers can tell
        /// them apart from any server reply.
        /// </summary>
        const int NetworkErrorStatus = 999;
        const int TimeOutStatus      = 998;

        public enum HttpMethod
        {
            Get,
            Post,
        }

        public class Params
        {
            public string Url { get; set; }
            /// <summary>
            /// Falls back to EasyHttp.DefaultUserAgent when null.
            /// </summary>
            public string UserAgent { get; set; }
            /// <summary>
            /// Covers the whole request, body included; zero or less waits forever.
            /// </summary>
            public TimeSpan TimeOut { get; set; } = TimeSpan.FromSeconds(100);
            public string Authorization { get; set; }
            public Dictionary<string, string> Headers { get; set; }
            /// <summary>
            /// Added to Url as name=value pairs, escaped.
            /// </summary>
            public Dictionary<string, string> UrlQueryString { get; set; }
            public HttpContent Content { get; set; }
        }

        public class MultiPartFormContent : MultipartFormDataContent
        {
        }

        public static string DefaultUserAgent { get; set; }

        /// <summary>
        /// Created once and reused by every request; proxies are ignored, and gzip or deflate
        /// bodies are decompressed before HttpResult sees them.
        /// </summary>
        static readonly System.Net.Http.HttpClient _client = new System.Net.Http.HttpClient(new SocketsHttpHandler
        {
            UseProxy               = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        })
        {
            // Left infinite so that Params.TimeOut, enforced through the linked token in
            // QueryAsync, is the only deadline and can differ per call.
            Timeout = Timeout.InfiniteTimeSpan,
        };

        public static Task<HttpResult> GetAsync(Params p, CancellationToken canceltoken = default(CancellationToken))
        {
            return QueryAsync(HttpMethod.Get, p, canceltoken);
        }

        public static Task<HttpResult> PostAsync(Params p, CancellationToken canceltoken = default(CancellationToken))
        {
            return QueryAsync(HttpMethod.Post, p, canceltoken);
        }

        /// <summary>
        /// The response body is read in full before the task completes. Cancelling canceltoken
        /// throws OperationCanceledException; everything the network does becomes a status.
        /// </summary>
        public static async Task<HttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken))
        {
            // Built outside the try, so a malformed Url throws UriFormatException to the caller
            // instead of becoming a status.
            var uri = new Uri(_MakeUrl(p.Url, p.UrlQueryString));
            var request = new HttpRequestMessage(method == HttpMethod.Post ? System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Get, uri);
            request.Content = p.Content;

            string useragent = p.UserAgent ?? DefaultUserAgent;
            if (useragent != null)
            {
                request.Headers.TryAddWithoutValidation("User-Agent", useragent);
            }
            if (p.Authorization != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", p.Authorization);
            }
            if (p.Headers != null)
            {
                foreach (var kvp in p.Headers)
                {
                    // Content headers such as Content-Type belong to the content, not the request.
                    if (!request.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value) && request.Content != null)
                    {
                        // When the request collection rejects a name it is tried on the content;
                        // with no content such a header is silently dropped.
                        request.Content.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
                    }
                }
            }

            // The linked source cancels on either the caller's token or the timeout, and the when
            // filter below tells which one fired.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(canceltoken))
            {
                if (p.TimeOut > TimeSpan.Zero)
                {
                    cts.CancelAfter(p.TimeOut);
                }

                try
                {
                    // Non-success statuses such as 404 or 500 do not throw here; they come back as
                    // an ordinary HttpResult.
                    var response = await _client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
                    return new HttpResult(response);
                }
                catch (OperationCanceledException e) when (!canceltoken.IsCancellationRequested)
                {
                    // Reached only while the caller's token is still uncancelled, so CancelAfter
                    // fired; a cancel by the caller skips this filter and propagates.
                    HttpFailure.Notify(uri.ToString(), e);
                    return new HttpResult(TimeOutStatus, uri);
                }
                catch (HttpRequestException e)
                {
                    HttpFailure.Notify(uri.ToString(), e);
                    return new HttpResult(NetworkErrorStatus, uri);
                }
                catch (IOException e)
                {
                    // Failures while reading the body can surface as IOException rather than
                    // HttpRequestException, so both map to 999.
                    HttpFailure.Notify(uri.ToString(), e);
                    return new HttpResult(NetworkErrorStatus, uri);
                }
            }
        }

        /// <summary>
        /// Sent as UTF-8; contenttype defaults to text/plain.
        /// </summary>
        public static HttpContent ContentFromString(string s, string contenttype = null)
        {
            var content = new StringContent(s, Encoding.UTF8);
            if (contenttype != null)
            {
                // Parse throws FormatException for an invalid media type. A type given without a
                // charset gets utf-8 to match the UTF-8 bytes, so application/xml becomes
                // application/xml; charset=utf-8.
                var mediatype = MediaTypeHeaderValue.Parse(contenttype);
                if (mediatype.CharSet == null)
                {
                    mediatype.CharSet = "utf-8";
                }
                content.Headers.ContentType = mediatype;
            }
            return content;
        }

        public static HttpContent ContentFromJSON(JDictionary d)
        {
            // The header becomes application/json; charset=utf-8.
            return new StringContent(JSON.JsonEncode(d), Encoding.UTF8, "application/json");
        }

        public static HttpContent ContentFromPostForm(Dictionary<string, string> form)
        {
            // FormUrlEncodedContent escapes each pair and sets Content-Type to
            // application/x-www-form-urlencoded.
            return new FormUrlEncodedContent(form);
        }

        /// <summary>
        /// Sends the stream from its current position. The stream stays the caller's to dispose.
        /// </summary>
        public static HttpContent ContentFromStream(Stream s)
        {
            var content = new StreamContent(s);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return content;
        }

        /// <summary>
        /// Appends after '?', or after '&amp;' when the URL already has one. For example "/s" with
        /// {q: "a b"} gives "/s?q=a%20b", and "/s?x=1" gives "/s?x=1&amp;q=a%20b"; pair order
        /// follows dictionary enumeration.
        /// </summary>
        static string _MakeUrl(string url, Dictionary<string, string> query)
        {
            if (query == null || query.Count == 0)
            {
                return url;
            }

            var sb = new StringBuilder(url);
            char sep = url.Contains('?') ? '&' : '?';
            foreach (var kvp in query)
            {
                sb.Append(sep);
                sb.Append(Uri.EscapeDataString(kvp.Key));
                sb.Append('=');
                // A null value is written as name= with nothing after it.
                sb.Append(Uri.EscapeDataString(kvp.Value ?? ""));
                sep = '&';
            }
            return sb.ToString();
        }
    }
}
