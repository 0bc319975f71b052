using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// WebSocket client for SOLNOTEC SDK communication.
    /// 
    /// • Connects on a background thread and retries with a growing delay until connected or closed.
    /// • Optional request headers are applied during the WebSocket opening handshake.
    /// • Received messages are decoded as UTF8 text and passed to onMessageReceived.
    /// • UseOwnClient selects the raw socket client instead of the native .NET WebSocket client.
    /// </summary>
    public class CPLLCWS : IDisposable
    {
        /// <summary>
        /// Raised after a WebSocket connection is successfully established.
        /// 
        /// Callback holder:
        ///     Set <see cref="onOpened"/> to an Action that should run whenever the WebSocket is connected.
        /// 
        /// Important notes:
        ///     • This must remain a callback holder and must not use an EventHandler.
        ///     • The callback runs on the WebSocket connection thread.
        ///     • Do not block this callback waiting for socket send/receive to complete.
        ///     • Consumers override the behavior by assigning their own Action.
        /// </summary>
        public Action onOpened;

        /// <summary>
        /// Raised when the WebSocket connection cannot be established or is lost.
        /// 
        /// Callback holder:
        ///     Set <see cref="onError"/> to an Action that accepts the connection/error message.
        /// 
        /// Important notes:
        ///     • The string holds the failure reason, including inner exception messages.
        ///     • This must remain a callback holder and must not use an EventHandler.
        ///     • Consumers override the behavior by assigning their own Action&lt;string&gt;.
        /// </summary>
        public Action<string> onError;

        /// <summary>
        /// Raised after an opened WebSocket connection closes.
        /// 
        /// Callback holder:
        ///     Set <see cref="onClosed"/> to an Action that should run after socket teardown.
        /// 
        /// Important notes:
        ///     • The callback is guarded so it is raised only once per connection.
        ///     • This must remain a callback holder and must not use an EventHandler.
        ///     • Consumers override the behavior by assigning their own Action.
        /// </summary>
        public Action onClosed;

        /// <summary>
        /// Raised when the WebSocket receives a message.
        /// 
        /// Callback holder:
        ///     Set <see cref="onMessageReceived"/> to an Action that accepts the received message text.
        /// 
        /// Important notes:
        ///     • The message is decoded as UTF8 text.
        ///     • This must remain a callback holder and must not use an EventHandler.
        ///     • Consumers override the behavior by assigning their own Action&lt;string&gt;.
        /// </summary>
        public Action<string> onMessageReceived;

        /// <summary>
        /// Raised whenever this WebSocket or one of its callbacks detects an exception.
        /// 
        /// Callback holder:
        ///     Set <see cref="onException"/> to an Action that accepts context text and the exception.
        /// 
        /// Important notes:
        ///     • Context text identifies the operation that failed, such as connect, send, receive, or close.
        ///     • This must remain a callback holder and must not use an EventHandler.
        ///     • Consumers override the behavior by assigning their own Action&lt;string, Exception&gt;.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Raised for diagnostic console-style messages from WebSocket operations.
        /// 
        /// Callback holder:
        ///     Set <see cref="onConsole"/> to an Action that accepts diagnostic text.
        /// 
        /// Important notes:
        ///     • The callback should not be used as a control-flow signal.
        ///     • This must remain a callback holder and must not use an EventHandler.
        ///     • Consumers override the behavior by assigning their own Action&lt;string&gt;.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Holds the connected state.
        /// </summary>
        private bool _Connected;

        /// <summary>
        /// Selects the raw socket client implementation instead of the native WebSocket client.
        /// </summary>
        private bool _UseOwnClient;

        /// <summary>
        /// Stores the WebSocket URL used for connect and reconnect attempts.
        /// </summary>
        private string _serverUrl;

        /// <summary>
        /// Coordinates opened/error/closed callbacks for the current WebSocket client only.
        /// </summary>
        private sealed class ConnectionState
        {
            /// <summary>
            /// Cancels receive/send waits and callback emission for one connection attempt.
            /// </summary>
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();

            /// <summary>
            /// Holds the current WebSocket client.
            /// </summary>
            public IWebSocketClient Client;

            /// <summary>
            /// Allows the close callback to fire only once for this connection.
            /// </summary>
            public int CloseFlag;
        }

        /// <summary>
        /// Protects connection state, connection thread, request headers, and the reconnect timer.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Serializes sends and close on the active client.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Stores the active connection state.
        /// </summary>
        private ConnectionState _Context;

        /// <summary>
        /// Stores the thread that runs connect/receive work.
        /// </summary>
        private Thread _ConnectionThread;

        /// <summary>
        /// Maximum time in seconds allowed for the connect and WebSocket upgrade.
        /// </summary>
        private int _ConnectTimeout = 10;
        /// <summary>
        /// Pending one-shot timer that calls Reconnect; replaced under _syncRoot on each
        /// Close(true) and disposed by Dispose.
        /// </summary>
        private SOLNOTECTimer _reconnectTimer;
        /// <summary>
        /// Volatile so Open, Send and Reconnect on other threads see Dispose without taking the
        /// lock.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Maximum time in seconds allowed for WebSocket send operations.
        /// </summary>
        private int _SendTimeout = 10;

        /// <summary>
        /// Maximum delay in seconds between connect attempts.
        /// </summary>
        private int _MaxRetryDelay = 30;

        /// <summary>
        /// Stores optional WebSocket handshake headers for API-key/token authentication.
        /// </summary>
        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Provides the SIMPL-visible Connected property.
        /// </summary>
        public bool Connected
        {
            // Set by the connection thread and by Close/Dispose; it is a plain flag and is not
            // synchronized with _Context.
            get { return _Connected; }
            set { _Connected = value; }
        }

        /// <summary>
        /// Provides the SIMPL-visible ConnectTimeout property.
        /// </summary>
        public int ConnectTimeout
        {
            get { return _ConnectTimeout; }
            set { _ConnectTimeout = value; }
        }

        /// <summary>
        /// Provides the SIMPL-visible SendTimeout property.
        /// </summary>
        public int SendTimeout
        {
            get { return _SendTimeout; }
            set { _SendTimeout = value; }
        }

        /// <summary>
        /// Provides the SIMPL-visible MaxRetryDelay property.
        /// </summary>
        public int MaxRetryDelay
        {
            get { return _MaxRetryDelay; }
            set { _MaxRetryDelay = value; }
        }

        /// <summary>
        /// Provides the SIMPL-visible UseOwnClient property.
        /// </summary>
        public bool UseOwnClient
        {
            get { return _UseOwnClient; }
            set { _UseOwnClient = value; }
        }

        /// <summary>
        /// Sets one optional WebSocket request header used during the opening handshake.
        /// 
        /// Call before Open to add or change headers such as an API key or token.
        /// </summary>
        /// <param name="name">WebSocket handshake header name. Empty names are ignored.</param>
        /// <param name="value">WebSocket handshake header value. Empty values remove the named header.</param>
        public void SetRequestHeader(string name, string value)
        {
            // Logs only the name, so header values such as tokens never reach the console
            // callback.
            if (onConsole != null) onConsole("Setting request header: " + name);

            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            lock (_syncRoot)
            {
                // An empty value means remove, so a header can never be sent with an empty value.
                if (string.IsNullOrEmpty(value))
                {
                    _requestHeaders.Remove(name);
                    return;
                }

                // Names compare case-insensitively, so "Authorization" and "authorization" replace
                // one another.
                _requestHeaders[name] = value;
            }
        }

        /// <summary>
        /// Clears all optional WebSocket handshake headers before the next connection attempt.
        /// 
        /// Use empty string header values to remove one header. ClearRequestHeaders() removes every configured header.
        /// </summary>
        public void ClearRequestHeaders()
        {
            if (onConsole != null) onConsole("Clearing all request headers...");
            lock (_syncRoot)
            {
                _requestHeaders.Clear();
            }
        }

        /// <summary>
        /// Stores the target WebSocket URL and validates the ws/wss scheme.
        /// 
        /// Important notes:
        /// • The URL must be ws or wss.
        /// • This method does not open a connection.
        /// • On failure the configured URL is left unchanged.
        /// </summary>
        /// <param name="url">WebSocket endpoint URL using ws:// or wss://.</param>
        /// <returns>True when the URL is accepted; false when parsing or scheme validation fails.</returns>
        public bool Link(string url)
        {
            try
            {
                if(onConsole != null) onConsole("Linking to url: " + url);

                var uri = new Uri(url);

                if (uri.Scheme != "ws" && uri.Scheme != "wss")
                    throw new ArgumentException("Destination URL must use either ws or wss scheme (not: " + uri.Scheme + ")!");

                // Stores the original text, not the parsed Uri; Run parses it again on each
                // connection.
                _serverUrl = url;
                return true;
            }
            catch (Exception ex)
            {
                if (onException != null) onException("Linking url.", ex);
            }

            return false;
        }

        /// <summary>
        /// Starts one connection attempt on a background thread.
        /// 
        /// Important notes:
        /// • Calling Open while a connection is active logs that a connect is already in progress.
        /// • The ConnectTimeout setting covers the client handshake connect.
        /// • The SendTimeout setting covers send operations.
        /// </summary>
        public void Open()
        {
            if (_disposed)
            {
                if (onConsole != null) onConsole("Disposed, not opening.");
                return;
            }

            if (string.IsNullOrEmpty(_serverUrl))
            {
                if (onException != null) onException("WebSocket connection failed.", new InvalidOperationException("No WebSocket URL is configured. Call Link() before Open()."));
                return;
            }

            lock (_syncRoot)
            {
                // A non-null context means a thread is connecting or receiving; a second Open
                // never starts a parallel thread.
                if (_Context != null)
                {
                    if (onConsole != null) onConsole("Still connecting...");
                    return;
                }

                var context = new ConnectionState();
                // The context is captured by the lambda so the thread keeps working on its own
                // state even after Close clears _Context.
                var thread = new Thread(() => Run(context))
                {
                    IsBackground = true,
                    Name = "CPLLCWS connection"
                };

                // Published before Start so a Close racing with the new thread can find and cancel
                // it.
                _Context = context;
                _ConnectionThread = thread;
                thread.Start();
            }
        }

        /// <summary>
        /// Runs the blocking connect and receive work until the socket closes or cancellation is requested.
        /// </summary>
        /// <param name="context">Connection state owned by the background thread.</param>
        private void Run(ConnectionState context)
        {
            var attempt = 0;
            var opened = false;
            try
            {
                // Read once per thread; a Link call during retries takes effect only on the next
                // Open.
                var uri = new Uri(_serverUrl);
                if (uri.Scheme == "wss" && !UseOwnClient)
                {
                    // Process-wide setting shared by every ServicePointManager user; it accepts
                    // only certificates without policy errors.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                }

                while (true) // Retry until connected or cancelled
                {
                    if (context.Cancellation.IsCancellationRequested) return;

                    attempt ++;
                    if (onConsole != null) onConsole($"Connecting (attempt {attempt}) WS: {_serverUrl} OwnClient: {UseOwnClient}");

                    // A fresh client per attempt, because a failed client is disposed in Cleanup
                    // and cannot be reused.
                    var candidate = !UseOwnClient ? (IWebSocketClient)new NativeWebSocketClient(onConsole) : new RawWebSocketClient(onConsole);

                    Dictionary<string, string> headers;
                    lock (_syncRoot)
                    {
                        context.Client = candidate;
                        // Headers are copied under the lock so SetRequestHeader on another thread
                        // cannot change them mid-handshake.
                        headers = new Dictionary<string, string>(_requestHeaders, StringComparer.OrdinalIgnoreCase);
                    }

                    try
                    {
                        // Zero or negative timeouts fall back to 10 seconds.
                        candidate.Connect(uri, headers, ConnectTimeout > 0 ? ConnectTimeout : 10, context.Cancellation.Token);
                        break; // Connected – exit retry loop
                    }
                    catch (Exception ex) when (IsConnectionException(ex) && !context.Cancellation.IsCancellationRequested)
                    {
                        Cleanup(context, candidate);
                        // Linear backoff capped by MaxRetryDelay, e.g. attempts 1, 2, 3 wait 2, 4,
                        // 6 s and from attempt 15 on 30 s at the default cap.
                        var delay = Math.Min(attempt * 2, MaxRetryDelay > 0 ? MaxRetryDelay : 30);
                        var reason = DescribeChain(ex);
                        if (onConsole != null) onConsole($"Attempt {attempt}: {reason}. Retrying in {delay}s");
                        RaiseError(reason);
                        // Waiting on the token's handle lets Close end the delay at once instead
                        // of sleeping it out.
                        if (context.Cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(delay)))
                        {
                            return; // Cancelled during wait
                        }
                    }
                }
                // Close may cancel after Connect succeeded; the opened callback is then skipped.
                if (context.Cancellation.IsCancellationRequested) return;

                // Set before the callbacks so the finally block raises onClosed only for
                // connections that really opened.
                opened = true;
                Connected = true;
                if (onConsole != null) onConsole("Connected");
                // Runs on this connection thread; a blocking handler delays Receive.
                RaiseCallback(onOpened, "Opened callback failed");
                Receive(context);
            }
            catch (OperationCanceledException) when (context.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                if (!context.Cancellation.IsCancellationRequested)
                {
                    if (onException != null) onException(opened ? "Receive failed." : "WebSocket connection failed.", ex);
                }
            }
            finally
            {
                IWebSocketClient closing;
                lock (_syncRoot)
                {
                    closing = context.Client;
                    context.Client = null;
                    // Only clear the manager's shared references when this context is still current,
                    // so a stale completion from an aborted thread cannot wipe a newly started connection.
                    if (ReferenceEquals(_Context, context))
                    {
                        _Context = null;
                        _ConnectionThread = null;
                        Connected = false;
                    }
                }
                try
                {
                    if (closing != null) closing.Dispose();
                }
                catch
                {
                }

                // Dispose the context cancellation source once its work has finished.
                try
                {
                    context.Cancellation.Dispose();
                }
                catch
                {
                }
                if (onConsole != null) onConsole("Connection thread exiting…");
                // CloseFlag makes this a no-op when Close already raised onClosed for this
                // context.
                if (opened) RaiseClosed(context);
            }
        }

        /// <summary>
        /// Classifies TCP/TLS/WebSocket connection failures that can be retried.
        /// </summary>
        private static bool IsConnectionException(Exception ex)
        {
            // AggregateException is retried whatever its inner exceptions are.
            return ex is WebSocketException || ex is OperationCanceledException || ex is WebException ||
                   ex is IOException || ex is SocketException || ex is AuthenticationException ||
                   ex is AggregateException;
        }

        /// <summary>
        /// Flattens the first-error summary with inner exception causes for diagnostic messages.
        /// </summary>
        private static string DescribeChain(Exception ex)
        {
            var sb = new StringBuilder(ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                sb.Append(" — " + inner.Message);
            return sb.ToString();
        }

        /// <summary>
        /// Sends one text message on the active connection.
        /// 
        /// Important notes:
        /// • When not connected and no connection is pending, a connection is opened and the message is dropped.
        /// • The configured SendTimeout is applied to this send operation.
        /// </summary>
        /// <param name="message">Text message to send.</param>
        public void Send(string message)
        {
            IWebSocketClient socket;
            ConnectionState context;
            lock (_syncRoot)
            {
                context = _Context;
                socket = context == null ? null : context.Client;
            }
            // IsOpen is read twice, so the logged state and the check below can differ.
            var stateString = socket == null ? "null" : socket.IsOpen().ToString();
            if (onConsole != null) onConsole("Sending... State: " + stateString + " Message: " + message);
            if (socket == null || !socket.IsOpen())
            {
                if (onConsole != null) onConsole("Not connected, not sending...");
                // With no context a Send triggers Open, but this message is dropped, not queued.
                if (context == null && !_disposed && !string.IsNullOrEmpty(_serverUrl))
                {
                    Open();
                }
                return;
            }

            // Serializes with other sends and with Cleanup's Close, so a close frame never
            // interleaves a message frame.
            _sendLock.Wait();
            try
            {
                // A null message is sent as an empty text frame.
                socket.Send(Encoding.UTF8.GetBytes(message ?? string.Empty), SendTimeout > 0 ? SendTimeout : 10, context.Cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                if (onConsole != null) onConsole("Cancellation requested — not sending...");
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is IOException || ex is WebSocketException)
            {
                if (onConsole != null) onConsole("Send skipped after close: " + ex.Message);
            }
            catch (Exception ex)
            {
                if (onException != null) onException("Send failed.", ex);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Runs the active WebSocket receive loop until the client closes or cancellation is requested.
        /// </summary>
        private void Receive(ConnectionState context)
        {
            IWebSocketClient socket;
            lock (_syncRoot)
            {
                socket = context.Client;
            }

            if (socket == null) return;

            try
            {
                while (!context.Cancellation.IsCancellationRequested && socket.IsOpen())
                {
                    using (var stream = new MemoryStream())
                    {
                        string finalStreamStatus;
                        if (!socket.Receive(stream, context.Cancellation.Token, out finalStreamStatus))
                        {
                            // A false Receive closes the socket and returns normally, so no
                            // onError is raised for this path.
                            if (onConsole != null) onConsole("Receive result not OK. Reason: " + finalStreamStatus);
                            socket.Close();
                            return;
                        }

                        // GetBuffer may be larger than the data; Length bounds the decode to bytes
                        // actually received.
                        var raw = Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
                        try
                        {
                            // Handler exceptions are reported but do not end the receive loop.
                            if (onMessageReceived != null) onMessageReceived(raw);
                        }
                        catch (Exception ex)
                        {
                            if (onException != null) onException("Message callback failed.", ex);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (context.Cancellation.IsCancellationRequested)
            {
            }
            catch (ObjectDisposedException) when (context.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is WebSocketException || ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                if (context.Cancellation.IsCancellationRequested) return;
                var reason = DescribeChain(ex);
                if (onConsole != null) onConsole("Receive ended: " + reason + ". Open: " + socket.IsOpen() + ". Reconnecting...");
                // The receive path only reports the loss; the thread then exits, and reconnection
                // needs Open, Send or Close(true).
                RaiseError("Connection lost: " + reason);
            }
        }

        /// <summary>
        /// Closes the current WebSocket client and cancels connect/receive/send work.
        /// </summary>
        /// <param name="reset">True schedules a re-open one second after closing; false only closes.</param>
        public void Close(bool reset = false)
        {
            if (onConsole != null) onConsole("SOLNOTEC WS Close called (reset=" + reset + ")");
            try
            {
                ConnectionState context;
                Thread thread;
                lock (_syncRoot)
                {
                    context = _Context;
                    thread = _ConnectionThread;
                    // Cleared first under the lock so the exiting thread's finally sees a
                    // different context and leaves newer state alone.
                    _Context = null;
                    _ConnectionThread = null;
                }

                if (context != null)
                {
                    Cleanup(context, thread);
                    Connected = false;
                    // May run before the thread's finally; CloseFlag keeps onClosed to one call.
                    RaiseClosed(context);
                }

                // Dispose takes no reconnect path, even when called with reset true.
                if (_disposed) return;

                if (reset)
                {
                    lock (_syncRoot)
                    {
                        // Only one pending reconnect exists; a repeat Close(true) restarts the
                        // one-second delay.
                        _reconnectTimer?.Dispose();
                        _reconnectTimer = new SOLNOTECTimer(Reconnect, 1, false, false);
                    }
                }

            }
            catch (Exception ex)
            {
                if (onException != null) onException("Closing socket.", ex);
            }

        }

        /// <summary>
        /// Order matters: graceful close, then cancel, then abort, then wait for the thread to
        /// finish.
        /// </summary>
        private void Cleanup(ConnectionState context, Thread thread)
        {
            IWebSocketClient socket;
            lock (_syncRoot)
            {
                socket = context.Client;
            }

            // The close is skipped if a send holds the lock for over 2 seconds; Abort below still
            // tears the socket down.
            if (socket != null && socket.IsOpen() && _sendLock.Wait(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    socket.Close();
                }
                finally
                {
                    _sendLock.Release();
                }
            }

            try
            {
                context.Cancellation.Cancel();
            }
            catch
            {
            }

            try
            {
                if (socket != null)
                {
                    socket.Abort();
                }
            }
            catch
            {
            }
            // Joining itself would deadlock, so a Close called from a callback on the connection
            // thread skips the join.
            if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread) && !thread.Join(TimeSpan.FromSeconds(3)))
            {
                // After 3 seconds the thread is left running; its finally leaves shared state
                // alone because _Context has changed.
                if (onConsole != null) onConsole("Connection thread cancellation - Timeout.");
            }

        }

        /// <summary>
        /// Used for failed attempts; it clears context.Client only if it still points at this
        /// candidate.
        /// </summary>
        private void Cleanup(ConnectionState context, IWebSocketClient socket)
        {
            lock (_syncRoot)
            {
                if (ReferenceEquals(context.Client, socket))
                {
                    context.Client = null;
                }
            }

            try
            {
                socket.Dispose();
            }
            catch
            {
            }
        }

        private void RaiseClosed(ConnectionState context)
        {
            // First caller sets the flag to 1; every later caller sees 1 and returns.
            if (Interlocked.Exchange(ref context.CloseFlag, 1) != 0) return;
            RaiseCallback(onClosed, "Closed callback failed");
        }

        private void RaiseError(string error)
        {
            try
            {
                if (onError != null) onError(error);
            }
            catch (Exception ex)
            {
                if (onException != null) onException("Error callback failed.", ex);
            }
        }

        private void RaiseCallback(Action callback, string message)
        {
            if (callback == null) return;

            try
            {
                callback();
            }
            catch (Exception ex)
            {
                if (onException != null) onException(message, ex);
            }
        }


        /// <summary>
        /// Disposes this WebSocket manager and closes any connection it owns.
        /// 
        /// Important notes:
        /// • No reconnect is scheduled and any pending reconnect timer is disposed.
        /// • The closed callback is not raised for the connection torn down here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (onConsole != null) onConsole("Disposing socket.");

            try
            {
                ConnectionState context;
                Thread thread;
                lock (_syncRoot)
                {
                    _reconnectTimer?.Dispose();
                    _reconnectTimer = null;
                    context = _Context;
                    thread = _ConnectionThread;
                    _Context = null;
                    _ConnectionThread = null;
                }

                if (context != null)
                {
                    // _disposed is set above, so a late reconnect timer callback will not reopen.
                    Interlocked.Exchange(ref context.CloseFlag, 1);
                    Cleanup(context, thread);
                }
                Connected = false;
            }
            catch (Exception ex)
            {
                if (onException != null) onException("Disposing socket.", ex);
            }
        }
        /// <summary>
        /// Runs on the timer callback; Open is a no-op when a connection already exists.
        /// </summary>
        private void Reconnect()
        {
            if (onConsole != null)
            {
                onConsole("Reconnecting…");
            }
            if (!_disposed)
            {
                Open();
            }
        }
    }


}
