/*
 * Builds the subscribe message sent over the socket. The outer object's event name defaults to
 * pusher:subscribe, and its data object carries the channel and the authorization string, which
 * MineTroPusher fills in once the connection is established.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONSubscribe
    {
        private string _eventName = "pusher:subscribe";
        private MineTroJSONSubscribeData _data;

        public MineTroJSONSubscribe() { }

        /// <summary>
        /// The attribute is needed because event is a C# keyword, so the property cannot itself
        /// carry the JSON key's name.
        /// </summary>
        [JsonProperty("event")]
        public string EventName
        {
            get { return _eventName; }
            set { _eventName = value; }
        }

        [JsonProperty("data")]
        public MineTroJSONSubscribeData data 
        {
            get { return _data; }
            set { _data = value; }
        }
    }

    public class MineTroJSONSubscribeData
    {
        private string _channel;
        private string _auth;

        public MineTroJSONSubscribeData() { }

        public string channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        public string auth
        {
            get { return _auth; }
            set { _auth = value; }
        }
    }
}
