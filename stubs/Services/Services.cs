// Stand-in for the outside web services the code calls at fixed https URLs (last.fm, Imgur,
// Facebook, the bits service): one Kestrel app on 127.0.0.1:443 with the test certificate that
// tests/run.sh makes (ELDELIN_TEST_CERT_DIR), handing each request to the stand-in for its Host
// header. The test namespace's hosts file points those names at 127.0.0.1. A test starts it
// in-process, tells it the keys, accounts and bits it should know, and disposes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Eldelin.Stubs
{
    public class Services : IDisposable
    {
        readonly WebApplication _app;
        readonly Dictionary<string, Func<HttpContext, Task>> _hosts = new Dictionary<string, Func<HttpContext, Task>>(StringComparer.OrdinalIgnoreCase);

        public LastFmService LastFm { get; } = new LastFmService();
        public ImgurService Imgur { get; } = new ImgurService();
        public FacebookService Facebook { get; } = new FacebookService();
        public BitsService Bits { get; } = new BitsService();

        public Services()
        {
            _hosts["ws.audioscrobbler.com"] = LastFm.Handle;
            _hosts["api.imgur.com"] = Imgur.Handle;
            _hosts["imgur-apiv3.p.rapidapi.com"] = Imgur.Handle;
            _hosts["graph.facebook.com"] = Facebook.Handle;
            _hosts["bits.vendor.example"] = Bits.Handle;

            string dir = Environment.GetEnvironmentVariable("ELDELIN_TEST_CERT_DIR");
            if (dir == null)
            {
                throw new InvalidOperationException("ELDELIN_TEST_CERT_DIR is not set: run the tests with tests/run.sh");
            }
            var cert = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "server.pem"), Path.Combine(dir, "server.key"));

            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
            _app = builder.Build();
            _app.Run(_Route);
            _app.StartAsync().GetAwaiter().GetResult();
        }

        async Task _Route(HttpContext ctx)
        {
            Func<HttpContext, Task> handler;
            if (!_hosts.TryGetValue(ctx.Request.Host.Host, out handler))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            try
            {
                await handler(ctx);
            }
            catch (Exception e) when (!ctx.Response.HasStarted)
            {
                await Reply(ctx, 500, "text/plain", "stand-in failed: " + e);
            }
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// A fresh random token of the given number of bytes, in lowercase hex.
        /// </summary>
        internal static string NewToken(int bytes)
        {
            return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
        }

        internal static Task Reply(HttpContext ctx, int status, string contenttype, string body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contenttype;
            return ctx.Response.WriteAsync(body);
        }

        internal static Task ReplyJson(HttpContext ctx, int status, object o)
        {
            return Reply(ctx, status, "application/json; charset=utf-8", JsonSerializer.Serialize(o));
        }
    }
}
