/*
 * Manages the showers of one account: it logs in over HTTP, keeps each shower in a
 * case-insensitive map by serial number, and sends commands to a shower through its pusher. A
 * command raised through a shower's sendCallback reaches showerRunningStatus, is queued in that
 * shower's ShowerSession, and is either sent at once when the pusher is subscribed or held while
 * startPushers connects. A connect timer catches a connection that never subscribes, and an idle
 * timer, restarted on each command, tears the session down. Shared state is guarded by locks on
 * Showers, showerTimers and each ShowerSession.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

using System.Net;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECMineTro : SOLNOTECBaseActions
    {
        public const string cBaseUrl = "https://www.belratia-iot.com/";
        /// <summary>
        /// 2 * 60 = 120; each new command or running status restarts the idle timer with this
        /// value, so a session left without either for that long is disconnected.
        /// </summary>
        public const int cIdleSeconds = 2 * 60;
        public const int cConnectSeconds = 20;

        private HttpApiClient httpRestAPIs;
        /// <summary>
        /// One ShowerSession per serial number, created on first use by getShowerTimers;
        /// case-insensitive like Showers, so "ab1" and "AB1" share a session.
        /// </summary>
        private readonly Dictionary<string, ShowerSession> showerTimers = new Dictionary<string, ShowerSession>(StringComparer.OrdinalIgnoreCase);
        private readonly Object showerMessagesLock = new Object();
        private string authEmail = String.Empty;
        private string authPassword = String.Empty;
        /// <summary>
        /// Empty means not logged in; getAndAutoLogin logs in first whenever it finds it empty.
        /// </summary>
        private string authToken = String.Empty;

        private Dictionary<string, MineTroShower> _showers = new Dictionary<string, MineTroShower>(System.StringComparer.OrdinalIgnoreCase);

        public SOLNOTECMineTro()
        {
        }

        public Dictionary<string, MineTroShower> Showers
        {
            get { return _showers; }
        }

        private void setShowers(Dictionary<string, MineTroShower> newValue)
        {
            _showers = newValue;
        }
        /// <summary>
        /// Pushes the logging callback down to the HTTP client, every known shower and each
        /// shower's pusher; showers created later get it in showerListHasOne.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            if (onConsole != null)
            {
                onConsole("setConsole()");
            }
            if (httpRestAPIs != null)
            {
                httpRestAPIs.onConsole = console;
            }
            lock (Showers)
            {
                foreach (MineTroShower nextShower in Showers.Values)
                {
                    nextShower.onConsole = console;
                    MineTroPusher pusher = nextShower.GetPusher();
                    if (pusher != null)
                    {
                        pusher.setConsole(console);
                    }
                }
            }
        }
        /// <summary>
        /// Disposes every session's timers, then the pushers, then the HTTP client, clearing both
        /// maps; httpRestAPIs is nulled so setConsole's null check skips it afterwards.
        /// </summary>
        public override void Dispose()
        {
            if (onConsole != null)
            {
                onConsole("Dispose()");
            }
            lock (showerTimers)
            {
                foreach (ShowerSession nextSession in showerTimers.Values)
                {
                    nextSession.idleTimer?.Dispose();
                    nextSession.connectTimer?.Dispose();
                }
                showerTimers.Clear();
            }
            lock (Showers)
            {
                foreach (MineTroShower nextShower in Showers.Values)
                {
                    nextShower.GetPusher()?.Dispose();
                }
                Showers.Clear();
            }
            httpRestAPIs?.Dispose();
            httpRestAPIs = null;
        }

        /// <summary>
        /// Adds or refreshes one shower: an unknown serial gets a new MineTroShower wired to this
        /// object's callbacks, with sendCallback routed to showerRunningStatus. updateShower runs
        /// outside the Showers lock; on failure only a newly created shower is removed, so a known
        /// one stays listed. On success onAdd fires for a new shower and onUpdate for a known one.
        /// </summary>
        private void showerListHasOne(MineTroJSONShowerName newShower)
        {
            if (onConsole != null)
            {
                onConsole("showerListHasOne(newShower:" + newShower.serial_number + " name:" + newShower.name);
            }
            bool newDevice;
            MineTroShower shower;
            lock (Showers)
            {
                if (newDevice = !Showers.TryGetValue(newShower.serial_number, out shower))
                {
                    shower = new MineTroShower(newShower.serial_number, newShower.name);
                    shower.onConsole = this.onConsole;
                    shower.onException = this.onException;
                    shower.sendCallback = showerRunningStatus;
                    Showers[newShower.serial_number] = shower;
                }
            }
            if (!updateShower(shower))
            {
                if (onError != null)
                {
                    onError(String.Concat("Unable to update the status of shower \"", newShower.name, "\" with serial number:", newShower.serial_number, "!"));
                }
                if (newDevice)
                {
                    lock (Showers)
                    {
                        Showers.Remove(newShower.serial_number);
                    }
                }
                return;
            }
            if (newDevice)
            {
                onAdd?.Invoke(shower);
            }
            else
            {
                onUpdate?.Invoke(shower);
            }
        }
        /// <summary>
        /// Queues the command, restarts the idle timer, then sends at once if the pusher is
        /// subscribed, otherwise starts connecting while the command waits in the queue. Any
        /// exception goes to onException instead of back to the shower.
        /// </summary>
        private void showerRunningStatus(MineTroShower shower, string message, Object data)
        {
            if (onConsole != null)
            {
                onConsole(String.Concat("showerRunning(newShower:", shower.SerialNumber, " message:", message));
            }
            try
            {
                ShowerSession timers = getShowerTimers(shower);
                lock (timers)
                {
                    timers.pendingCommands.Add(new KeyValuePair<string, Object>(message, data));
                    connectIdleTimer(shower, timers);
                }
                // If connected, send now!
                if (shower.GetPusher() != null && shower.GetPusher().isSubscribed)
                {
                    sendPendingShowerMessages(shower);
                    return;
                }
                startPushers(shower, timers);
                return;
            }
            catch (Exception ex)
            {
                onException?.Invoke("ShowerTimers<string, Object> failure", ex);
            }
        }

        /// <summary>
        /// Returns the session for the shower's serial, creating an empty one on first call; the
        /// lock on showerTimers makes creation happen once per serial across threads.
        /// </summary>
        private ShowerSession getShowerTimers(MineTroShower shower)
        {
            lock (showerTimers)
            {
                ShowerSession timers;
                if (!showerTimers.TryGetValue(shower.SerialNumber, out timers))
                {
                    showerTimers[shower.SerialNumber] = timers = new ShowerSession();
                }
                return timers;
            }
        }
        /// <summary>
        /// At most one connect attempt per shower: a pending connectTimer means one is under way,
        /// so this returns and the command just waits in the queue.
        /// </summary>
        private void startPushers(MineTroShower shower, ShowerSession timers)
        {
            if (onConsole != null)
            {
                onConsole("startPushers(shower=" + shower.SerialNumber + ")");
            }
            lock (timers)
            {
                if (timers.connectTimer != null)
                {
                    // A connection attempt is already pending
                    return;
                }
                // Armed before connecting; when it fires, checkPushersConnected reports a timeout
                // and clears the session unless the pusher has subscribed by then.
                timers.connectTimer = new SOLNOTECTimer((a) =>
                {
                    if (onConsole != null)
                    {
                        onConsole("startPushers(pendingTimer() shower=" + shower.SerialNumber + ")");
                    }
                    checkPushersConnected(shower);
                }, cConnectSeconds, false, false);
            }
            // An existing pusher is restarted; otherwise connectPushers is tried, and when it
            // returns true GetPusher() is dereferenced, so it must yield a pusher by then. On
            // failure the session is cleared, dropping the queued commands.
            if (shower.GetPusher() != null || connectPushers(shower))
            {
                shower.GetPusher().Start();
                return;
            }
            disconnectTimers(shower, "connectPushers(failed)");
            onError?.Invoke("Cannot connect to \"" + shower.Name + "\", see the log file for more details.");
        }
        private void checkPushersConnected(MineTroShower shower)
        {
            if (onConsole != null)
            {
                onConsole("checkPushersConnected(shower=" + shower.SerialNumber);
            }
            if (shower.GetPusher() != null && shower.GetPusher().isSubscribed)
            {
                return;
            }
            disconnectTimers(shower, "checkPushersConnected(timeout)");
            onError?.Invoke(String.Concat("Cannot connect to \"", shower.Name, "\", the connection timed out."));
        }
        /// <summary>
        /// Replaces any running idle timer with a fresh one, so the countdown restarts from
        /// cIdleSeconds on each call; C# locks are re-entrant, so callers already holding the
        /// session lock may call this.
        /// </summary>
        private void connectIdleTimer(MineTroShower shower, ShowerSession timers)
        {
            lock (timers)
            {
                timers.idleTimer?.Dispose();
                timers.idleTimer = null;
                timers.idleTimer = new SOLNOTECTimer((a) =>
                {
                    if (onConsole != null)
                    {
                        onConsole("connectIdleTimer(idleTimer() shower=" + shower.SerialNumber + ")");
                    }
                    disconnectTimers(shower, "channelPush(idleTimer)");
                }, cIdleSeconds, false, false);
            }
        }
        /// <summary>
        /// Sends every queued command over the pusher. The connect timer is disposed first so a
        /// later timeout check cannot tear down a connection that succeeded. The queue is copied
        /// and cleared under the lock and sent outside it, so commands queued meanwhile wait for
        /// the next drain.
        /// </summary>
        private void sendPendingShowerMessages(MineTroShower shower)
        {
            if (onConsole != null)
            {
                onConsole("sendPendingShowerMessages(shower=" + shower.SerialNumber + ")");
            }
            ShowerSession timers = getShowerTimers(shower);
            // Temporarily hold any new JSON requests
            List<KeyValuePair<string, Object>> pending;
            lock (timers)
            {
                timers.connectTimer?.Dispose();
                timers.connectTimer = null;
                pending = new List<KeyValuePair<string, Object>>(timers.pendingCommands);
                timers.pendingCommands.Clear();
            }
            //If the shower is running and we have Pusher API, send all of them now!
            foreach (KeyValuePair<string, Object> nextMessage in pending)
            {
                MineTroJSONControl obj = new MineTroJSONControl
                {
                    data = new MineTroJSONAction
                    {
                        action = nextMessage.Key,
                        parameters = nextMessage.Value,
                    },
                };
                // A failed send is reported but the command is not requeued.
                if (!shower.GetPusher().sendEvent("client-control", obj))
                {
                    onError?.Invoke(String.Concat("Unable to send to the shower ", shower.Name, " action ", nextMessage.Key, " to the shower!"));
                }
            }
        }
        /// <summary>
        /// While the shower runs the idle countdown restarts; once it stops, the session is torn
        /// down at once rather than waiting for the idle timer.
        /// </summary>
        private void showerStatusChanged(MineTroShower shower)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("showerStatusChanged(shower={0} mode={1})", shower.SerialNumber, shower.mode));
            }
            ShowerSession timers = getShowerTimers(shower);
            if (shower.isRunning)
            {
                lock (timers)
                {
                    connectIdleTimer(shower, timers);
                }
                return;
            }
            disconnectTimers(shower, "showerStatusChanged(stopped)");
        }
        /// <summary>
        /// Shared teardown for idle, timeout, failure and stop: both timers are disposed and
        /// nulled, which lets the next startPushers begin a new attempt; queued commands are
        /// discarded; the pusher is stopped but stays attached, so a later startPushers restarts
        /// it.
        /// </summary>
        private void disconnectTimers(MineTroShower shower, String reason)
        {
            if (onConsole != null)
            {
                onConsole("disconnectTimers(shower=" + shower.SerialNumber + "," + reason);
            }
            ShowerSession timers = getShowerTimers(shower);
            lock (timers)
            {
                timers.idleTimer?.Dispose();
                timers.idleTimer = null;
                timers.connectTimer?.Dispose();
                timers.connectTimer = null;
                timers.pendingCommands.Clear();
            }
            shower.GetPusher()?.Stop();
        }

        // Return true if the login succeeded
        private bool loginToAppsWithUsernameAndPassword()
        {
            if (onConsole != null)
            {
                onConsole("loginToAppsWithUsernameAndPassword() for " + authEmail);
            }
            // Cleared before the request, along with the default headers, so a failed login leaves
            // neither a stale token nor a stale X-Api-Token header.
            authToken = String.Empty;
            httpRestAPIs.ClearDefaultHeaders();
            httpRestAPIs.AddAcceptHeader("application/vnd.belratia.v4+json");
            MineTroJSONToken tokenWrapper = httpRestAPIs.getJSON<MineTroJSONToken>("api/authenticate/user?email=" + Uri.EscapeDataString(authEmail) + "&password=" + Uri.EscapeDataString(authPassword), 1);
            HttpStatusCode? status = this.httpRestAPIs.Response?.StatusCode;
            // Success needs both HTTP 200 and a non-empty token; the token then goes on every
            // later request as X-Api-Token.
            if (status == HttpStatusCode.OK && !String.IsNullOrEmpty(tokenWrapper?.token))
            {
                authToken = tokenWrapper.token;
                httpRestAPIs.AddDefaultHeader("X-Api-Token", authToken);
                return true;
            }
            // These four statuses are taken as bad credentials and also raise onInvalidLogin;
            // status is non-null here, so the int cast is valid.
            if (status == HttpStatusCode.BadRequest || status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden || status == HttpStatusCode.NotFound)
            {
                onError?.Invoke(String.Format("The authentication email and/or password is incorrect or no longer valid (HTTP status={0})!", (int)status));
                onInvalidLogin?.Invoke();
                return false;
            }
            // Every other outcome, including no response at all (status null, logged as NULL), is
            // reported as a connection problem.
            onError?.Invoke("Connecting to Belratia failed(HTTP status=" + (status == null ? "NULL" : ((int)status).ToString()) + ")! Is the Internet connected?");
            return false;
        }

        /// <summary>
        /// Logs in first if no token is held, then runs callback. If that call answers 401, it logs
        /// in again and retries once, returning the second result whatever its status; e.g. an
        /// expired token gives 401, a fresh login, then the retry's data. Null is returned when any
        /// needed login fails.
        /// </summary>
        private T getAndAutoLogin<T>(Func<T> callback) where T : class
        {
            if (String.IsNullOrEmpty(authToken))
            {
                if (!loginToAppsWithUsernameAndPassword())
                {
                    return null;
                }
            }
            T nextJSON = callback();
            if (httpRestAPIs.Response?.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            {
                return nextJSON;
            }

            onConsole?.Invoke("getAndAutoLogin(401) re-login required");
            if (!loginToAppsWithUsernameAndPassword())
            {
                return null;
            }
            return callback();
        }


        private List<MineTroJSONShowerName> getShowers()
        {
            return httpRestAPIs.getJSON<List<MineTroJSONShowerName>>("api/shower/shower_names", 3);
        }

        /// <summary>
        /// Per-shower connection state; its fields are read and written under a lock on the
        /// instance itself.
        /// </summary>
        private sealed class ShowerSession
        {
            public SOLNOTECTimer idleTimer;
            public SOLNOTECTimer connectTimer;
            public readonly List<KeyValuePair<string, Object>> pendingCommands = new List<KeyValuePair<string, Object>>();
        }
    }
}
