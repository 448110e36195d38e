// Stand-in for the bits service (https://bits.vendor.example/1/q/PREFIX,PREFIX..., POSTed with the
// caller's info as a JSON object): it answers, as one JSON object, the bits a test set whose names
// start with one of the requested prefixes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Eldelin.Stubs
{
    public class BitsService
    {
        readonly object _lock = new object();
        readonly Dictionary<string, JsonNode> _bits = new Dictionary<string, JsonNode>();

        /// <summary>
        /// json is the bit's value as JSON text, e.g. "3", "true" or "\"text\"".
        /// </summary>
        public void Set(string name, string json)
        {
            lock (_lock)
            {
                _bits[name] = JsonNode.Parse(json);
            }
        }

        public void Remove(string name)
        {
            lock (_lock)
            {
                _bits.Remove(name);
            }
        }

        internal async Task Handle(HttpContext ctx)
        {
            if (ctx.Request.Method != "POST" || !ctx.Request.Path.StartsWithSegments("/1/q"))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            try
            {
                if (await JsonNode.ParseAsync(ctx.Request.Body) is not JsonObject)
                {
                    throw new JsonException("not an object");
                }
            }
            catch (JsonException e)
            {
                await Services.Reply(ctx, 400, "text/plain", "the body must be a JSON object: " + e.Message);
                return;
            }
            var prefixes = ctx.Request.Path.Value.Substring(5).Split(',', StringSplitOptions.RemoveEmptyEntries);
            var answer = new JsonObject();
            lock (_lock)
            {
                foreach (var kvp in _bits.Where(b => prefixes.Any(p => b.Key.StartsWith(p, StringComparison.Ordinal))))
                {
                    answer[kvp.Key] = kvp.Value?.DeepClone();
                }
            }
            await Services.Reply(ctx, 200, "application/json; charset=utf-8", answer.ToJsonString());
        }
    }
}
