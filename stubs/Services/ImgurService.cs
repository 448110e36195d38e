// Stand-in for Imgur's API v3: api.imgur.com (the PIN sign-in page oauth2/authorize and the token
// endpoint oauth2/token.json) and imgur-apiv3.p.rapidapi.com (the API through RapidAPI: 3/image
// uploads). It knows the apps (client id, secret, RapidAPI key) and accounts a test adds, gives a
// one-use PIN to a user who signs in on the authorize page, exchanges PINs and refresh tokens for
// access tokens, and stores uploads (anonymous under a client id, or the account's under a bearer
// token), serving each back at its link on api.imgur.com/i/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Eldelin.Stubs
{
    public class ImgurService
    {
        class App
        {
            public string Secret;
            public string RapidApiKey;
        }

        class Grant
        {
            public string ClientId;
            public string Account;
        }

        class Upload
        {
            public byte[] Data;
            public string ContentType;
            public string Account;
        }

        readonly object _lock = new object();
        readonly Dictionary<string, App> _apps = new Dictionary<string, App>();
        readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
        readonly List<string> _accountids = new List<string>();
        readonly Dictionary<string, Grant> _pins = new Dictionary<string, Grant>();
        readonly Dictionary<string, Grant> _accesstokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, Grant> _refreshtokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, string> _refreshed = new Dictionary<string, string>();
        readonly Dictionary<string, Upload> _uploads = new Dictionary<string, Upload>();

        public void AddApp(string clientid, string secret, string rapidapikey)
        {
            lock (_lock)
            {
                _apps[clientid] = new App { Secret = secret, RapidApiKey = rapidapikey };
            }
        }

        public void AddAccount(string user, string password)
        {
            lock (_lock)
            {
                _passwords[user] = password;
                _accountids.Add(user);
            }
        }

        /// <summary>
        /// The account an upload was made under, null for an anonymous one.
        /// </summary>
        public string AccountOf(string link)
        {
            lock (_lock)
            {
                return _uploads[link.Substring(link.LastIndexOf('/') + 1)].Account;
            }
        }

        internal async Task Handle(HttpContext ctx)
        {
            var req = ctx.Request;
            string path = req.Host.Host + req.Path;
            if (path == "api.imgur.com/oauth2/authorize")
            {
                await _Authorize(ctx);
            }
            else if (path == "api.imgur.com/oauth2/token.json" && req.Method == "POST")
            {
                await _Token(ctx, await req.ReadFormAsync());
            }
            else if (path == "imgur-apiv3.p.rapidapi.com/3/image" && req.Method == "POST")
            {
                await _Upload(ctx);
            }
            else if (path.StartsWith("api.imgur.com/i/") && req.Method == "GET")
            {
                Upload upload;
                lock (_lock)
                {
                    _uploads.TryGetValue(req.Path.Value.Substring(3), out upload);
                }
                if (upload == null)
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                ctx.Response.ContentType = upload.ContentType;
                await ctx.Response.Body.WriteAsync(upload.Data);
            }
            else
            {
                await _Error(ctx, 404, "Not found");
            }
        }

        async Task _Authorize(HttpContext ctx)
        {
            string clientid = ctx.Request.Query["client_id"];
            lock (_lock)
            {
                if (clientid == null || !_apps.ContainsKey(clientid) || ctx.Request.Query["response_type"] != "pin")
                {
                    clientid = null;
                }
            }
            if (clientid == null)
            {
                await Services.Reply(ctx, 400, "text/plain", "unknown client_id or response_type\n");
                return;
            }
            if (ctx.Request.Method != "POST")
            {
                await Services.Reply(ctx, 200, "text/html",
                    "<form method=\"post\">Username <input name=\"username\"> Password <input name=\"password\" type=\"password\"> <button>Allow</button></form>\n");
                return;
            }
            var form = await ctx.Request.ReadFormAsync();
            string user = form["username"];
            string pin = null;
            lock (_lock)
            {
                string password;
                if (user != null && _passwords.TryGetValue(user, out password) && password == form["password"])
                {
                    pin = Services.NewToken(5);
                    _pins[pin] = new Grant { ClientId = clientid, Account = user };
                }
            }
            if (pin == null)
            {
                await Services.Reply(ctx, 403, "text/plain", "wrong username or password\n");
                return;
            }
            await Services.Reply(ctx, 200, "text/plain", pin);
        }

        Task _Token(HttpContext ctx, IFormCollection form)
        {
            string clientid = form["client_id"];
            Grant grant;
            string access, refresh;
            int accountid;
            lock (_lock)
            {
                App app;
                if (clientid == null || !_apps.TryGetValue(clientid, out app) || app.Secret != form["client_secret"])
                {
                    return _Error(ctx, 401, "Invalid client");
                }
                string code = form["grant_type"] == "pin" ? (string)form["pin"] : form["grant_type"] == "refresh_token" ? (string)form["refresh_token"] : null;
                var grants = form["grant_type"] == "pin" ? _pins : _refreshtokens;
                if (code == null || !grants.TryGetValue(code, out grant) || grant.ClientId != clientid)
                {
                    return _Error(ctx, 400, "Invalid grant");
                }
                if (grants == _pins)
                {
                    // A PIN is spent on its first exchange.
                    _pins.Remove(code);
                    refresh = Services.NewToken(20);
                    _refreshtokens[refresh] = grant;
                }
                else
                {
                    // A refresh revokes the access token it replaces.
                    refresh = code;
                    string old;
                    if (_refreshed.Remove(refresh, out old))
                    {
                        _accesstokens.Remove(old);
                    }
                }
                access = Services.NewToken(20);
                _accesstokens[access] = grant;
                _refreshed[refresh] = access;
                accountid = 1000 + _accountids.IndexOf(grant.Account);
            }
            return Services.ReplyJson(ctx, 200, new
            {
                access_token = access,
                expires_in = 315360000,
                token_type = "bearer",
                refresh_token = refresh,
                account_id = accountid,
                account_username = grant.Account,
            });
        }

        async Task _Upload(HttpContext ctx)
        {
            string auth = ctx.Request.Headers.Authorization;
            string rapidkey = ctx.Request.Headers["X-Mashape-Key"];
            string account = null;
            bool known = false;
            lock (_lock)
            {
                if (auth != null && auth.StartsWith("Client-ID "))
                {
                    App app;
                    known = _apps.TryGetValue(auth.Substring(10), out app) && app.RapidApiKey == rapidkey;
                }
                else if (auth != null && auth.StartsWith("Bearer "))
                {
                    Grant grant;
                    known = _accesstokens.TryGetValue(auth.Substring(7), out grant) && _apps[grant.ClientId].RapidApiKey == rapidkey;
                    account = known ? grant.Account : null;
                }
            }
            if (!known)
            {
                await _Error(ctx, 403, "Permission denied");
                return;
            }
            var file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files["image"] : null;
            if (file == null)
            {
                await _Error(ctx, 400, "No image data was sent to the upload api");
                return;
            }
            var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            string id = Services.NewToken(4);
            // Imgur gives links on i.imgur.com with a file extension. The stub's links point at
            // its own api.imgur.com/i/ path, which Handle serves from _uploads.
            string link = "https://api.imgur.com/i/" + id;
            lock (_lock)
            {
                _uploads[id] = new Upload { Data = ms.ToArray(), ContentType = file.ContentType ?? "application/octet-stream", Account = account };
            }
            await Services.ReplyJson(ctx, 200, new
            {
                data = new { id = id, type = file.ContentType, size = ms.Length, account_url = account, link = link },
                success = true,
                status = 200,
            });
        }

        static Task _Error(HttpContext ctx, int status, string error)
        {
            return Services.ReplyJson(ctx, status, new { data = new { error = error, method = ctx.Request.Method }, success = false, status = status });
        }
    }
}
