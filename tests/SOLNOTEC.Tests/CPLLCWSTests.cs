using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// CPLLCWS with the native client (UseOwnClient false) and the own client (true).
    /// </summary>
    public class CPLLCWSTests
    {
        /// <summary>
        /// Upper bound for each wait, so a missing event fails the test after this long rather than
        /// hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Over 64 KiB; the server sends it in frames of 100, 70000 (64-bit length) and 300 bytes.
        /// </summary>
        private static readonly string Big = Text(100, 'a') + Text(70000, 'b') + Text(300, 'c');

        /// <summary>
        /// Cycles through 20 characters from first, so Text(25, 'a') is "a" to "t" followed by
        /// "abcde". Every character is ASCII, so the byte count equals the length, which the frame
        /// offsets used for Big rely on.
        /// </summary>
        private static string Text(int length, char first)
        {
            return string.Concat(Enumerable.Range(0, length).Select(i => (char)(first + i % 20)));
        }

        /// <summary>
        /// Blocks for the next callback message in arrival order and fails with "no message" once
        /// Wait has passed.
        /// </summary>
        private static string Next(BlockingCollection<string> messages)
        {
            string message;
            Assert.True(messages.TryTake(out message, Wait), "no message");
            return message;
        }

        /// <summary>
        /// WebSocket server on 127.0.0.1 that does the upgrade itself: /refuse answers 200, /wrong a
        /// wrong accept. Otherwise it pings every 100 ms (dropping a client whose pong is 1 s late),
        /// sends "hello" and Big, echoes each message and closes with "going away" on "close".
        /// </summary>
        private sealed class Server : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, and Port reads the chosen one back from
            /// LocalEndpoint after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

            public Server()
            {
                _listener.Start();
                // The accept loop never awaits Serve, so connections are served side by side. Once
                // Dispose stops the listener, the pending accept throws and the loop ends.
                Task.Run(async () =>
                {
                    while (true) _ = Serve(await _listener.AcceptTcpClientAsync());
                });
            }

            private async Task Serve(TcpClient tcp)
            {
                using (tcp)
                {
                    try
                    {
                        var stream = tcp.GetStream();
                        var request = new StringBuilder();
                        // Headers are read one byte at a time so reading stops exactly at the
                        // blank line ending them, leaving every later byte for the WebSocket that
                        // takes over the stream. A client that closes early ends the loop with a
                        // partial request.
                        var one = new byte[1];
                        while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1) request.Append((char)one[0]);
                        var text = request.ToString();
                        Requests.Enqueue(text);
                        var key = Regex.Match(text, @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                        // The accept value is the Base64 SHA-1 of the client's key joined to the
                        // WebSocket handshake GUID. For /wrong the GUID is left off, so the value
                        // cannot match what the client computes.
                        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + (text.StartsWith("GET /wrong") ? "" : "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))));
                        // A 200 answer to /refuse grants no upgrade, so no frame follows.
                        var answer = text.StartsWith("GET /refuse") ? "HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"
                            : "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n";
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
                        // Only a 101 answer goes on to frames. Any other answer returns here, and
                        // the using disposes the TcpClient.
                        if (!answer.Contains(" 101 ")) return;
                        // The server pings every 100 ms and aborts a client whose pong has not
                        // arrived within 1 s. The main test's 1200 ms pause is set against these
                        // two values.
                        using (var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromMilliseconds(100), KeepAliveTimeout = TimeSpan.FromSeconds(1) }))
                        {
                            var big = Encoding.UTF8.GetBytes(Big);
                            await ws.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, default);
                            // After "hello", Big goes out as one text message in three frames: 100
                            // bytes, then 70000 bytes (over 65535, so the frame needs the 64-bit
                            // length field), then the last 300 from offset 70100.
                            await ws.SendAsync(big.AsMemory(0, 100), WebSocketMessageType.Text, false, default);
                            await ws.SendAsync(big.AsMemory(100, 70000), WebSocketMessageType.Text, false, default);
                            await ws.SendAsync(big.AsMemory(70100), WebSocketMessageType.Text, true, default);
                            // 128 KiB holds the main test's 70000-byte echo in one piece, and
                            // count moves the write position across the frames of one message.
                            var buffer = new byte[1 << 17];
                            while (true)
                            {
                                var count = 0;
                                ValueWebSocketReceiveResult result;
                                // Gathers every frame of one message, so the echo goes back as a
                                // single frame however the client split it.
                                do
                                {
                                    result = await ws.ReceiveAsync(buffer.AsMemory(count), default);
                                    count += result.Count;
                                } while (!result.EndOfMessage);
                                // A close from the client returns without answering, and the
                                // usings then dispose the socket and the TCP connection.
                                if (result.MessageType == WebSocketMessageType.Close) return;
                                // The text "close" makes the server close first with the
                                // description "going away", which the main test looks for in the
                                // client's console output.
                                if (Encoding.UTF8.GetString(buffer, 0, count) == "close")
                                {
                                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "going away", default);
                                    return;
                                }
                                await ws.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Text, true, default);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// Stops only new connections; those already accepted keep running until they end on
            /// their own.
            /// </summary>
            public void Dispose()
            {
                _listener.Stop();
            }
        }

        /// <summary>
        /// One connection life cycle: open with a custom header, receive, echo three sizes, get
        /// closed by the server, then reopen twice through Close(true).
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OpensExchangesMessagesClosesAndReopens(bool ownClient)
        {
            using (var server = new Server())
            using (var ws = new CPLLCWS { UseOwnClient = ownClient })
            {
                var opened = new SemaphoreSlim(0);
                var closed = new SemaphoreSlim(0);
                var closedCount = 0;
                var messages = new BlockingCollection<string>();
                var console = new ConcurrentQueue<string>();
                // Semaphores count each open and close, so the same callback can be awaited again
                // after every reconnect.
                ws.onOpened = () => opened.Release();
                ws.onClosed = () => { Interlocked.Increment(ref closedCount); closed.Release(); };
                ws.onMessageReceived = messages.Add;
                ws.onConsole = console.Enqueue;
                ws.SetRequestHeader("X-Api-Token", "secret-1");
                Assert.True(ws.Link("ws://127.0.0.1:" + server.Port + "/app/key?v=1"));
                ws.Open();

                Assert.True(opened.Wait(Wait), "not opened");
                Assert.Equal("hello", Next(messages));
                Assert.Equal(Big, Next(messages));
                string request;
                // TryPeek gives the oldest request, which is this client's first handshake because
                // the server is new. The path, the query and the custom header must all reach it
                // unchanged.
                Assert.True(server.Requests.TryPeek(out request));
                Assert.StartsWith("GET /app/key?v=1 HTTP/1.1", request);
                Assert.Contains("X-Api-Token: secret-1\r\n", request, StringComparison.OrdinalIgnoreCase);

                // Outlives the server's pong deadline, so a client that does not answer pings is dropped.
                Thread.Sleep(1200);
                // The three lengths of 5, 1000 and 70000 characters fall in the three length
                // encodings of a client frame: up to 125, 126 to 65535, and above that.
                foreach (var length in new[] { 5, 1000, 70000 })
                {
                    var text = Text(length, 'A');
                    ws.Send(text);
                    Assert.Equal(text, Next(messages));
                }

                // The server answers "close" by closing. The test then expects one onClosed and a
                // console line that starts "Receive result not OK" and ends with the close
                // description.
                ws.Send("close");
                Assert.True(closed.Wait(Wait), "server close not reported");
                Assert.Contains(console, line => line.StartsWith("Receive result not OK") && line.EndsWith("going away"));

                // Close(true) on a connection the server has already closed: the test expects a
                // reconnect, a new "hello" and no second onClosed.
                ws.Close(true);
                Assert.True(opened.Wait(Wait), "not reopened");
                Assert.Equal("hello", Next(messages));
                Assert.Equal(1, closedCount);

                // Close(true) on an open connection: the test expects exactly one onClosed,
                // followed by a new onOpened.
                ws.Close(true);
                Assert.True(closed.Wait(Wait), "close not reported");
                Assert.True(opened.Wait(Wait), "not reopened after close");
                Assert.Equal(2, closedCount);
            }
        }

        /// <summary>
        /// No listener, an upgrade answered 200 and one with a wrong accept: onError, a retry, never onOpened.
        /// </summary>
        [Theory]
        [InlineData(false, null)]
        [InlineData(true, null)]
        [InlineData(false, "/refuse")]
        [InlineData(true, "/refuse")]
        [InlineData(false, "/wrong")]
        [InlineData(true, "/wrong")]
        public void FailedConnectRaisesErrorAndRetries(bool ownClient, string path)
        {
            // A MaxRetryDelay of 1 keeps the pause before the next attempt short, so both errors
            // can arrive within Wait.
            using (var server = new Server())
            using (var ws = new CPLLCWS { UseOwnClient = ownClient, MaxRetryDelay = 1 })
            {
                var port = server.Port;
                // The port is read before the listener stops. With no path given, the client dials
                // a port nobody listens on, and the connect itself fails.
                if (path == null) server.Dispose();
                var errors = new SemaphoreSlim(0);
                var opened = false;
                ws.onOpened = () => opened = true;
                ws.onError = e => errors.Release();
                ws.Link("ws://127.0.0.1:" + port + (path ?? "/app"));
                ws.Open();

                // Two onError calls are needed, one for the failed first attempt and one for a
                // retry that fails again, and onOpened must never run.
                Assert.True(errors.Wait(Wait), "no error");
                Assert.True(errors.Wait(Wait), "not tried again");
                Assert.False(opened);
                // For /refuse and /wrong the retry must reach the server, so at least two
                // handshakes are recorded.
                if (path != null) Assert.True(server.Requests.Count >= 2);
            }
        }

        /// <summary>
        /// Inside stubs/BelratiaCloud/offline.sh only (BELRATIA_CA set): the stand-in push service over wss.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PushServiceAnswersPingOverWss(bool ownClient)
        {
            if (Environment.GetEnvironmentVariable("BELRATIA_CA") == null) return;
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "BelratiaCloud", "accounts.json"))) dir = dir.Parent;
            using (var account = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir.FullName, "stubs", "BelratiaCloud", "accounts.json"))))
            using (var ws = new CPLLCWS { UseOwnClient = ownClient })
            {
                var messages = new BlockingCollection<string>();
                ws.onMessageReceived = messages.Add;
                Assert.True(ws.Link("wss://ws-" + account.RootElement.GetProperty("cluster").GetString() + ".pusher.com/app/" + account.RootElement.GetProperty("app_key").GetString() + "?protocol=7"));
                ws.Open();

                Assert.Contains("pusher:connection_established", Next(messages));
                ws.Send("{\"event\":\"pusher:ping\"}");
                Assert.Contains("pusher:pong", Next(messages));
            }
        }
    }
}
