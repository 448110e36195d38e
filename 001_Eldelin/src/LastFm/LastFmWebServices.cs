/*
 * Calls the last.fm 2.0 web API. _Query signs each call: it adds method, api_key and, once known,
 * the session key sk to the caller's pairs, sorts them, and joins them as name and value. It
 * appends the secret and hashes the result with MD5 into api_sig. The call then goes out as a
 * form-encoded POST body or a GET query string. Login stores the auth.getMobileSession key in
 * SessionKey for later calls. ParseResponse turns a reply into Album and Image objects or a
 * LastFmException.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Eldelin;

namespace Eldelin.LastFm {
    public class UserInfo {
        public string Username;
        public string Name;
        public string ImageUrl;
    }

    public class WebServices {
        public string SessionKey { get; set; }

        const string ROOTURL = "http://ws.audioscrobbler.com/2.0/";
        const string AUTHURL = "https://ws.audioscrobbler.com/2.0/";

        class QueryParameter {
            string name;
            string value;

            public QueryParameter(string name, string value) {
                this.name = name;
                this.value = value;
            }

            public string Name {
                get { return name; }
            }

            public string Value {
                get { return value; }
            }
        }

        /// <summary>
        /// Orders by name, and by value only when names are equal; this is the order the signature
        /// string is built in.
        /// </summary>
        class QueryParameterComparer : IComparer<QueryParameter> {
            public int Compare(QueryParameter x, QueryParameter y) {
                if(x.Name == y.Name) {
                    return string.Compare(x.Value, y.Value);
                } else {
                    return string.Compare(x.Name, y.Name);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and posts the callback back to the thread that called
        /// Login. A null reply, unparsable XML or a missing /lfm/session/key node all report
        /// UnexpectedError; a missing node makes InnerText throw inside the try. On success,
        /// SessionKey is set before the callback is posted.
        /// </summary>
        public void Login(string username, string password, Action<string> cb) {
            var ct = CallingThread.Current;
            ThreadPool.QueueUserWorkItem(delegate {
                var status = Status.Success;
                try {
                    this.Request(AUTHURL, "auth.getMobileSession", new string[] {"username", username, "password", password}, true, delegate(string data) {
                        if(data == null) {
                            Log.WriteError("empty reply while logging into last.fm");
                            ct.Post(delegate {
                                cb(Status.UnexpectedError);
                            });
                        } else {
                            try {
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(data);
                                XmlNode node = doc.SelectSingleNode("/lfm/session/key");
                                this.SessionKey = node.InnerText;
                                ct.Post(delegate {
                                    cb(status);
                                });
                            } catch(Exception e) {
                                Log.WriteError("error logging into last.fm: {0} -- data is {1}", e.ToString(), data);
                                ct.Post(delegate {
                                    cb(Status.UnexpectedError);
                                });
                            }
                        }
                    });
                } catch {
                    // Reached when building or starting the request throws synchronously; the
                    // failure is still posted to the calling thread.
                    ct.Post(delegate {
                        cb(Status.UnexpectedError);
                    });
                }
            });
        }

        /// <summary>
        /// Blocks on the query and its body; a non-200 status throws with the status code and reply
        /// text.
        /// </summary>
        public string Request(string method, IList<string> pairs, bool usepost = true) {
            var result = this._Query(AUTHURL, method, pairs, usepost).Result;
            if(result.StatusCode == 200) {
                return result.GetStringAsync().Result;
            }
            else {
                throw new Exception(string.Format("lastfm failed (HTTP {0}): {1}", result.StatusCode, result.GetStringAsync().Result));
            }
        }

        public void Request(string method, IList<string> pairs, bool usepost, Action<string> cb) {
            Request(AUTHURL, method, pairs, usepost, cb);
        }

        /// <summary>
        /// Unlike Login, the callback runs on whatever thread completes the request. A missing name
        /// gives an empty Username, while a missing large image or real name leaves ImageUrl or
        /// Name null.
        /// </summary>
        public void GetUserInformation(ResultCallback<UserInfo> cb) {
            try {
                Request("user.getInfo", new string[] { }, true, delegate(string data) {
                    if(data == null) {
                        Log.WriteError("empty reply while getting user information from last.fm");
                        cb(Status.UnexpectedError);
                    } else {
                        try {
                            var ret = new UserInfo();
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(data);
                            var node = doc.SelectSingleNode("/lfm/user/image[@size='large']");
                            if (node != null && !string.IsNullOrEmpty(node.InnerText))
                                ret.ImageUrl = node.InnerText;
                            node = doc.SelectSingleNode("/lfm/user/name");
                            if (node != null && !string.IsNullOrEmpty(node.InnerText))
                                ret.Username = node.InnerText;
                            else
                                ret.Username = "";
                            node = doc.SelectSingleNode("/lfm/user/realname");
                            if (node != null && !string.IsNullOrEmpty(node.InnerText))
                                ret.Name = node.InnerText;
                            cb(ret);
                        } catch(Exception e) {
                            Log.WriteError("error getting user information from last.fm: {0} -- data is {1}", e.ToString(), data);
                            cb(Status.UnexpectedError);
                        }
                    }
                });
            } catch {
                cb(Status.UnexpectedError);
            }
        }

	    readonly string _consumerKey = "YOUR_LASTFM_API_KEY";
	    readonly string _consumerSecret = "YOUR_LASTFM_API_SECRET";

        /// <summary>
        /// The callback gets the body on status 200; otherwise the failure is logged and the
        /// callback gets null.
        /// </summary>
        private async void Request(string rooturl, string method, IList<string> pairs, bool usepost, Action<string> cb) {
            var result = await _Query(rooturl, method, pairs, usepost);
            if(result.StatusCode == 200) {
                cb(await result.GetStringAsync());
            } else {
                Log.WriteError(string.Format("error calling last.fm api (HTTP {0}): {1}", result.StatusCode, result.GetStringAsync().Result));
                cb(null);
            }
        }

        /// <summary>
        /// Names and values alternate in pairs, so it needs an even count; an odd count puts
        /// pairs[i+1] out of range. For example, {"username","u","password","p"} with no session
        /// key sorts to api_key, method, password, username. The signed string is then "api_key"
        /// plus the key, "methodauth.getMobileSession", "passwordp", "usernameu" and the secret.
        /// </summary>
        private Task<HttpResult> _Query(string rooturl, string method, IList<string> pairs, bool usepost) {
            var parms = new List<QueryParameter>();
            for(int i = 0; i < pairs.Count; i += 2) {
                parms.Add(new QueryParameter(pairs[i], pairs[i+1]));
            }

            parms.Add(new QueryParameter("method", method));
            parms.Add(new QueryParameter("api_key", _consumerKey));
            if(this.SessionKey != null) {
                parms.Add(new QueryParameter("sk", this.SessionKey));
            }

            parms.Sort(new QueryParameterComparer());

            StringBuilder sb = new StringBuilder();
            foreach(QueryParameter p in parms) {
                sb.AppendFormat("{0}{1}", p.Name, p.Value);
            }
            sb.Append(_consumerSecret);

            var md5 = new MD5CryptoServiceProvider();
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            bytes = md5.ComputeHash(bytes);

            sb = new StringBuilder();
            // Each hash byte becomes two lowercase hex digits, so the 16-byte MD5 gives 32
            // characters.
            foreach(byte b in bytes) {
                sb.Append(b.ToString("x2"));
            }

            // Values are URL-encoded only here, after signing, so the signature covers the raw
            // values. Each parameter is prefixed with &, and api_sig is appended last, outside the
            // signed set.
            StringBuilder query = new StringBuilder();
            foreach(QueryParameter p in parms) {
                query.AppendFormat("&{0}={1}", p.Name, Eldelin.Utils.UrlEncode(p.Value));
            }

            query.AppendFormat("&api_sig={0}", sb.ToString());

            // For POST the same string becomes the request body and the URL carries no query.
            var dest = usepost ? rooturl : rooturl + "?" + query.ToString();
            return EasyHttp.QueryAsync(
                usepost ? EasyHttp.HttpMethod.Post : EasyHttp.HttpMethod.Get,
                new EasyHttp.Params {
                    Url = dest,
                    UserAgent = UserAgentStrings.ZalsabexExternal,
                    TimeOut = TimeSpan.FromSeconds(30),
                    Content = usepost ? EasyHttp.ContentFromString(query.ToString(), "application/x-www-form-urlencoded") : null,
                }
            );
        }

        /// <summary>
        /// Expects a root lfm element. For status="failed", the first error child becomes a
        /// LastFmException, and a missing code attribute converts to 0; with no error child, the
        /// result is null. Otherwise album elements and start elements inside images become list
        /// entries, and other elements are skipped.
        /// </summary>
        public static List<object> ParseResponse(string xml) {
            List<object> list = new List<object>();
            XmlTextReader xr = new XmlTextReader(new StringReader(xml));
            try {
                xr.MoveToContent();
                // This XmlException is caught below like any parse error, so a wrong root yields
                // an empty list; LastFmException is not caught.
                if(!xr.IsStartElement() || xr.Name != "lfm") {
                    throw new XmlException("invalid xml");
                }

                if(xr["status"] == "failed") {
                    xr.Read();
                    while(xr.IsStartElement()) {
                        if(xr.Name == "error") {
                            throw new LastFmException(Convert.ToInt32(xr["code"]), xr.ReadInnerXml().Trim());
                        }
                        xr.Skip();
                    }
                    return null;
                }

                xr.Read();
                while(xr.IsStartElement()) {
                    switch(xr.Name) {
                    case "album":
                        list.Add(new Album(xr));
                        break;
                    case "images":
                        xr.Read();
                        while(xr.IsStartElement()) {
                            list.Add(new Image(xr));
                        }
                        // Consumes the images end tag so the outer loop continues with the next
                        // sibling.
                        xr.Read();
                        break;
                    default:
                        xr.Skip();
                        break;
                    }
                }
                xr.Read();
            } catch(XmlException e) {
                // Malformed XML is logged, and whatever was parsed before the error is returned.
                Debug.WriteError("invalid lastfm xml: " + e);
            }
            return list;
        }
    }

    public class LastFmException : ApplicationException {
        public int ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The message joins the text and the code, for example "Bad key (error 9)"; ErrorCode and
        /// ErrorMessage keep them separate.
        /// </summary>
        public LastFmException(int errcode, string s) : base(s+" (error "+errcode+")") {
            this.ErrorCode = errcode;
            this.ErrorMessage = s;
        }
    }
}
