/*
 * Tests HttpApiClient end to end against a real loopback HTTP server that sends each request back
 * as JSON, so every assertion reads what the client actually put on the wire. The nested
 * EchoServer owns an HttpListener and a background accept thread. It hands each request to the
 * thread pool, so a stalled request never blocks the next one. Each test starts a server and a
 * client, links the client to the server's URL, makes calls, and compares the echoed method, path,
 * headers, content type and body. Three special paths make the server answer 500, set a cookie or
 * stall, which drives the error, cookie and timeout tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class HttpApiClientTests
    {
        /// <summary>What the echo server saw: method, path, content type, lower-cased headers and body.</summary>
        public class Echo
        {
            /// <summary>
            /// Lower-case public fields are written and read back under the same names by
            /// JsonConvert, so the client's generic JSON readers can fill an Echo directly; body is
            /// the raw request text, never parsed.
            /// </summary>
            public string method, path, type, body;
            /// <summary>
            /// Keys are lower-cased by Answer, so tests look up "x-api-token" rather than
            /// "X-Api-Token".
            /// </summary>
            public Dictionary<string, string> headers;
        }

        /// <summary>
        /// HttpListener on 127.0.0.1 and a free port answering every request with an Echo as JSON.
        /// /fail answers 500, /cookie adds "Set-Cookie: sid=abc123; Path=/", /slow waits 10 s first.
        /// </summary>
        sealed class EchoServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Cancelled by Dispose so a /slow handler waiting on its handle wakes at once instead
            /// of holding a pool thread for the full 10 s.
            /// </summary>
            readonly CancellationTokenSource stop = new CancellationTokenSource();
            public readonly string Url;

            public EchoServer()
            {
                // The port found free can be taken between probe.Stop and listener.Start, so
                // binding is retried. Attempts 0 to 4 are caught; on attempt 5 the filter no
                // longer matches and the HttpListenerException leaves the constructor.
                for (int attempt = 0; ; attempt++)
                {
                    // Binding to port 0 lets the OS choose a free port; the probe is stopped at
                    // once so HttpListener can take that port.
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    Url = "http://127.0.0.1:" + port + "/";
                    // The catch clears this prefix before the next try, so a failed port is never
                    // left registered on the listener.
                    listener.Prefixes.Add(Url);
                    try { listener.Start(); break; }
                    catch (HttpListenerException) when (attempt < 5) { listener.Prefixes.Clear(); }
                }
                // A background thread cannot keep the test process alive if a server is left
                // undisposed.
                new Thread(Loop) { IsBackground = true }.Start();
            }

            void Loop()
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext blocks until a request arrives; once Dispose closes the listener
                    // it throws, and returning ends the thread.
                    try { context = listener.GetContext(); }
                    catch { return; }
                    // Handing off to the pool keeps accepting while a /slow request sleeps up to
                    // 10 s.
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }

            void Answer(HttpListenerContext context)
            {
                try
                {
                    var request = context.Request;
                    // AbsolutePath drops the query, so a call to "api/get?x=1" echoes the path
                    // "/api/get".
                    var echo = new Echo { method = request.HttpMethod, path = request.Url.AbsolutePath, type = request.ContentType, headers = new Dictionary<string, string>() };
                    foreach (string key in request.Headers.AllKeys)
                        echo.headers[key.ToLowerInvariant()] = request.Headers[key];
                    // The body is read as UTF-8 text whatever the declared content type; a request
                    // with no body echoes "".
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        echo.body = reader.ReadToEnd();
                    // Waits 10000 ms unless Dispose cancels first; the client may have timed out
                    // by then, and the failed write is swallowed below.
                    if (echo.path == "/slow") stop.Token.WaitHandle.WaitOne(10000);
                    if (echo.path == "/cookie") context.Response.Headers.Add("Set-Cookie", "sid=abc123; Path=/");
                    // Only /fail gets 500; every other path, known or not, gets 200 with the echo.
                    context.Response.StatusCode = echo.path == "/fail" ? 500 : 200;
                    context.Response.ContentType = "application/json";
                    byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(echo));
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
                catch { } // the client may have gone (timeout) or the server stopped
            }

            public void Dispose()
            {
                // Cancel comes first so a stalled /slow handler is released, then closing the
                // listener makes GetContext throw and ends Loop.
                stop.Cancel();
                listener.Close();
            }
        }

        [Fact]
        public void RestCallsReachTheServerWithBodiesHeadersAndAuthAndBringBackItsAnswer()
        {
            using (var server = new EchoServer())
            using (var client = new HttpApiClient())
            {
                Assert.True(client.Link(server.Url));
#pragma warning disable SYSLIB0014, SYSLIB0039
                // SecurityProtocol is process-wide; masking with Tls and Tls11 and getting 0 means
                // neither old protocol is enabled after Link.
                Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & (SecurityProtocolType.Tls | SecurityProtocolType.Tls11));
#pragma warning restore SYSLIB0014, SYSLIB0039
                client.AddDefaultHeader("X-Api-Token", "tok1");
                client.AddBearerAuthentication("bear");

                Echo get = client.getJSON<Echo>("api/get?x=1");
                Assert.Equal("GET", get.method);
                Assert.Equal("/api/get", get.path);
                // The default header and bearer token set above are seen on this later request, so
                // they persist on the client.
                Assert.Equal("tok1", get.headers["x-api-token"]);
                Assert.Equal("Bearer bear", get.headers["authorization"]);
                Assert.Equal("application/json", get.headers["accept"]);

                Echo text = JsonConvert.DeserializeObject<Echo>(client.getString("api/text"));
                Assert.Equal("/api/text", text.path);

                Echo json = client.postJSON<Echo>("api/json", new { a = 1, b = "x" });
                Assert.Equal("POST", json.method);
                // JSON bodies are compact, with properties in declaration order and no spaces.
                Assert.Equal("{\"a\":1,\"b\":\"x\"}", json.body);
                Assert.StartsWith("application/json", json.type);

                // A string dictionary goes out as a form, not JSON: "S 1" becomes "S+1", "a&b"
                // becomes "a%26b", and pairs keep insertion order.
                Echo form = client.postJSON<Echo>("api/form", new Dictionary<string, string> { { "serial_number", "S 1" }, { "channel_name", "a&b" } });
                Assert.Equal("serial_number=S+1&channel_name=a%26b", form.body);
                Assert.Equal("application/x-www-form-urlencoded", form.type);

                Echo put = client.putJSON<Echo>("api/put", new { t = 38.5 });
                Assert.Equal(new[] { "PUT", "/api/put", "{\"t\":38.5}" }, new[] { put.method, put.path, put.body });

                Echo patch = client.patchJSON<Echo>("api/patch", new { on = true });
                Assert.Equal(new[] { "PATCH", "/api/patch", "{\"on\":true}" }, new[] { patch.method, patch.path, patch.body });

                client.deleteNoResponse("api/item/7");
                // getContentJSON reads the content of the client's last response, here the echo of
                // the DELETE.
                Echo delete = client.getContentJSON<Echo>();
                Assert.Equal(new[] { "DELETE", "/api/item/7" }, new[] { delete.method, delete.path });

                // The extra header and content type apply to this call only; the answer comes back
                // as raw bytes to decode by hand.
                byte[] raw = client.postBytes("api/bytes", Encoding.UTF8.GetBytes("raw-data"), new Dictionary<string, string> { { "X-Extra", "e1" } }, "application/x-test");
                Echo bytes = JsonConvert.DeserializeObject<Echo>(Encoding.UTF8.GetString(raw));
                Assert.Equal(new[] { "POST", "raw-data", "application/x-test", "e1" }, new[] { bytes.method, bytes.body, bytes.type, bytes.headers["x-extra"] });

                // A 500 answer yields null rather than an exception, and Response still holds that
                // failed answer's status.
                Assert.Null(client.getJSON<Echo>("fail"));
                Assert.Equal(HttpStatusCode.InternalServerError, client.Response.StatusCode);
            }
        }

        [Fact]
        public void CookiesComeFromTheSetCookieHeaderOrTheContainerAndSecretsAreMasked()
        {
            var sid = new KeyValuePair<string, string>("sid", "abc123");
            using (var server = new EchoServer())
            using (var off = new HttpApiClient())
            using (var on = new HttpApiClient(true))
            {
                Assert.True(off.Link(server.Url));
                off.getString("cookie");
                // Without the container, GetCookie finds the pair in the last answer's Set-Cookie
                // header; an unknown name gives a pair whose Value is null.
                Assert.Equal(sid, off.GetCookie("sid"));
                Assert.Null(off.GetCookie("other").Value);

                Assert.True(on.Link(server.Url));
                on.getString("cookie");
                Echo next = on.getJSON<Echo>("after");
                // The client built with true sends the cookie from the earlier answer back on the
                // next request.
                Assert.Equal("sid=abc123", next.headers["cookie"]);
                // The last answer set no cookie, so this one can only come from the container.
                Assert.Equal(sid, on.GetCookie("sid"));
            }

            // Mask keeps the last four characters: "abcdefgh" has 8, so 4 stars then "efgh"; "abc"
            // becomes three stars and null becomes "(empty)".
            Assert.Equal("****efgh", HttpApiClient.Mask("abcdefgh"));
            Assert.Equal("***", HttpApiClient.Mask("abc"));
            Assert.Equal("(empty)", HttpApiClient.Mask(null));
        }

        [Fact]
        public void AServerSlowerThanTimeOutGivesOnTimeoutAndRequestTimeout()
        {
            using (var server = new EchoServer())
            using (var client = new HttpApiClient())
            {
                Assert.True(client.Link(server.Url));
                client.TimeOut = 1;
                int timeouts = 0;
                client.onTimeout = () => timeouts++;
                var watch = Stopwatch.StartNew();

                // The bounds of 0.9 to 8 s show the call gave up near the one-second TimeOut, well
                // before the server's 10 s reply.
                Assert.Null(client.getJSON<Echo>("slow", 1));
                Assert.Equal(1, timeouts);
                // A timeout yields null, raises onTimeout exactly once, and leaves Response with
                // status 408 RequestTimeout.
                Assert.Equal(HttpStatusCode.RequestTimeout, client.Response.StatusCode);
                Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 8);
            }
        }
    }
}
