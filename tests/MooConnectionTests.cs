/*
 * Runs MooConnection over loopback sockets and websockets, with the peer played either by a second
 * MooConnection or by raw bytes built with MooMessageFormatter. A request goes out through Request
 * with a reply callback and reaches the other side's RequestReceived with a MooRequestContext.
 * That side answers it through Continue and Complete. Received messages and disconnect reasons are
 * put into BlockingCollections, which Next drains with a five-second timeout. The tests cover id
 * matching, parsing across reads, size limits on either side, protocol violations, and how a
 * disconnect ends pending requests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;
using Zalsabex.Moo;

namespace Eldelin.Tests
{
    public class MooConnectionTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        // A connected pair of stream sockets on loopback. The thread's context is cleared first, so
        // that MooConnection runs callbacks inline, as in a program that has none.
        static Socket[] SocketPair()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            // Port 0 lets the system pick a free port. Stopping the listener after the single
            // accept leaves both connected sockets open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var a = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                a.Connect((IPEndPoint)listener.LocalEndpoint);
                return new[] { a, listener.AcceptSocket() };
            }
            finally
            {
                listener.Stop();
            }
        }

        // Starts a connection whose received requests and disconnect reasons go to events.
        static MooConnection Start(MooTransport transport, BlockingCollection<object> events)
        {
            // Requests and disconnect reasons share one collection, so callers cast what Next
            // returns to MooMessage or MooDisconnectReason, by the order they expect.
            var conn = new MooConnection(transport);
            conn.RequestReceived += (cx, m) => events.Add(m);
            conn.Disconnected += r => events.Add(r);
            conn.Start();
            return conn;
        }

        static T Next<T>(BlockingCollection<T> q)
        {
            Assert.True(q.TryTake(out var x, Wait), "timed out");
            return x;
        }

        static byte[] Bytes(params MooMessage[] msgs)
        {
            var ms = new MemoryStream();
            // Messages are written back to back in the same wire form a connection sends, so the
            // buffer can be sent raw or used to measure a message's size.
            foreach (var m in msgs) new MooMessageFormatter().FormatMessage(m, ms);
            return ms.ToArray();
        }

        [Fact]
        public void RequestGetsContinueThenCompleteOnItsCallback()
        {
            var s = SocketPair();
            using var client = new MooConnection(new MooSocketTransport(s[0]));
            using var server = new MooConnection(new MooSocketTransport(s[1]));
            MooMessage seen = null;
            server.RequestReceived += (cx, req) =>
            {
                seen = req;
                cx.Continue(new MooMessage { Name = "Progress", Body = new byte[] { 50 } });
                // Both calls happen inside the handler, so the client's callback runs twice, and
                // Complete ends the request.
                cx.Complete(new MooMessage { Name = "Success", Body = req.Body.Reverse().ToArray() });
            };
            client.Start();
            server.Start();

            var replies = new BlockingCollection<MooMessage>();
            // The connection fills in the verb and the id; as the first request on this connection
            // it goes out as REQUEST with id 1.
            client.Request(new MooMessage { Name = "com.example:1/ping", Body = new byte[] { 1, 2, 3 } }, replies.Add);
            var first = Next(replies);
            var last = Next(replies);

            Assert.Equal(("REQUEST", "1", "com.example:1/ping"), (seen.Verb, seen.RequestId, seen.Name));
            Assert.Equal(new byte[] { 1, 2, 3 }, seen.Body);
            Assert.Equal(("CONTINUE", "1", "Progress"), (first.Verb, first.RequestId, first.Name));
            Assert.Equal(new byte[] { 50 }, first.Body);
            Assert.Equal(("COMPLETE", "1", "Success"), (last.Verb, last.RequestId, last.Name));
            // The server reversed the body, so 1, 2, 3 comes back as 3, 2, 1.
            Assert.Equal(new byte[] { 3, 2, 1 }, last.Body);
        }

        [Fact]
        public void RepliesInAnyOrderFindTheirRequestsById()
        {
            var s = SocketPair();
            using var client = new MooConnection(new MooSocketTransport(s[0]));
            using var server = new MooConnection(new MooSocketTransport(s[1]));
            var held = new BlockingCollection<(MooRequestContext Cx, MooMessage Req)>();
            // The contexts are held instead of answered, so the test chooses the order of
            // completion.
            server.RequestReceived += (cx, req) => held.Add((cx, req));
            client.Start();
            server.Start();

            var replies = new BlockingCollection<string>();
            foreach (var name in new[] { "a", "b", "c" })
                client.Request(new MooMessage { Name = name }, m => replies.Add(name + "=" + m.Name));
            var reqs = new[] { Next(held), Next(held), Next(held) };
            // Completed as c, b, a, each reply still reaches the callback of the request with its
            // id, and the replies arrive in that reversed order.
            foreach (var r in reqs.Reverse()) r.Cx.Complete(new MooMessage { Name = r.Req.Name });

            // Ids follow the sending order, counting from 1.
            Assert.Equal(new[] { "1", "2", "3" }, reqs.Select(r => r.Req.RequestId));
            Assert.Equal(new[] { "c=c", "b=b", "a=a" }, new[] { Next(replies), Next(replies), Next(replies) });
        }

        [Theory]
        [InlineData(32768)] // both messages come in one read
        [InlineData(5)]     // each message is split across reads, and a read holds the end of one and the start of the next
        public void MessagesAreParsedAcrossAndWithinReads(int readBufferSize)
        {
            var s = SocketPair();
            using var peer = s[1];
            var events = new BlockingCollection<object>();
            // With a five-byte buffer the 40-byte body needs several reads, and one read can hold
            // the end of one message and the start of the next.
            using var conn = Start(new MooSocketTransport(s[0]) { ReadBufferSize = readBufferSize }, events);

            var body = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            // Both requests go in a single send, so the reader itself must find where the first
            // ends.
            peer.Send(Bytes(new MooMessage { Verb = "REQUEST", RequestId = "7", Name = "first", Body = body },
                new MooMessage { Verb = "REQUEST", RequestId = "8", Name = "second", Body = new byte[] { 9 } }));
            var a = (MooMessage)Next(events);
            var b = (MooMessage)Next(events);

            Assert.Equal(("7", "first"), (a.RequestId, a.Name));
            Assert.Equal(body, a.Body);
            Assert.Equal(("8", "second"), (b.RequestId, b.Name));
            Assert.Equal(new byte[] { 9 }, b.Body);
        }

        [Theory]
        [InlineData(false, 300, 0)]  // the message just fits the receiver's limit
        [InlineData(false, 300, -1)] // one byte over the receiver's limit, known from Content-Length
        [InlineData(false, 0, -1)]   // one byte over the receiver's limit within the header
        [InlineData(true, 300, 0)]   // the message just fits the sender's limit
        [InlineData(true, 300, -1)]  // the sender refuses to send one byte over
        public void MaxMessageSizeIsEnforcedOnBothSides(bool onSender, int bodyLength, int slack)
        {
            // The limit is the formatted size of exactly what the client will send (REQUEST, id 1,
            // name big) plus slack. Slack 0 just fits and -1 is one byte short. With a body length
            // of 0 the overflow already shows while the header is read.
            int limit = Bytes(new MooMessage { Verb = "REQUEST", RequestId = "1", Name = "big", Body = new byte[bodyLength] }).Length + slack;
            var s = SocketPair();
            var clientEvents = new BlockingCollection<object>();
            var serverEvents = new BlockingCollection<object>();
            // Only the side under test carries the limit, so the violation is reported at that end
            // alone.
            using var client = Start(new MooSocketTransport(s[0], onSender ? limit : null), clientEvents);
            using var server = Start(new MooSocketTransport(s[1], onSender ? null : limit), serverEvents);

            var replies = new BlockingCollection<MooMessage>();
            client.Request(new MooMessage { Name = "big", Body = new byte[bodyLength] }, replies.Add);

            if (slack == 0)
            {
                // A message that fits arrives whole, and the test ends without any reply being
                // sent.
                Assert.Equal(bodyLength, ((MooMessage)Next(serverEvents)).Body.Length);
                return;
            }
            var reason = (MooDisconnectReason)Next(onSender ? clientEvents : serverEvents);
            Assert.IsType<MooProtocolViolationException>(reason.Exception);
            // A sender that refuses an oversized message disconnects itself and ends the request
            // with a null reply.
            if (onSender) Assert.Null(Next(replies));
        }

        [Theory]
        [InlineData("PING 1", "null")]                               // unknown verb
        [InlineData("COMPLETE 2", "null")]                           // reply to an id never asked
        [InlineData("CONTINUE 1|COMPLETE 1|CONTINUE 1", "CONTINUE,COMPLETE")] // reply after its COMPLETE
        public void ProtocolViolationEndsTheConnection(string sent, string expectedReplies)
        {
            var s = SocketPair();
            using var peer = s[1];
            var events = new BlockingCollection<object>();
            using var conn = Start(new MooSocketTransport(s[0]), events);
            var replies = new BlockingCollection<MooMessage>();
            conn.Request(new MooMessage { Name = "x" }, replies.Add);

            // Each "VERB ID" item becomes a message with no name or body, and all of them go out
            // in one send.
            peer.Send(Bytes(sent.Split('|').Select(v => new MooMessage { Verb = v.Split(' ')[0], RequestId = v.Split(' ')[1] }).ToArray()));
            var reason = (MooDisconnectReason)Next(events);

            Assert.IsType<MooProtocolViolationException>(reason.Exception);
            // Read after the disconnect. An unknown verb, or a reply to id 2, which was never
            // asked, leaves request 1 to be ended with a single null. In the third row, CONTINUE
            // and COMPLETE reach the callback, and the CONTINUE after them ends the connection
            // with no further call.
            Assert.Equal(expectedReplies, string.Join(",", replies.ToArray().Select(m => m == null ? "null" : m.Verb)));
        }

        [Theory]
        [InlineData(true)]  // this end is disposed
        [InlineData(false)] // the peer closes its end
        public void DisconnectFiresOnceAndEndsWhatIsPending(bool dispose)
        {
            var s = SocketPair();
            using var peer = s[1];
            var events = new BlockingCollection<string>();
            var conn = new MooConnection(new MooSocketTransport(s[0]));
            conn.RequestReceived += (cx, m) =>
            {
                cx.Disconnected += r => events.Add("request " + r.IsCleanShutdown);
                events.Add("received");
            };
            conn.Disconnected += r => events.Add("disconnected " + r.IsCleanShutdown);
            conn.Start();
            // A request of each side pending: the peer reads all of this end's before it closes.
            conn.Request(new MooMessage { Name = "x" }, m => events.Add("reply " + (m == null ? "null" : m.Verb)));
            peer.Send(Bytes(new MooMessage { Verb = "REQUEST", RequestId = "1", Name = "y" }));
            var buf = new byte[100];
            // The count is the formatted size of this end's own request, REQUEST 1 x. A TCP close
            // that leaves received data unread can send a reset instead of a clean end.
            for (int n = Bytes(new MooMessage { Verb = "REQUEST", RequestId = "1", Name = "x" }).Length; n > 0;)
                n -= peer.Receive(buf, Math.Min(n, buf.Length), SocketFlags.None);
            // Waiting for received ensures the request context's Disconnected handler is attached
            // before the connection ends.
            Assert.Equal("received", Next(events));

            if (dispose) conn.Dispose();
            else peer.Close();
            // Whichever side ends it, three events come in this order: the received request's
            // context, then the pending reply with null, then the connection.
            var seen = new[] { Next(events), Next(events), Next(events) };
            // A second Dispose and the peer's close afterwards must add no event.
            conn.Dispose();
            peer.Close();

            Assert.Equal(new[] { "request True", "reply null", "disconnected True" }, seen);
            // If an event is left over, it becomes the failure message.
            Assert.False(events.TryTake(out var extra, 100), extra);
        }

        // Serves a websocket on loopback that hands each connection to serve.
        static async Task<WebApplication> WebSocketServer(Func<WebSocket, Task> serve)
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 takes a free port, which the client later reads back from app.Urls.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.UseWebSockets();
            // Every request, whatever its path, is taken as a websocket, so /moo in the client's
            // URI matches nothing in particular.
            app.Run(async http => await serve(await http.WebSockets.AcceptWebSocketAsync()));
            await app.StartAsync();
            return app;
        }

        static async Task<MooConnection> WebSocketConnection(WebApplication app, BlockingCollection<object> events)
        {
            // Cleared as in SocketPair, so that callbacks run inline.
            SynchronizationContext.SetSynchronizationContext(null);
            var sock = new ClientWebSocket();
            await sock.ConnectAsync(new Uri(app.Urls.First().Replace("http:", "ws:") + "/moo"), CancellationToken.None);
            return Start(new MooClientWebSocketTransport(sock), events);
        }

        [Fact]
        public async Task WebSocketRequestGetsCompleteAndCloseFrameIsCleanShutdown()
        {
            await using var app = await WebSocketServer(async ws =>
            {
                // The request, gathered from its frames, is answered through the same parser and
                // formatter; the reply goes in two frames, then a close frame.
                var ms = new MemoryStream();
                var buf = new byte[4096];
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buf, CancellationToken.None);
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                new MooMessageParser().TryParse(ms.ToArray(), 0, (int)ms.Length, out var req);
                var reply = Bytes(new MooMessage { Verb = "COMPLETE", RequestId = req.RequestId, Name = "Success", Body = req.Body.Reverse().ToArray() });
                // Splitting the reply makes the client join a frame sent with endOfMessage false
                // to the one after it before parsing.
                int half = reply.Length / 2;
                await ws.SendAsync(new ArraySegment<byte>(reply, 0, half), WebSocketMessageType.Binary, false, CancellationToken.None);
                await ws.SendAsync(new ArraySegment<byte>(reply, half, reply.Length - half), WebSocketMessageType.Binary, true, CancellationToken.None);
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            });
            var events = new BlockingCollection<object>();
            using var conn = await WebSocketConnection(app, events);

            // The cast wraps past 255, so the 3000-byte body repeats the values 0 to 255.
            var body = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            var replies = new BlockingCollection<MooMessage>();
            conn.Request(new MooMessage { Name = "com.example:1/reverse", Body = body }, replies.Add);
            var got = Next(replies);
            var reason = (MooDisconnectReason)Next(events);

            Assert.Equal(("COMPLETE", "1", "Success"), (got.Verb, got.RequestId, got.Name));
            Assert.Equal(body.Reverse(), got.Body);
            // The server's close frame counts as a clean shutdown and carries no exception.
            Assert.True(reason.IsCleanShutdown);
            Assert.Null(reason.Exception);
        }

        [Fact]
        public async Task WebSocketFrameWithoutMessageEndsTheConnection()
        {
            await using var app = await WebSocketServer(async ws =>
            {
                // After the request, a frame that holds no Moo message; then wait for the client to go.
                await ws.ReceiveAsync(new byte[4096], CancellationToken.None);
                // A text frame of plain words cannot be parsed as a Moo message.
                await ws.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None);
                // Waits until the client drops, and ignores the error that the drop raises.
                try { await ws.ReceiveAsync(new byte[4096], CancellationToken.None); } catch (Exception) { }
            });
            var events = new BlockingCollection<object>();
            using var conn = await WebSocketConnection(app, events);
            var replies = new BlockingCollection<MooMessage>();
            conn.Request(new MooMessage { Name = "x" }, replies.Add);

            var reason = (MooDisconnectReason)Next(events);

            Assert.False(reason.IsCleanShutdown);
            Assert.NotNull(reason.Exception);
            // The request still pending when the connection failed is ended with a null reply.
            Assert.Null(Next(replies));
            // A request after the end gets the same null reply.
            conn.Request(new MooMessage { Name = "y" }, replies.Add);
            Assert.Null(Next(replies));
        }
    }
}
