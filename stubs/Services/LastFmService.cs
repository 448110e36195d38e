// Stand-in for the last.fm web service API 2.0 (https://ws.audioscrobbler.com/2.0/). It knows the
// API keys and accounts a test adds, checks each call's api_key and api_sig (MD5 of every other
// parameter, sorted by name, as name then value, followed by the key's secret), signs users in with
// auth.getMobileSession, issuing session keys, and answers user.getInfo for a user or a session, in
// last.fm's XML: <lfm status="ok"> or <lfm status="failed"><error code="N">.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace Eldelin.Stubs
{
    /// <summary>
    /// Signs users in with auth.getMobileSession and answers user.getInfo, in last.fm's XML status
    /// shape.
    /// </summary>
    public class LastFmService
    {
        class Account
        {
            public string Password;
            public string RealName;
            public string Image;
        }

        readonly object _lock = new object();
        readonly Dictionary<string, string> _secrets = new Dictionary<string, string>();
        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();

        public void AddApiKey(string key, string secret)
        {
            lock (_lock)
            {
                _secrets[key] = secret;
            }
        }

        /// <summary>
        /// image names the user's picture; user.getInfo gives it in last.fm's sizes as image URLs
        /// (which nothing here serves).
        /// </summary>
        public void AddAccount(string user, string password, string realname, string image)
        {
            lock (_lock)
            {
                _accounts[user] = new Account { Password = password, RealName = realname, Image = image };
            }
        }

        internal async Task Handle(HttpContext ctx)
        {
            if (ctx.Request.Path != "/2.0/")
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            var args = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var kvp in ctx.Request.Query)
            {
                args[kvp.Key] = kvp.Value;
            }
            // Query and form values are merged into one set, so auth.getMobileSession works over
            // GET here too; last.fm itself takes that method only as a POST.
            if (ctx.Request.HasFormContentType)
            {
                foreach (var kvp in await ctx.Request.ReadFormAsync())
                {
                    args[kvp.Key] = kvp.Value;
                }
            }
            int status;
            XElement answer;
            lock (_lock)
            {
                answer = _Answer(args, out status);
            }
            await Services.Reply(ctx, status, "text/xml; charset=utf-8", answer.ToString());
        }

        XElement _Answer(SortedDictionary<string, string> args, out int status)
        {
            string key, sig, secret;
            args.Remove("api_sig", out sig);
            if (!args.TryGetValue("api_key", out key) || !_secrets.TryGetValue(key, out secret))
            {
                return _Error(10, "Invalid API key - You must be granted a valid key by last.fm", 403, out status);
            }
            var sb = new StringBuilder();
            // The signature here covers every parameter except api_sig, including format and
            // callback, which last.fm leaves out when it checks a signature.
            foreach (var kvp in args)
            {
                sb.Append(kvp.Key).Append(kvp.Value);
            }
            sb.Append(secret);
            if (sig != Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(sb.ToString()))))
            {
                return _Error(13, "Invalid method signature supplied", 403, out status);
            }

            string user = null;
            string sk;
            if (args.TryGetValue("sk", out sk) && !_sessions.TryGetValue(sk, out user))
            {
                return _Error(9, "Invalid session key - Please re-authenticate", 403, out status);
            }
            Account account;
            switch (args.GetValueOrDefault("method"))
            {
            case "auth.getMobileSession":
                user = args.GetValueOrDefault("username") ?? "";
                if (!_accounts.TryGetValue(user, out account) || account.Password != args.GetValueOrDefault("password"))
                {
                    return _Error(4, "Authentication Failed - You do not have permissions to access the service", 403, out status);
                }
                sk = Services.NewToken(16);
                _sessions[sk] = user;
                status = 200;
                // This stub always reports subscriber as 0, where last.fm gives the account's real
                // subscription flag.
                return _Ok(new XElement("session", new XElement("name", user), new XElement("key", sk), new XElement("subscriber", 0)));
            case "user.getInfo":
                user = args.GetValueOrDefault("user") ?? user;
                if (user == null || !_accounts.TryGetValue(user, out account))
                {
                    return _Error(6, "User not found", 400, out status);
                }
                var sizes = new[] { "small", "34s", "medium", "64s", "large", "174s", "extralarge", "300x300" };
                var info = new XElement("user", new XElement("name", user), new XElement("realname", account.RealName));
                for (int i = 0; i < sizes.Length; i += 2)
                {
                    info.Add(new XElement("image", new XAttribute("size", sizes[i]), "https://lastfm.freetls.fastly.net/i/u/" + sizes[i + 1] + "/" + account.Image));
                }
                info.Add(new XElement("url", "https://www.last.fm/user/" + user));
                status = 200;
                return _Ok(info);
            default:
                return _Error(3, "Invalid Method - No method with that name in this package", 400, out status);
            }
        }

        static XElement _Ok(XElement content)
        {
            return new XElement("lfm", new XAttribute("status", "ok"), content);
        }

        static XElement _Error(int code, string message, int httpstatus, out int status)
        {
            status = httpstatus;
            return new XElement("lfm", new XAttribute("status", "failed"), new XElement("error", new XAttribute("code", code), message));
        }
    }
}
