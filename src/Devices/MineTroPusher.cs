/*
 * Keeps one private-encrypted Pusher channel subscribed over a CPLLCWS socket and passes its
 * events to the owner through public delegate fields. Start links and opens the socket. The
 * server's connection_established message triggers onAuthorize, whose string is sent in a
 * subscribe message, and subscription_succeeded marks the object subscribed and fires
 * onConnected(true). A heartbeat sends a ping after the server goes quiet and closes the socket if
 * no reply follows, and each close reported while running schedules a reopen with a doubling
 * delay. Socket callbacks, timers and public calls share the socket, the timers and the timing
 * fields under _syncRoot.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroPusher : IDisposable
    {
        /// <summary>
        /// The callbacks are plain public fields, and each one is invoked with a null check, so any
        /// of them may be left unset.
        /// </summary>
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        /// <summary>
        /// This receives the channel and the socket id and must return the auth string; a null or
        /// empty result, including when no delegate is set, makes the object close the socket and
        /// retry.
        /// </summary>
        public Func<string, string, string> onAuthorize = null;
        public Action<bool> onConnected = null;
        public Action<string, string> onEvent = null;
        public Action onDisconnected = null;
        public Action<string> onError = null;

        private readonly string _wsURL;
        private readonly string _channel;
        private readonly object _syncRoot = new object();
        private CPLLCWS _ws;
        private SOLNOTECTimer _heartbeatTimer;
        private SOLNOTECTimer _reconnectTimer;
        private bool _isRunning;
        private bool _isSubscribed;
        private string _socketID = string.Empty;
        /// <summary>
        /// This is the number of seconds of server silence before a ping is sent. The server's
        /// connection_established value replaces it when that value is positive; otherwise 120 is
        /// used.
        /// </summary>
        private int _activityTimeout = 120;
        private DateTime _lastServerActivity = DateTime.UtcNow;
        /// <summary>
        /// This is set when a ping is sent and cleared by any incoming message or a new connection
        /// attempt. While it is set, the heartbeat waits for a reply instead of sending another
        /// ping.
        /// </summary>
        private DateTime? _pingSentAt;
        /// <summary>
        /// This is the delay in seconds before the next scheduled reconnect. It doubles after each
        /// scheduling, up to 60. It returns to 5 on Start or after a successful subscription, and
        /// drops to 1 after a server error code from 4200 to 4299.
        /// </summary>
        private int _reconnectInterval = 5;

        public MineTroPusher(string cluster, string appKey, string channel)
        {
            // The cluster and app key are inserted into the URL exactly as given, with no
            // escaping.
            _wsURL = "wss://ws-" + cluster + ".pusher.com:443/app/" + appKey + "?protocol=7&client=cps-pusher&version=1.0.0";
            // For example, channel "lights" becomes "private-encrypted-lights", and
            // "private-encrypted-lights" is kept as it is; a null channel throws on StartsWith.
            _channel = channel.StartsWith("private-encrypted-") ? channel : "private-encrypted-" + channel;
        }

        public bool isSubscribed { get { return _isSubscribed; } }
        private void setIsSubscribed(bool b) { _isSubscribed = b; }
        public string Channel { get { return _channel; } }

        public override string ToString()
        {
            return String.Format("Channel: {0}\nisSubscribed: {1}\nSocket: {2}", _channel, isSubscribed, _socketID);
        }

        public void Dispose()
        {
            onConsole?.Invoke("Pusher: " + _channel + " Disposing");

            // These callbacks are cleared before Stop, so Stop's onConnected(false) and any close
            // handled during shutdown reach no owner code. onConsole and onException stay set so
            // that shutdown can still be logged.
            onError = null;
            onConnected = null;
            onEvent = null;
            onDisconnected = null;

            Stop();
        }

        /// <summary>
        /// In Start the socket was handed the onConsole delegate current at that time, so the
        /// socket's delegate is replaced too, under the lock; otherwise a running socket would keep
        /// logging to the old target.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (_syncRoot)
            {
                if (_ws != null)
                {
                    _ws.onConsole = console;
                }
            }
        }

        public void Start()
        {
            onConsole?.Invoke("Pusher: " + _channel + " Starting at " + _wsURL);

            lock (_syncRoot)
            {
                // A second Start while running does nothing, so only one socket and one heartbeat
                // timer are created per run.
                if (_isRunning) return;

                _isRunning = true;
                _reconnectInterval = 5;
                // A new socket is created on each Start, and its callbacks are routed to this
                // object's handlers before Link and Open are called.
                _ws = new CPLLCWS();
                _ws.onConsole = onConsole;
                _ws.onException = onException;
                _ws.onMessageReceived = OnWSMessageReceived;
                _ws.onClosed = OnWSClosed;
                _ws.onError = OnWSError;

                // When Link rejects the URL, the method returns before the heartbeat timer is
                // created and before Open is called.
                if (!_ws.Link(_wsURL))
                {
                    onException?.Invoke("Pusher: " + _channel + " Start failed", new ArgumentException("Invalid URL: " + _wsURL));
                    return;
                }

                // The heartbeat timer calls OnHeartbeat. OnConnectWS then opens the socket, and
                // the rest of the handshake runs in OnWSMessageReceived.
                _heartbeatTimer = new SOLNOTECTimer(OnHeartbeat, 10.0, true, false);
                OnConnectWS();
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("Pusher: " + _channel + " Stopping");

            CPLLCWS wsToDispose;

            lock (_syncRoot)
            {
                // _isRunning is cleared before the socket is released, so the close that follows
                // does not schedule a reconnect in OnWSClosed, and OnReconnectWS returns early if
                // its timer has already fired.
                _isRunning = false;
                _heartbeatTimer?.Dispose();
                _heartbeatTimer = null;
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
                // The socket is taken out under the lock but disposed after the lock is released,
                // so the lock is not held while the socket shuts down.
                wsToDispose = _ws;
                _ws = null;
            }

            // onConnected(false) fires only when a subscription was active, so calling Stop on an
            // unsubscribed instance raises nothing.
            bool wasSubscribed = isSubscribed;
            setIsSubscribed(false);

            wsToDispose?.Dispose();

            if (wasSubscribed)
            {
                onConnected?.Invoke(false);
            }
        }

        private void OnConnectWS()
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnConnectWS");

            // Clearing the socket id and any outstanding ping, and restarting the silence clock,
            // keeps the heartbeat from acting on the previous connection's timing. The callers
            // hold _syncRoot and have made sure _ws is not null.
            _socketID = string.Empty;
            _pingSentAt = null;
            _lastServerActivity = DateTime.UtcNow;
            _ws.Open();
        }

        public bool sendEvent(string evt, object data)
        {
            // The payload is serialized to a string first and placed in the data field, so the
            // outer serialization sends it as a JSON string inside the event object. The method
            // returns false, without sending or queueing anything, while the channel is not
            // subscribed; otherwise it returns the result of the send.
            string dataString = JsonConvert.SerializeObject(data);

            onConsole?.Invoke(String.Format("Pusher: {0} SendEvent {1}:{2} isSubscribed = {3}", _channel, evt, dataString, isSubscribed));

            if (!isSubscribed) return false;

            return OnSendWS(new MineTroJSONPusher { evt = evt, channel = _channel, data = dataString });
        }

        /// <summary>
        /// The socket reference is copied under the lock and used outside it. The message is sent
        /// only when the socket reports Connected, and true means Send returned without throwing;
        /// exceptions are reported through onException and turn into false.
        /// </summary>
        private bool OnSendWS(object evt)
        {
            try
            {
                CPLLCWS ws;

                lock (_syncRoot)
                {
                    ws = _ws;
                }

                if (ws != null && ws.Connected)
                {
                    ws.Send(JsonConvert.SerializeObject(evt));
                    return true;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("Pusher: " + _channel + " Error sending JSON", ex);
            }

            return false;
        }

        /// <summary>
        /// This raw-string overload is used for ping and pong frames. It returns nothing and,
        /// unlike the object overload, lets exceptions from Send reach the caller.
        /// </summary>
        private void OnSendWS(string s)
        {
            onConsole?.Invoke("Pusher: " + _channel + " SendWS: " + s);

            CPLLCWS ws;

            lock (_syncRoot)
            {
                ws = _ws;
            }

            if (ws != null && ws.Connected)
            {
                ws.Send(s);
            }
        }

        private void OnWSMessageReceived(string text)
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnWSMessageReceived " + text);

            try
            {
                lock (_syncRoot)
                {
                    // Any received message counts as server activity and clears an outstanding
                    // ping, so any traffic satisfies the heartbeat, not only a pong.
                    _lastServerActivity = DateTime.UtcNow;
                    _pingSentAt = null;
                }

                // Messages that parse to null or carry no event name are ignored; parse failures
                // fall into the catch below and are passed to onException.
                MineTroJSONPusher push = JsonConvert.DeserializeObject<MineTroJSONPusher>(text);

                if (push == null || String.IsNullOrEmpty(push.evt)) return;

                switch (push.evt)
                {
                    case "pusher:connection_established":
                        OnConnectionEstablished(push.text);
                        break;
                    case "pusher:subscription_succeeded":
                        OnSubscribedWS();
                        break;
                    case "pusher:ping":
                        // A server ping is answered at once with a pong frame.
                        OnSendWS("{ \"event\": \"pusher:pong\" }");
                        break;
                    case "pusher:pong":
                        break;
                    case "pusher:error":
                        OnErrorWS(push.text);
                        break;
                    case "pusher:subscription_error":
                        OnSubscriptionErrorWS(push.text);
                        break;
                    default:
                        // Only events whose names start with "belratia." on this channel reach
                        // onEvent. Other events are dropped.
                        if (push.evt.StartsWith("belratia.") && push.channel == _channel)
                        {
                            onEvent?.Invoke(push.evt, push.text);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("Pusher: " + _channel + " OnWSMessageReceived exception", ex);
            }
        }

        private void OnConnectionEstablished(string text)
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnConnectionEstablished " + text);

            // A null payload becomes an empty string, which Json.NET deserializes to null. The
            // null checks below then leave the socket id empty and set the activity timeout to
            // 120.
            MineTroJSONEstablished connection = JsonConvert.DeserializeObject<MineTroJSONEstablished>(text ?? "");

            lock (_syncRoot)
            {
                _socketID = connection?.socket_id ?? string.Empty;
                // For example, activity_timeout 30 gives a 30-second silence window, while 0, a
                // negative value or a missing connection gives 120.
                _activityTimeout = connection != null && connection.activity_timeout > 0 ? connection.activity_timeout : 120;
            }

            // onAuthorize runs outside the lock with the channel and the new socket id. A null or
            // empty result closes the socket, and if the object is still running the close handler
            // then schedules a new attempt after the backoff delay.
            string auth = onAuthorize?.Invoke(_channel, _socketID);
            if (string.IsNullOrEmpty(auth))
            {
                onConsole?.Invoke("Pusher: " + _channel + " Authorization failed reconnecting.");
                OnCloseWS();
                return;
            }

            // A subscription is confirmed only later, when the pusher:subscription_succeeded
            // message arrives.
            OnSendWS(new MineTroJSONSubscribe
            {
                data = new MineTroJSONSubscribeData
                {
                    channel = _channel,
                    auth = auth
                }
            });
        }

        private void OnSubscribedWS()
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnSubscribedWS");

            lock (_syncRoot)
            {
                // A confirmed subscription resets the backoff, so the next drop starts again with
                // a 5-second delay.
                _reconnectInterval = 5;
            }

            setIsSubscribed(true);
            onConnected?.Invoke(true);
        }

        private void OnErrorWS(string text)
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnErrorWS " + text);

            // An empty or null payload deserializes to null here, in which case no onError fires
            // and the backoff is left unchanged.
            MineTroJSONError error = JsonConvert.DeserializeObject<MineTroJSONError>(String.IsNullOrEmpty(text) ? "" : text);

            if (!String.IsNullOrEmpty(error?.message))
            {
                onError?.Invoke(error.message);
            }

            // Codes from 4200 to 4299 shorten the next reconnect delay to 1 second. This handler
            // does not close the socket itself, so the shorter delay applies only once a close
            // arrives. For example, after code 4201, repeated drops give reconnects after 1, 2 and
            // 4 seconds.
            if (error != null && error.code >= 4200 && error.code < 4300)
            {
                lock (_syncRoot)
                {
                    _reconnectInterval = 1;
                }
            }
        }

        private void OnSubscriptionErrorWS(string text)
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnSubscriptionErrorWS " + text);

            // Any subscription error closes the socket, which leads through OnWSClosed to a
            // scheduled reconnect while the object is running.
            OnCloseWS();
        }

        public void Reconnect()
        {
            onConsole?.Invoke("Pusher: " + _channel + " Reconnect");

            // This only closes the current socket; reopening is left to OnWSClosed and its backoff
            // timer, and nothing happens when the object is stopped and has no socket.
            OnCloseWS();
        }

        /// <summary>
        /// Decisions are made under the lock, and the send or close happens after the lock is
        /// released. For example, with the default 120-second window: the last message arrives at 0
        /// s, a tick after 120 s sends a ping, and a tick more than 30 s after that ping, with no
        /// message in between, closes the socket. Ticks while not running or not connected do
        /// nothing.
        /// </summary>
        private void OnHeartbeat()
        {
            DateTime now;

            bool sendPing = false;
            bool reconnect = false;

            lock (_syncRoot)
            {
                if (!_isRunning || _ws == null || !_ws.Connected) return;

                now = DateTime.UtcNow;

                // While a ping is outstanding no new ping is sent; only the 30-second reply window
                // is checked.
                if (_pingSentAt.HasValue)
                {
                    reconnect = (now - _pingSentAt.Value).TotalSeconds > 30.0;
                }
                else if ((now - _lastServerActivity).TotalSeconds > _activityTimeout)
                {
                    _pingSentAt = now;
                    sendPing = true;
                }
            }

            if (sendPing)
            {
                onConsole?.Invoke(String.Format("Pusher: {0} Sending ping after no activity for {1}s", _channel, _activityTimeout));
                OnSendWS("{ \"event\": \"pusher:ping\" }");
            }

            if (reconnect)
            {
                onConsole?.Invoke("Pusher: " + _channel + " Pong not received, reconnecting");
                OnCloseWS();
            }
        }

        private void OnCloseWS()
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnCloseWS");

            CPLLCWS ws;

            lock (_syncRoot)
            {
                ws = _ws;
            }

            // Close is called outside the lock on the copied reference; reconnection is driven by
            // the socket's onClosed callback, not by this method.
            ws?.Close(false);
        }

        private void OnWSClosed()
        {
            onConsole?.Invoke(String.Format("Pusher: {0} OnWSClosed _isRunning = {1}", _channel, _isRunning));

            bool wasSubscribed = isSubscribed;
            // The subscribed flag is cleared before any callback runs, so owners see isSubscribed
            // as false inside both callbacks. onDisconnected fires on each call here, while
            // onConnected(false) fires only after a subscription.
            setIsSubscribed(false);

            if (wasSubscribed)
            {
                onConnected?.Invoke(false);
            }

            onDisconnected?.Invoke();

            lock (_syncRoot)
            {
                if (!_isRunning) return;

                // For example, starting from 5, successive closes without a successful
                // subscription wait 5, 10, 20, 40 and 60 seconds, and 60 seconds after that.
                int reconnectDelay = _reconnectInterval;
                _reconnectInterval = Math.Min(_reconnectInterval * 2, 60);

                // Any pending reconnect timer is disposed and replaced by the new one.
                _reconnectTimer?.Dispose();
                _reconnectTimer = new SOLNOTECTimer(OnReconnectWS, reconnectDelay, false, false);
                onConsole?.Invoke(String.Format("Pusher: {0} Reconnect scheduled in {1} seconds", _channel, reconnectDelay));
            }
        }

        private void OnReconnectWS()
        {
            onConsole?.Invoke("Pusher: " + _channel + " OnReconnectWS");

            lock (_syncRoot)
            {
                // Stop clears _isRunning and _ws, so a timer that fires after Stop does nothing;
                // otherwise the same socket object is reopened, not replaced.
                if (!_isRunning || _ws == null) return;

                OnConnectWS();
            }
        }

        private void OnWSError(string error)
        {
            // Socket errors are only logged here; recovery depends on the socket reporting a
            // close.
            onConsole?.Invoke("Pusher: " + _channel + " OnWSError " + error);
        }
    }
}
