using SOLNOTEC.Support;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECMineTro
    {
        /// <summary>
        /// The driver's start: logs in when needed and reads the account's showers; each one is
        /// added (onAdd) or, when known already, refreshed (onUpdate). False when no list came
        /// back.
        /// </summary>
        public bool connect(string email, string password)
        {
            if (onConsole != null)
            {
                onConsole("connect(email=" + email + ")");
            }
            if (httpRestAPIs == null)
            {
                httpRestAPIs = new HttpApiClient();
                httpRestAPIs.onConsole = onConsole;
                httpRestAPIs.onException = onException;
                httpRestAPIs.Link(cBaseUrl);
            }
            // New credentials drop the token, so the next call logs in with them.
            if (email != authEmail || password != authPassword)
            {
                authEmail = email ?? String.Empty;
                authPassword = password ?? String.Empty;
                authToken = String.Empty;
            }
            List<MineTroJSONShowerName> showers = getAndAutoLogin(getShowers);
            if (showers == null)
            {
                return false;
            }
            foreach (MineTroJSONShowerName nextShower in showers)
            {
                showerListHasOne(nextShower);
            }
            return true;
        }

        private bool updateShower(MineTroShower shower)
        {
            MineTroJSONShower state = getAndAutoLogin(() => httpRestAPIs.getJSON<MineTroJSONShower>("api/shower/details?serial_number=" + Uri.EscapeDataString(shower.SerialNumber)));
            if (state == null)
            {
                return false;
            }
            shower.ApplyState(state);
            return true;
        }

        /// <summary>
        /// Creates the shower's push channel from its credentials; the channel's events update the
        /// shower, and its subscription sends the queued commands.
        /// </summary>
        private bool connectPushers(MineTroShower shower)
        {
            MineTroJSONCredentials credentials = getAndAutoLogin(() => httpRestAPIs.getJSON<MineTroJSONCredentials>("api/shower/credentials?serial_number=" + Uri.EscapeDataString(shower.SerialNumber)));
            if (String.IsNullOrEmpty(credentials?.channel))
            {
                return false;
            }
            MineTroPusher pusher = new MineTroPusher(credentials.cluster, credentials.app_key, credentials.channel);
            pusher.setConsole(onConsole);
            pusher.onException = onException;
            pusher.onError = onError;
            pusher.onAuthorize = (channel, socketID) => getAndAutoLogin(() => httpRestAPIs.postJSON<MineTroJSONAuth>("api/shower/pusher_auth", new Dictionary<string, string>
            {
                { "serial_number", shower.SerialNumber },
                { "socket_id", socketID },
                { "channel_name", channel },
            }))?.auth;
            pusher.onConnected = (connected) =>
            {
                if (connected)
                {
                    sendPendingShowerMessages(shower);
                }
            };
            // "belratia.out" is handed on as the direction "OUT".
            pusher.onEvent = (evt, text) =>
            {
                if (shower.HandleMessage(evt.Substring("belratia.".Length).ToUpperInvariant(), text))
                {
                    showerStatusChanged(shower);
                    onUpdate?.Invoke(shower);
                }
            };
            shower.SetPusher(pusher);
            return true;
        }
    }
}
