/*
 * Talks to the Facebook Graph API for one user: it logs in through a device-login flow, then posts
 * text and photos and looks up users. GetCode asks for a user code and a verification address, and
 * PollForAuth checks the login status with that code until an access token comes back. The token
 * lives in a single field, and every later request sends it as an "OAuth" Authorization header.
 * Credentials saves the token and Init restores it, so a caller either restores credentials or
 * runs GetCode then PollForAuth before posting. Each request maps a status of 400 or above to
 * Unauthorized and any other non-200 status to NetworkError, putting the response body in the
 * message.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

using Base;
using static Base.EasyHttp;
using Eldelin.JSONExtensions;

namespace Zalsabex.Facebook
{
	public class Facebook
	{
		const string clienttoken = "YOUR_FACEBOOK_CLIENT_TOKEN";

		const string appid = "YOUR_FACEBOOK_APP_ID";
		
		const string reqCodeUrl = "https://graph.facebook.com/v3.2/device/login";
		const string loginStatusUrl = "https://graph.facebook.com/v3.2/device/login_status";

		const string feedUrl = "https://graph.facebook.com/v3.2/me/feed";
		const string photoUrl = "https://graph.facebook.com/v3.2/me/photos";

		const string userUrlprefix = "https://graph.facebook.com/v3.2/";
		
		/// <summary>
		/// Null until Init or PollForAuth sets it; LoggedIn only tests it for null, not whether the
		/// server still accepts it.
		/// </summary>
		string _accesstoken;

		public Facebook()
		{
		}
	
		/// <summary>
		/// Returns false for null input or when decoding or reading "accesstoken" throws; it makes
		/// no network call.
		/// </summary>
		public bool Init(string creds) {
			if (creds == null)
				return false;

			try {
				var dic = JSON.JsonDecode(creds);
				_accesstoken = dic.GetString("accesstoken");
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// The token is written as a JSON string, or as null when none is set, so Init reads it
		/// back as it was.
		/// </summary>
		public string Credentials { get { return "{ \"accesstoken\": "+JSON.JsonEncode(_accesstoken)+" }"; } }

		public bool LoggedIn { get { return _accesstoken != null; } }

		/// <summary>
		/// Starts device login: the result holds the code the user types and the address where to
		/// type it, plus the poll interval and lifetime that PollForAuth needs.
		/// </summary>
		public async Task<Result<OAuth>> GetCode(CancellationToken canceltoken)
		{
			Log.WriteDebug("[facebook] getcode 1");
			// The request is identified by an app token built as appid|clienttoken, since no user
			// token exists yet at this point.
			var p = new Params() {
				Url = reqCodeUrl,
				Content = ContentFromPostForm(new Dictionary<string, string>(){
					{"access_token", appid+"|"+clienttoken},
					{"scope", "user_posts,"},
				}),
			};

			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Post, p, canceltoken))
			{
				Log.WriteDebug("[facebook] getcode 2");
				if (hres.StatusCode >= 400)
					return new Result<OAuth>(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result<OAuth>(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri, 
					                                                     await hres.GetStringAsync()));

				var ret = new OAuth();
				var dic = await hres.GetJDictionaryAsync();
				// A missing or wrongly typed field makes the whole result InvalidRemoteData rather
				// than a partly filled OAuth.
				try {
					ret.code = dic.GetString("code");
					ret.CodeToEnter = dic.GetString("user_code");
					ret.Url = dic.GetString("verification_uri");
					ret.interval = dic.GetInt("interval");
					ret.expires = dic.GetInt("expires_in");
				}
				catch (Exception e)
				{
					return new Result<OAuth>(Status.InvalidRemoteData, e.ToString());
				}
				return ret;
			}
		}

		public async Task<Result> PollForAuth(OAuth o, CancellationToken canceltoken)
		{
			// Integer division bounds polling by the code's lifetime: expires 420 and interval 5
			// give 84 requests, while expires 7 and interval 5 give 1.
			int numAttempts = o.expires / o.interval;
			
			while (!canceltoken.IsCancellationRequested && numAttempts > 0) {
				var p = new Params() {
					Url = loginStatusUrl,
					Content = ContentFromPostForm(new Dictionary<string, string>(){
						{"access_token", appid+"|"+clienttoken},
						{"code", o.code },
					}),
				};
				
				using (var hres = await EasyHttp.QueryAsync(HttpMethod.Post, p, canceltoken))
				{
					// Non-200 answers and bodies without access_token are not treated as errors;
					// they mean the user has not finished, so the loop waits and asks again.
					if (hres.StatusCode == 200) {
						var dic = await hres.GetJDictionaryAsync();
						
						try {
							// The field is overwritten by every 200 answer and stays null while
							// the login is still pending.
							_accesstoken = dic.GetOptString("access_token");
							if (_accesstoken != null)
								return Status.Success;
						}
						catch {
						}
					}
				}
				// interval is in seconds and Task.Delay takes milliseconds, hence the factor 1000.
				await Task.Delay(o.interval * 1000, canceltoken);
				numAttempts--;
			}
			// Using up all attempts without getting a token ends in a Timeout status.
			if (canceltoken.IsCancellationRequested)
				return Status.Canceled;
			else
				return new Status("Timeout");
		}

		/// <summary>
		/// Sends the message as a form field to the logged-in user's feed; on success the response
		/// body is not read.
		/// </summary>
		public async Task<Result> PostToFeed(string message, CancellationToken canceltoken)
		{
			var p = new Params() {
				Url = feedUrl,
				Authorization = "OAuth "+_accesstoken,
				Content = ContentFromPostForm(new Dictionary<string, string>(){
					{"message", message },
				}),
			};
			
			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Post, p, canceltoken))
			{
				if (hres.StatusCode >= 400)
					return new Result<OAuth>(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri, 
					                                                     await hres.GetStringAsync()));
				return Status.Success;
			}
		}

		/// <summary>
		/// redirect=false asks for a JSON answer instead of a redirect to the image, so the address
		/// is read from data.url.
		/// </summary>
		public async Task<Result<string>> LookupUserProfilePhoto(string userid, CancellationToken canceltoken)
		{
			var p = new Params() {
				Url = userUrlprefix+userid+"/picture",
				Authorization = "OAuth "+_accesstoken,
				UrlQueryString = new Dictionary<string, string> () {
					{ "redirect", "false" },
				},
			};
			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Get, p, canceltoken))
			{
				if (hres.StatusCode >= 400)
					return new Result<string>(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result<string>(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri, 
					                                                     await hres.GetStringAsync()));

				var dic = await hres.GetJDictionaryAsync();
				return dic.GetObject("data").GetString("url");
			}
		}

		/// <summary>
		/// Returns the raw JSON for a user id, a user name or "me", without checking any field.
		/// </summary>
		public async Task<Result<JDictionary>> LookupUser(string userid_or_username_or_me, CancellationToken canceltoken)
		{
			var p = new Params() {
				Url = userUrlprefix+userid_or_username_or_me,
				Authorization = "OAuth "+_accesstoken,
			};
			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Get, p, canceltoken))
			{
				if (hres.StatusCode >= 400)
					return new Result<JDictionary>(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result<JDictionary>(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri, 
					                                                     await hres.GetStringAsync()));

				return await hres.GetJDictionaryAsync();
			}
		}

		public async Task<Result<JDictionary>> PostPhoto(byte[] buf, string caption, CancellationToken canceltoken)
		{
			// The await sits inside the using block, so the stream stays open until the upload has
			// finished and is disposed only afterwards.
			using (var ms = new MemoryStream(buf)) {
				return await PostPhoto(ms, caption, canceltoken);
			}
		}

		public async Task<Result<JDictionary>> PostPhoto(string path, string caption, CancellationToken canceltoken)
		{
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
				return await PostPhoto(fs, caption, canceltoken);
			}
		}

		public async Task<Result<JDictionary>> PostPhoto(Stream s, string caption, CancellationToken canceltoken)
		{
			// The image goes in a multipart part named "source" with file name "image"; a caption
			// part is added only when caption is not null.
			var form = new MultiPartFormContent();
			form.Add(ContentFromStream(s), "source", "image");
			if (caption != null) {
				var c = ContentFromString(caption);
				// The caption part is added without a name, so its form-data name is set through
				// this header.
				c.Headers.Add("Content-Disposition", String.Format("form-data; name={0}", "caption"));
				form.Add(c);
			}
			
			var p = new Params() {
				Url = photoUrl,
				Authorization = "OAuth "+_accesstoken,
				Content = form,
			};

			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Post, p, canceltoken))
			{
				if (hres.StatusCode >= 400)
					return new Result<JDictionary>(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result<JDictionary>(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri, 
					                                                     await hres.GetStringAsync()));

				var dic = await hres.GetJDictionaryAsync();
				try {
					// The values are discarded; reading them only confirms that the response has
					// both keys before the dictionary is returned.
					dic.GetString("id");
					dic.GetString("post_id");
				} catch (Exception e) {
					return new Result<JDictionary>(Status.InvalidRemoteData, e.ToString());
				}
				return dic;
			}
		}

		/// <summary>
		/// Carries device-login state from GetCode to PollForAuth; only CodeToEnter and Url are
		/// visible outside the assembly, for showing to the user.
		/// </summary>
		public class OAuth {
			internal string code;
			internal int interval;
			internal int expires;
			public string CodeToEnter { get; internal set; }
			public string Url { get; internal set; }
		}
	}
}
