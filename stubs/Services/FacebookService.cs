// Stand-in for Facebook's Graph API (https://graph.facebook.com/[vX.Y/]): the device login flow
// (device/login and device/login_status with an app token "appid|clienttoken", and the plain page
// /device where a user enters the code and signs in) and, with the user access token it issues,
// posts to me/feed, photo uploads to me/photos, lookups of users, posts and photos (by id or "me",
// and the feed edge) and pictures ({id}/picture: JSON with redirect=false, else the image itself).
// It knows the apps and users a test adds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Eldelin.Stubs
{
    public class FacebookService
    {
        class DeviceCode
        {
            public string AppId;
            public string UserCode;
            public DateTime Expires;
            public string User;
        }

        class Node
        {
            public string Id;
            public string Owner;
            public string Name;
            public string Password;
            public string Message;
            public byte[] Picture;
        }

        class Failure
        {
            public readonly int Code;
            public readonly int Subcode;
            public readonly string Message;

            public Failure(int code, int subcode, string message)
            {
                Code = code;
                Subcode = subcode;
                Message = message;
            }
        }

        static readonly Failure _invalidtoken = new Failure(190, 0, "Invalid OAuth access token.");

        readonly object _lock = new object();
        readonly Dictionary<string, string> _apps = new Dictionary<string, string>();
        readonly Dictionary<string, DeviceCode> _codes = new Dictionary<string, DeviceCode>();
        readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        int _lastid = 100000;

        /// <summary>
        /// Seconds between polls that device/login asks for.
        /// </summary>
        public int PollInterval { get; set; } = 5;

        /// <summary>
        /// Seconds a device code stays valid.
        /// </summary>
        public int CodeLifetime { get; set; } = 420;

        public void AddApp(string appid, string clienttoken)
        {
            lock (_lock)
            {
                _apps[appid] = clienttoken;
            }
        }

        /// <summary>
        /// picture is the user's profile picture, null for none.
        /// </summary>
        public void AddUser(string id, string name, string password, byte[] picture)
        {
            lock (_lock)
            {
                _nodes[id] = new Node { Id = id, Name = name, Password = password, Picture = picture };
            }
        }

        internal async Task Handle(HttpContext ctx)
        {
            var req = ctx.Request;
            var args = new Dictionary<string, string>();
            foreach (var kvp in req.Query)
            {
                args[kvp.Key] = kvp.Value;
            }
            IFormFile file = null;
            if (req.HasFormContentType)
            {
                var form = await req.ReadFormAsync();
                foreach (var kvp in form)
                {
                    args[kvp.Key] = kvp.Value;
                }
                file = form.Files["source"];
            }
            byte[] data = null;
            if (file != null)
            {
                var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                data = ms.ToArray();
            }
            string auth = req.Headers.Authorization;
            if (auth != null && auth.StartsWith("OAuth "))
            {
                args["access_token"] = auth.Substring(6);
            }

            string path = req.Path.Value;
            if (path == "/device")
            {
                if (req.Method != "POST")
                {
                    await Services.Reply(ctx, 200, "text/html",
                        "<form method=\"post\">Code <input name=\"user_code\"> Name <input name=\"name\"> Password <input name=\"password\" type=\"password\"> <button>Continue</button></form>\n");
                    return;
                }
                string refusal;
                lock (_lock)
                {
                    refusal = _Confirm(args);
                }
                await Services.Reply(ctx, refusal == null ? 200 : 403, "text/plain", refusal ?? "You are signed in; return to your device.\n");
                return;
            }
            // The version (as in /v3.2/) is optional.
            path = Regex.Replace(path, @"^/(v[0-9.]+/)?", "");

            if (path.EndsWith("/picture") && args.GetValueOrDefault("redirect") != "false")
            {
                byte[] picture;
                lock (_lock)
                {
                    Node node;
                    picture = _nodes.TryGetValue(path.Substring(0, path.Length - 8), out node) ? node.Picture : null;
                }
                if (picture == null)
                {
                    await _Error(ctx, 404, new Failure(100, 0, "No picture"));
                    return;
                }
                // The stub writes the stored bytes itself and always labels them image/jpeg.
                // Facebook instead answers {id}/picture with a redirect to the image. A user
                // without a picture gets a 404 error here, not Facebook's default silhouette
                // image.
                ctx.Response.ContentType = "image/jpeg";
                await ctx.Response.Body.WriteAsync(picture);
                return;
            }

            object answer;
            lock (_lock)
            {
                string user;
                if (path.StartsWith("device/"))
                {
                    answer = _Device(path, args);
                }
                else if (!_tokens.TryGetValue(args.GetValueOrDefault("access_token") ?? "", out user))
                {
                    answer = _invalidtoken;
                }
                else
                {
                    var parts = path.Split('/');
                    if (parts[0] == "me")
                    {
                        parts[0] = user;
                    }
                    answer = (req.Method == "POST" ? _Post(user, parts, args, data) : _Get(parts)) ?? new Failure(100, 0, "Unsupported request for " + path);
                }
            }
            if (answer is Failure)
            {
                await _Error(ctx, 400, (Failure)answer);
            }
            else
            {
                await Services.ReplyJson(ctx, 200, answer);
            }
        }

        /// <summary>
        /// The answer for a device/ call, or its Failure.
        /// </summary>
        object _Device(string path, Dictionary<string, string> args)
        {
            var apptoken = (args.GetValueOrDefault("access_token") ?? "").Split('|');
            if (apptoken.Length != 2 || _apps.GetValueOrDefault(apptoken[0]) != apptoken[1])
            {
                return _invalidtoken;
            }
            if (path == "device/login")
            {
                string code = Services.NewToken(16);
                var dc = new DeviceCode { AppId = apptoken[0], UserCode = Services.NewToken(4).ToUpperInvariant(), Expires = DateTime.UtcNow.AddSeconds(CodeLifetime) };
                _codes[code] = dc;
                return new { code = code, user_code = dc.UserCode, verification_uri = "https://graph.facebook.com/device", expires_in = CodeLifetime, interval = PollInterval };
            }
            DeviceCode c;
            if (path != "device/login_status" || !_codes.TryGetValue(args.GetValueOrDefault("code") ?? "", out c) || c.AppId != apptoken[0])
            {
                return new Failure(100, 0, "Unknown device code");
            }
            if (c.Expires < DateTime.UtcNow)
            {
                return new Failure(31, 1349152, "Your device code has expired. Please request a new one.");
            }
            if (c.User == null)
            {
                return new Failure(31, 1349174, "User has not yet authorized your application. Continue polling.");
            }
            _codes.Remove(args["code"]);
            string token = Services.NewToken(24);
            _tokens[token] = c.User;
            return new { access_token = token, expires_in = 5184000 };
        }

        /// <summary>
        /// Confirms the code that a user entered and signed in for; null when done, else why not.
        /// </summary>
        string _Confirm(Dictionary<string, string> args)
        {
            var c = _codes.Values.FirstOrDefault(x => x.UserCode == args.GetValueOrDefault("user_code") && x.Expires >= DateTime.UtcNow);
            if (c == null)
            {
                return "Unknown or expired code.\n";
            }
            var user = _nodes.Values.FirstOrDefault(n => n.Password != null && n.Name == args.GetValueOrDefault("name"));
            if (user == null || user.Password != args.GetValueOrDefault("password"))
            {
                return "Wrong name or password.\n";
            }
            c.User = user.Id;
            return null;
        }

        object _Post(string user, string[] parts, Dictionary<string, string> args, byte[] data)
        {
            if (parts.Length != 2 || parts[0] != user)
            {
                return null;
            }
            var post = new Node { Id = user + "_" + ++_lastid, Owner = user };
            if (parts[1] == "feed" && args.ContainsKey("message"))
            {
                post.Message = args["message"];
                _nodes[post.Id] = post;
                return new { id = post.Id };
            }
            if (parts[1] == "photos" && data != null)
            {
                var photo = new Node { Id = (++_lastid).ToString(), Owner = user, Name = args.GetValueOrDefault("caption"), Picture = data };
                _nodes[photo.Id] = photo;
                post.Message = photo.Name;
                _nodes[post.Id] = post;
                return new { id = photo.Id, post_id = post.Id };
            }
            return null;
        }

        object _Get(string[] parts)
        {
            Node node;
            if (!_nodes.TryGetValue(parts[0], out node) || parts.Length > 2)
            {
                return null;
            }
            if (parts.Length == 1)
            {
                return node.Message != null ? new { id = node.Id, message = node.Message } : (object)new { id = node.Id, name = node.Name };
            }
            if (parts[1] == "feed")
            {
                // Nodes are never removed, so the dictionary keeps them in the order they came.
                var posts = _nodes.Values.Where(n => n.Owner == node.Id && n.Message != null).Reverse();
                return new { data = posts.Select(n => new { id = n.Id, message = n.Message }).ToArray() };
            }
            if (parts[1] == "picture")
            {
                return new { data = new { is_silhouette = node.Picture == null, url = "https://graph.facebook.com/" + node.Id + "/picture" } };
            }
            return null;
        }

        static Task _Error(HttpContext ctx, int status, Failure f)
        {
            return Services.ReplyJson(ctx, status, new { error = new { message = f.Message, type = "OAuthException", code = f.Code, error_subcode = f.Subcode } });
        }
    }
}
