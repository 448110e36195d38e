/*
 * A base class for clients of a JSON web service: derived classes call the protected GET and POST
 * helpers with an endpoint and a flat name/value parameter list, and receive results through
 * callbacks. The parameters are encoded as a URL query string. GET sends them as the query and
 * POST sends them as a form-encoded body, through EasyHttp or HttpClient depending on a flag read
 * on each request. Responses are decoded as UTF-8 JSON into a JDictionary. HTTP failures and parse
 * errors become Status values, and a "status" field other than success is passed to the
 * overridable OnErrorStatus. Typed overloads then either run a caller-supplied parser or reduce
 * the reply to a plain Result.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

using Base;
using Eldelin.JSONExtensions;

namespace Eldelin
{
    public class ServiceProxyBase
    {
        public ServiceProxyBase(string servicename, string baseurl, string useragent)
        {
            _servicename = servicename;
            // Trailing slashes are removed because URLs are built as base + "/" + endpoint; e.g.
            // bases ending "/api/" and "/api" both give ".../api/users".
            _baseurl     = baseurl.TrimEnd('/');
            _useragent   = useragent;
        }

        /// <summary>
        /// Maps an EasyHttp response to exactly one callback call. Only a 200 response has its body
        /// read and parsed; other codes become fixed statuses without parsing.
        /// </summary>
        private async Task HandleEasyHttpResponse(string url, HttpResult hres, ResultCallback<JDictionary> cb_result)
        {
            if (hres.StatusCode == 200) {
                ByteBuffer bs;

                // Any failure reading the body is reported as NetworkError, whatever its cause.
                try {
                    bs = await hres.GetByteBufferAsync(CancellationToken.None);
                } catch {
                    cb_result(Status.NetworkError);
                    return;
                }

                Result<JDictionary> result;

                // _ParseJSON catches its own errors and returns a failed Result, so this catch
                // covers only anything else thrown there.
                try {
                    result = _ParseJSON(bs);
                } catch (Exception e) {
                    cb_result(new Result<JDictionary>(Status.InvalidRemoteData, e.Message));
                    return;
                }

                // The callback still receives the full result when its status is not success;
                // OnErrorStatus is only notified.
                if (result.IsSuccess) {
                    var status = result.Value.GetOptString("status");
                    if (status != null && status != Status.Success) {
                        OnErrorStatus((Status)status);
                    }
                }
                cb_result(result);

            } else if (hres.StatusCode == 404) {
                cb_result(Status.NotFound);
            } else if (hres.StatusCode == 401 || hres.StatusCode == 403) {
                cb_result(Status.Unauthorized);
            } else if (hres.StatusCode == 999) {
                cb_result(Status.NetworkError);
            } else if (hres.StatusCode == 998) {
                cb_result(Status.NetworkTimeout);
            } else {
                // Any other code logs the response body as a warning and reports UnexpectedError.
                Log.WriteWarning(string.Format("[{0}] Error in web request {1} ({2}): {3}", _servicename, url, hres.StatusCode, await hres.GetStringAsync()));
                cb_result(Status.UnexpectedError);
            }
        }

        /// <summary>
        /// Because this is async void, the method returns to the caller before the request
        /// completes, and the result arrives only through cb_result.
        /// </summary>
        protected async void GET(string endpoint, object[] ps, ResultCallback<JDictionary> cb_result)
        {
            string qsp    = _MakeQueryString(ps);
            // The "?" is added only when there are parameters, e.g. endpoint "users" with
            // Params("id", 5) gives base + "/users?id=5" (after encoding).
            string url    = _baseurl + "/" + endpoint + (qsp == "" ? "" : "?" + qsp);
            Log.WriteTrace("[{0}] GET {1}", _servicename, url);

            // The flag is read on each call with a default of true, so a change takes effect on
            // the next request.
            if (_bit_use_easyhttp.GetBool(true)) {
                // The response is disposed only after HandleEasyHttpResponse has finished reading
                // it.
                using (var hres = await EasyHttp.GetAsync(new EasyHttp.Params() { Url = url, UserAgent = _useragent }, CancellationToken.None)) {
                    await HandleEasyHttpResponse(url, hres, cb_result);
                }
            } else {
                // This branch repeats the status check from HandleEasyHttpResponse but leaves the
                // mapping of HTTP statuses to HttpClient.
                HttpClient.GET(url,
                                bs => _ParseJSON(bs),
                                result => {
                                    if (result.IsSuccess) {
                                        var status = result.Value.GetOptString("status");
                                        if (status != null && status != Status.Success) {
                                            OnErrorStatus((Status)status);
                                        }
                                    }
                                    cb_result(result);
                                },
                                useragent: _useragent);
            }
        }

        protected async void POST(string endpoint, object[] ps, ResultCallback<JDictionary> cb_result)
        {
            string url    = _baseurl + "/" + endpoint;
            // POST sends the encoded parameters as the body, not in the URL.
            string qsp    = _MakeQueryString(ps);
            Log.WriteTrace("[{0}] POST {1}", _servicename, url);
            // The parameters are encoded a second time for the log with any "password" value
            // masked; the body actually sent, qsp, is not masked.
            Log.WriteTrace("[{0}] BODY {1}", _servicename, _MakeQueryString(ps, forlog: true));

            if (_bit_use_easyhttp.GetBool(true)) {
                using (var hres = await EasyHttp.PostAsync(new EasyHttp.Params() { Url = url, UserAgent = _useragent,
                        Content = EasyHttp.ContentFromString(qsp, "application/x-www-form-urlencoded") }, CancellationToken.None)) {
                    await HandleEasyHttpResponse(url, hres, cb_result);
                }
            } else {
                HttpClient.POST(url,
                           ByteBuffer.Get(Encoding.UTF8.GetBytes(qsp)),
                           bs => _ParseJSON(bs),
                           result => {
                               if (result.IsSuccess) {
                                   var status = result.Value.GetOptString("status");
                                   if (status != null && status != Status.Success) {
                                       OnErrorStatus((Status)status);
                                   }
                               }
                               cb_result(result);
                           },
                           content_type: "application/x-www-form-urlencoded",
                           useragent: _useragent);
            }
        }

        /// <summary>
        /// Built on the untyped GET: a reply whose "status" is success is handed to result_parser,
        /// and otherwise the status becomes a failed Result.
        /// </summary>
        protected void GET<T>(string endpoint, object[] ps, Func<JDictionary, T> result_parser, ResultCallback<T> cb_result)
        {
            GET(endpoint,
                ps,
                result => {
                    if (result.IsSuccess) {
                        Result<T> ret;

                        try {
                            // Any exception from reading the status or from result_parser becomes
                            // InvalidRemoteData with the exception text.
                            string status = result.Value.GetString("status");
                            if (status == Status.Success) {
                                ret = result_parser(result.Value);
                            } else {
                                // The untyped GET has already passed a non-success status to
                                // OnErrorStatus, so overrides see such a status twice per reply.
                                OnErrorStatus(new Status(status));
                                ret = new Result<T>(new Status(status));
                            }
                        } catch (Exception e) {
                            Debug.WriteWarning("[{0}] INVALID REMOTE DATA: {1}", _servicename, e);
                            ret = new Result<T>(Status.InvalidRemoteData, e.ToString());
                        }
                        cb_result(ret);
                    } else {
                        // Transport and parse failures pass through with their original status.
                        cb_result(new Result<T>(result));
                    }
                });
        }

        /// <summary>
        /// The same layering as GET&lt;T&gt;, but sent over POST.
        /// </summary>
        protected void POST<T>(string endpoint, object[] ps, Func<JDictionary, T> result_parser, ResultCallback<T> cb_result)
        {
            POST(endpoint,
                 ps,
                 result => {
                    if (result.IsSuccess) {
                        Result<T> ret;

                        try {
                            // As in GET<T>, an exception here or in result_parser becomes
                            // InvalidRemoteData.
                            string status = result.Value.GetString("status");
                            if (status == Status.Success) {
                                ret = result_parser(result.Value);
                            } else {
                                OnErrorStatus(new Status(status));
                                ret = new Result<T>(new Status(status));
                            }
                        } catch (Exception e) {
                            Debug.WriteWarning("[{0}] INVALID REMOTE DATA: {1}", _servicename, e);
                            ret = new Result<T>(Status.InvalidRemoteData, e.ToString());
                        }
                        cb_result(ret);
                    } else {
                        cb_result(new Result<T>(result));
                    }
                 });
        }

        /// <summary>
        /// For calls where only the outcome matters: the result is the reply's "status" converted
        /// to a Status, whether it is success or not.
        /// </summary>
        protected void GET(string endpoint, object[] ps, ResultCallback cb_result)
        {
            GET(endpoint,
                ps,
                result => {
                    if (result.IsSuccess) {
                        Result ret;

                        try {
                            string status = result.Value.GetString("status");
                                ret = new Result(new Status(status));
                                if (status != Status.Success) {
                                    OnErrorStatus((Status)status);
                                }
                        } catch (Exception e) {
                            ret = new Result(Status.InvalidRemoteData, e.ToString());
                        }
                        cb_result(ret);
                    } else {
                        cb_result(new Result(result));
                    }
                });
        }

        /// <summary>
        /// The POST counterpart of the status-only GET.
        /// </summary>
        protected void POST(string endpoint, object[] ps, ResultCallback cb_result)
        {
            POST(endpoint,
                ps,
                result => {
                    if (result.IsSuccess) {
                        Result ret;

                        try {
                            string status = result.Value.GetString("status");
                            ret = new Result(new Status(status));
                            if (status != Status.Success) {
                                OnErrorStatus((Status)status);
                            }
                        } catch (Exception e) {
                            ret = new Result(Status.InvalidRemoteData, e.ToString());
                        }
                        cb_result(ret);
                    } else {
                        cb_result(new Result(result));
                    }
                });
        }

        /// <summary>
        /// A hook for derived classes that does nothing in the base; it runs on the thread that
        /// delivers the response, before cb_result.
        /// </summary>
        protected virtual void OnErrorStatus(Status status)
        {
        }

        /// <summary>
        /// Decoding failures and casting failures, including a decoded value of another type,
        /// become InvalidRemoteData carrying the exception text.
        /// </summary>
        private Result<JDictionary> _ParseJSON(ByteBuffer bs)
        {
            try {
                var str = Encoding.UTF8.GetString(bs.Data, 0, bs.Length);
                Debug.WriteTrace("[{0}] GOT {1}", _servicename, str);

                var json = (JDictionary)JSON.JsonDecode(str);

                return new Result<JDictionary>(json);
            } catch (Exception e) {
                Debug.WriteWarning("[{0}] ERROR PARSING JSON: {1}", _servicename, e);
                return new Result<JDictionary>(Status.InvalidRemoteData, e.ToString());
            }
        }

        protected object[] EmptyParams {
            get { return Params(); }
        }

        /// <summary>
        /// Lets callers write Params("name", value, ...) as a flat list of names and values that
        /// alternate.
        /// </summary>
        protected object[] Params(params object[] ps)
        {
            return ps;
        }

        /// <summary>
        /// Builds name=value pairs joined by '&amp;', with names and values URL-encoded, and skips
        /// pairs whose value is null. A non-string enumerable value expands to one name[] entry per
        /// non-null element; e.g. Params("a", 1, "ids", new object[] {2, null, 3}) yields a=1, then
        /// ids[]=2 and ids[]=3, each part encoded.
        /// </summary>
        protected string _MakeQueryString(object[] ps, bool forlog = false)
        {
            if (ps.Length == 0) {
                return "";
            }

            // Names and values alternate, so an odd count means a name without a value.
            if (ps.Length % 2 == 1) {
                throw new ArgumentException("parameter list must have even length");
            }

            bool first = true;
            StringBuilder sb = new StringBuilder();

            // Both branches below share this, so the '&' separator goes only between entries.
            Action<string, object> emit = (name, value) => {
                if (first) {
                    first = false;
                } else {
                    sb.Append('&');
                }

                sb.Append(Utils.UrlEncode(name));
                sb.Append('=');
                // Only an entry named exactly "password" is masked, and only in the log form.
                if (name == "password" & forlog) {
                   sb.Append("<<<PASSWORD>>>");
                } else {
                    sb.Append(Utils.UrlEncode(value.ToString()));
                }
            };

            for (int i = 0; i < ps.Length; i += 2) {
                string name  = ps[i]   as string;
                object value = ps[i+1];

                if (name == null) {
                    throw new ArgumentException("parameter name must be a non-null string");
                }

                if (value != null) {
                    var values = value as IEnumerable;
                    // Strings are enumerable too, so they are excluded to keep each one as a
                    // single value.
                    if (!(value is string) && values != null) {
                        string qname = name + "[]";
                        foreach (var v in values) {
                            if (v != null) {
                                emit(qname, v);
                            }
                        }
                    } else {
                        emit(name, value);
                    }
                }
            }

            return sb.ToString();
        }

        readonly string _baseurl;
        readonly string _servicename;
        readonly string _useragent;
        /// <summary>
        /// Looked up once per instance, while its value is read on every request.
        /// </summary>
        Bit _bit_use_easyhttp = Bits.Get("zalsabex.base.service_proxy_base_uses_easyhttp");
    }
}
