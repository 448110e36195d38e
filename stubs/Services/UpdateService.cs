// Stand-in for the update server (the bit zalsabex.broker.update_url): plain HTTP on a free
// loopback port. A check (GET Url?version=N&branch=B&...) is answered with the newest update a test
// added on branch B whose machine version is above N, as the key=value lines Updater reads, or with
// 204 when there is none; each update's archive is served at its updateurl.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Eldelin.Stubs
{
    public class UpdateService : IDisposable
    {
        class Update
        {
            public int Version;
            public string Display, Branch, Priority, Type, Changelog;
            public byte[] Archive;
        }

        readonly object _lock = new object();
        readonly List<Update> _updates = new List<Update>();
        readonly WebApplication _app;

        /// <summary>
        /// The URL that checks go to, e.g. http://127.0.0.1:PORT/update/.
        /// </summary>
        public string Url { get; }

        public UpdateService()
        {
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
            _app = builder.Build();
            _app.Run(_Handle);
            // Started and stopped off the caller's context, which may be one the caller runs itself.
            Task.Run(() => _app.StartAsync()).GetAwaiter().GetResult();
            Url = _app.Urls.First() + "/update/";
        }

        /// <summary>
        /// priority and type are the names the client knows (e.g. "Optional", "Full").
        /// </summary>
        public void Add(int version, string display, string branch, string priority, byte[] archive, string type = "Full", string changelog = "")
        {
            lock (_lock)
            {
                _updates.Add(new Update { Version = version, Display = display, Branch = branch, Priority = priority, Type = type, Changelog = changelog, Archive = archive });
            }
        }

        Task _Handle(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            lock (_lock)
            {
                int i;
                if (path.StartsWith("/download/") && int.TryParse(path.Substring(10).Split('/')[0], out i) && i < _updates.Count)
                {
                    ctx.Response.ContentLength = _updates[i].Archive.Length;
                    return ctx.Response.Body.WriteAsync(_updates[i].Archive, 0, _updates[i].Archive.Length);
                }
                int current;
                if (path != "/update/" || !int.TryParse(ctx.Request.Query["version"], out current))
                {
                    return Services.Reply(ctx, 404, "text/plain", "not found");
                }
                var u = _updates.Where(x => x.Branch == ctx.Request.Query["branch"] && x.Version > current).OrderBy(x => x.Version).LastOrDefault();
                if (u == null)
                {
                    ctx.Response.StatusCode = 204;
                    return Task.CompletedTask;
                }
                return Services.Reply(ctx, 200, "text/plain", string.Join("\n",
                    "updateurl=" + _app.Urls.First() + "/download/" + _updates.IndexOf(u) + "/update-" + u.Version + ".dmg",
                    "machineversion=" + u.Version, "displayversion=" + u.Display, "branch=" + u.Branch,
                    "priority=" + u.Priority, "type=" + u.Type, "changelog=" + u.Changelog));
            }
        }

        public void Dispose()
        {
            Task.Run(async () => { await _app.StopAsync(); await _app.DisposeAsync(); }).GetAwaiter().GetResult();
        }
    }
}
