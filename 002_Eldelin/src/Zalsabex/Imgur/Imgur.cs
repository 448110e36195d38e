/*
 * Uploads images to Imgur, either anonymously under the client id or as a user whose tokens come
 * from a PIN-based OAuth exchange. GetPinUrl gives the page where the user obtains a PIN.
 * GetAccessToken trades that PIN for an access token, a refresh token and an account id, and
 * RefreshAccessToken replaces all three using the stored refresh token. These three fields are the
 * shared state: Credentials writes them as one-line JSON and Init reads the same keys back. Token
 * and upload requests carry an extra key header, and any status of 400 or above is reported as
 * Unauthorized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Base;
using static Base.EasyHttp;

using Eldelin.JSONExtensions;

namespace Zalsabex.Imgur
{
	public class Imgur
	{
		const string CLIENTID = "YOUR_IMGUR_CLIENT_ID";
		const string SECRET = "YOUR_IMGUR_CLIENT_SECRET";
		const string MASHAPEKEY = "YOUR_MASHAPE_KEY";
		
		const string accessTokenUrl = "https://api.imgur.com/oauth2/token.json";
		const string uploadUrl = "https://imgur-apiv3.p.rapidapi.com/3/image";

		/// <summary>
		/// Init, GetAccessToken and RefreshAccessToken set these three fields together; only
		/// _accesstoken decides LoggedIn and how an upload is authorized.
		/// </summary>
		string _accesstoken;
		string _refreshtoken;
		string _account_id;

		public Imgur()
		{
		}

		/// <summary>
		/// The two tokens are read into locals and account_id is read last, so if any key is
		/// missing the exception comes before any field changes.
		/// </summary>
		public bool Init(string creds)
		{
			if (creds == null)
				return false;
			try {
				var dic = JSON.JsonDecode(creds);
				var accesstoken = dic.GetString("access_token");
				var refreshtoken = dic.GetString("refresh_token");
				_account_id = dic.GetString("account_id");
				_accesstoken = accesstoken;
				_refreshtoken = refreshtoken;
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Uses the same key names that Init reads back.
		/// </summary>
		public string Credentials {
			get {
				var dic = new JDictionary();
				dic.Add("access_token", _accesstoken);
				dic.Add("refresh_token", _refreshtoken);
				dic.Add("account_id", _account_id);
				return dic.ToOneLine();
			}
		}

		public bool LoggedIn {
			get {
				return _accesstoken != null;
			}
		}

		/// <summary>
		/// The user opens this page, authorizes the app and receives the PIN that GetAccessToken
		/// needs.
		/// </summary>
		public string GetPinUrl()
		{
			return String.Format("https://api.imgur.com/oauth2/authorize?client_id={0}&response_type={1}", CLIENTID, "pin");
		}

		public async Task<Result> GetAccessToken(string pin, CancellationToken canceltoken)
		{
			var p = new Params() {
				Url = accessTokenUrl,
				Headers = new Dictionary<string, string>(){
					{"X-Mashape-Key", MASHAPEKEY},
				},
				Content = ContentFromPostForm(new Dictionary<string, string>(){
					{"client_id", CLIENTID},
					{"client_secret", SECRET},
					{"grant_type", "pin"},
					{"pin", pin},
				}),
			};

			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Post, p, canceltoken))
			{
				if (hres.StatusCode >= 400)
					return new Result(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri, 
					                                                     await hres.GetStringAsync()));
				var dic = await hres.GetJDictionaryAsync();
				try
				{
					// The fields are set one after another, so a response missing a later key
					// leaves the earlier fields already replaced.
					_accesstoken = dic.GetString("access_token");
					_refreshtoken = dic.GetString("refresh_token");
					_account_id = dic.GetString("account_id");
				}
				catch (Exception e) {
					Console.WriteLine(e.ToString());
					return new Result<string>(Status.InvalidRemoteData, e.ToString());
				}
				
				return Status.Success;
			}
		}

		/// <summary>
		/// Needs _refreshtoken from Init or GetAccessToken; on success it replaces all three
		/// fields, the refresh token included.
		/// </summary>
		public async Task<Result> RefreshAccessToken(CancellationToken canceltoken)
		{
			var p = new Params() {
				Url = accessTokenUrl,
				Headers = new Dictionary<string, string>(){
					{"X-Mashape-Key", MASHAPEKEY},
				},
				Content = ContentFromPostForm(new Dictionary<string, string>(){
					{"refresh_token", _refreshtoken},
					{"client_id", CLIENTID},
					{"client_secret", SECRET},
					{"grant_type", "refresh_token"},
				}),
			};
			
			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Post, p, canceltoken))
			{
				if (hres.StatusCode >= 400)
					return new Result(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri, 
					                                                     await hres.GetStringAsync()));
				
				var dic = await hres.GetJDictionaryAsync();
				try {
					_accesstoken = dic.GetString("access_token");
					_refreshtoken = dic.GetString("refresh_token");
					_account_id = dic.GetString("account_id");
				}
				catch (Exception e)
				{
					return new Result<string>(Status.InvalidRemoteData, e.ToString());
				}
				return Status.Success;
			}
		}

		public async Task<Result<string>> UploadImage(byte[] buf, CancellationToken canceltoken)
		{
			using (var ms = new MemoryStream(buf)) {
				return await UploadImage(ms, canceltoken);
			}
		}

		public async Task<Result<string>> UploadImage(string path, CancellationToken canceltoken)
		{
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
				return await UploadImage(fs, canceltoken);
			}
		}

		public async Task<Result<string>> UploadImage(Stream s, CancellationToken canceltoken)
		{
			var p = new Params() {
				Url = uploadUrl,
				Headers = new Dictionary<string, string>(){
					{"X-Mashape-Key", MASHAPEKEY},
				},
			};

			// Without a user token, the request is authorized by the client id alone.
			if (_accesstoken != null)
				p.Authorization = "Bearer "+_accesstoken;
			else
				p.Authorization = "Client-ID "+CLIENTID;
			
			var c = new MultiPartFormContent();
			// The image is sent as a multipart part named "image" with file name "image".
			c.Add(ContentFromStream(s), "image", "image");
			p.Content = c;
			
			using (var hres = await EasyHttp.QueryAsync(HttpMethod.Post, p, canceltoken))
			{
				if (hres.StatusCode >= 400)
					return new Result<string>(Status.Unauthorized, String.Format("Received status: {0}, body: {1}", hres.StatusCode, await hres.GetStringAsync()));
				else if (hres.StatusCode != 200)
					return new Result<string>(Status.NetworkError, String.Format("Received status: {0}, url:{1}, method:POST, body:{2}", hres.StatusCode, hres.ResponseUri,
					                                                     await hres.GetStringAsync()));
				
				var dic = await hres.GetJDictionaryAsync();
				string link;
				try {
					// Only the image's link is kept; a missing data object or link is logged and
					// returned as InvalidRemoteData.
					link = dic.GetObject("data").GetString("link");
				}
				catch (Exception e)
				{
					Log.WriteException("error extracting link: ", e);
					return new Result<string>(Status.InvalidRemoteData, e.ToString());
				}
				return new Result<string>(link);
			}
		}
	}
}
