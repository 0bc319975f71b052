/*
 * Plain data classes that Newtonsoft.Json maps to and from the JSON of the shower service and its
 * push channel. The lower-case snake_case property names are the JSON keys themselves, and
 * JsonProperty is used only where the C# name differs: "params", "event" and "data". Outgoing
 * commands are a MineTroJSONControl holding a MineTroJSONAction, which
 * SOLNOTECMineTro.sendPendingShowerMessages sends as a "client-control" event. MineTroJSONPusher
 * is the channel envelope, and the remaining classes shape payloads such as reports, presets and
 * settings. No class holds logic beyond field defaults and MineTroJSONPusher.text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One command: action names it and parameters carries its arguments as any serializable
    /// object.
    /// </summary>
    public class MineTroJSONAction
    {
        private String _action;
        /// <summary>
        /// Defaults to a bare Object, which Newtonsoft writes as {}, so a fresh action serializes
        /// "params":{} rather than null; assigning null replaces that.
        /// </summary>
        private Object _parameters = new Object();
        public String action { get => _action; set => _action = value; }

        [JsonProperty("params")]
        public Object parameters { get => _parameters; set => _parameters = value; }
    }
    public class MineTroJSONAuth
    {
        private String _auth;
        public String auth { get => _auth; set => _auth = value; }
    }
    public class MineTroJSONControl
    {
        /// <summary>
        /// Defaults to "client-control", the same name sendPendingShowerMessages passes to
        /// sendEvent, so the body's type and the event name agree unless a caller overrides it.
        /// </summary>
        private String _type = "client-control";
        private MineTroJSONAction _data;
        public string type { get => _type; set => _type = value; }
        public MineTroJSONAction data { get => _data; set => _data = value; }
    }
    /// <summary>
    /// Groups an app_key, cluster and channel as strings; all start null until set or deserialized.
    /// </summary>
    public class MineTroJSONCredentials
    {
        private string _app_key;
        private string _cluster;
        private string _channel;
        public string app_key { get => _app_key; set => _app_key = value; }
        public string cluster { get => _cluster; set => _cluster = value; }
        public string channel { get => _channel; set => _channel = value; }
    }
    public class MineTroJSONError
    {
        private string _message;
        private int? _code;
        public string message { get => _message; set => _message = value; }
        // Some messages returned by Belratia's Pusher do not contain a code
        public int? code { get => _code; set => _code = value; }
    }
    /// <summary>
    /// activity_timeout is a non-nullable int, so a payload without that key reads as 0.
    /// </summary>
    public class MineTroJSONEstablished
    {
        private string _socket_id;
        private int _activity_timeout;
        public string socket_id { get => _socket_id; set => _socket_id = value; }
        public int activity_timeout { get => _activity_timeout; set => _activity_timeout = value; }
    }
    /// <summary>
    /// Pairs an icon number with the position it applies to; MineTroJSONSettingsData.outlet_icon
    /// holds a list of these.
    /// </summary>
    public class MineTroJSONIcon
    {
        private int _icon;
        private int _position;
        public int icon { get => _icon; set => _icon = value; }
        public int position { get => _position; set => _position = value; }
    }
    public class MineTroJSONOutlet
    {
        private bool _active;
        private int _icon_index;
        private int _position;
        public bool active { get => _active; set => _active = value; }
        public int icon_index { get => _icon_index; set => _icon_index = value; }
        public int position { get => _position; set => _position = value; }
    }
    /// <summary>
    /// One preset; outlets starts as an empty list so code can add to it without a null check,
    /// though a JSON null for outlets replaces it with null.
    /// </summary>
    public class MineTroJSONPreset
    {
        private string _greeting;
        private int _position;
        private bool _ready_pauses_water;
        private bool _ready_pushes_notification;
        private bool _ready_sounds_alert;
        private int _target_temperature;
        private bool _timer_enabled;
        private bool _timer_ends_shower;
        private int _timer_length;
        private bool _timer_sounds_alert;
        private string _title;
        private List<MineTroJSONOutlet> _outlets = new List<MineTroJSONOutlet>();

        public string greeting { get => _greeting; set => _greeting = value; }
        public int position { get => _position; set => _position = value; }
        public bool ready_pauses_water { get => _ready_pauses_water; set => _ready_pauses_water = value; }
        public bool ready_pushes_notification { get => _ready_pushes_notification; set => _ready_pushes_notification = value; }
        public bool ready_sounds_alert { get => _ready_sounds_alert; set => _ready_sounds_alert = value; }
        public int target_temperature { get => _target_temperature; set => _target_temperature = value; }
        public bool timer_enabled { get => _timer_enabled; set => _timer_enabled = value; }
        public bool timer_ends_shower { get => _timer_ends_shower; set => _timer_ends_shower = value; }
        public int timer_length { get => _timer_length; set => _timer_length = value; }
        public bool timer_sounds_alert { get => _timer_sounds_alert; set => _timer_sounds_alert = value; }
        public string title { get => _title; set => _title = value; }
        public List<MineTroJSONOutlet> outlets { get => _outlets; set => _outlets = value; }
    }
    /// <summary>
    /// Wraps a list of presets under data with a type string; data starts null, unlike
    /// MineTroJSONPreset.outlets.
    /// </summary>
    public class MineTroJSONPresets
    {
        private string _type;
        private List<MineTroJSONPreset> _data;
        public string type { get => _type; set => _type = value; }
        public List<MineTroJSONPreset> data { get => _data; set => _data = value; }
    }
    public class MineTroJSONPusher
    {
        private string _evt;
        private Object _data;
        private string _channel;
        [JsonProperty("event")]
        public string evt { get => _evt; set => _evt = value; }
        [JsonProperty("data")]
        public Object data { get => _data; set => _data = value; }
        /// <summary>
        /// NullValueHandling.Ignore drops the channel key entirely when channel is null, while a
        /// null data is still written as "data":null under the default setting.
        /// </summary>
        [JsonProperty("channel", NullValueHandling = NullValueHandling.Ignore)]
        public string channel { get => _channel; set => _channel = value; }

        /// <summary>
        /// Gives data as a string: a string is returned as is, null becomes the empty string, and
        /// anything else is serialized to JSON, e.g. data holding a parsed object {"a":1} yields
        /// the text {"a":1}. JsonIgnore keeps this derived value out of the serialized message.
        /// </summary>
        [JsonIgnore]
        public string text => data is string || data == null ? (data as string) ?? String.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(data);
    }
    /// <summary>
    /// Report envelope: type, device serial number, firmware version and a MineTroJSONReportData
    /// body.
    /// </summary>
    public class MineTroJSONReport
    {
        private string _type;
        private string _serial_number;
        private string _current_firmware_version;
        private MineTroJSONReportData _data;
        public string type { get => _type; set => _type = value; }
        public string serial_number { get => _serial_number; set => _serial_number = value; }
        public string current_firmware_version { get => _current_firmware_version; set => _current_firmware_version = value; }
        public MineTroJSONReportData data { get => _data; set => _data = value; }
    }
    /// <summary>
    /// Body of a report; both lists start null, so a report without outlets or presets leaves them
    /// null rather than empty.
    /// </summary>
    public class MineTroJSONReportData
    {
        private string _current_mode;
        private int _current_temperature;
        private int _active_preset;
        private string _title;
        private int _target_temperature;
        private bool _timer_enabled;
        private int _time_remaining;
        private List<MineTroJSONOutlet> _outlets;
        private List<MineTroJSONPreset> _presets;
        public string current_mode { get => _current_mode; set => _current_mode = value; }
        public int current_temperature { get => _current_temperature; set => _current_temperature = value; }
        public int active_preset { get => _active_preset; set => _active_preset = value; }
        public string title { get => _title; set => _title = value; }
        public int target_temperature { get => _target_temperature; set => _target_temperature = value; }
        public bool timer_enabled { get => _timer_enabled; set => _timer_enabled = value; }
        public int time_remaining { get => _time_remaining; set => _time_remaining = value; }
        public List<MineTroJSONOutlet> outlets { get => _outlets; set => _outlets = value; }
        public List<MineTroJSONPreset> presets { get => _presets; set => _presets = value; }
    }
    /// <summary>
    /// Like MineTroJSONOutlet but with an extra icon field next to icon_index.
    /// </summary>
    public class MineTroJSONSetOutlet
    {
        private bool _active;
        private int _icon;
        private int _icon_index;
        private int _position;
        public bool active { get => _active; set => _active = value; }
        public int icon { get => _icon; set => _icon = value; }
        public int icon_index { get => _icon_index; set => _icon_index = value; }
        public int position { get => _position; set => _position = value; }
    }
    /// <summary>
    /// Settings envelope pairing a type string with a MineTroJSONSettingsData body.
    /// </summary>
    public class MineTroJSONSettings
    {
        private String _type;
        private MineTroJSONSettingsData _data;
        public String type { get => _type; set => _type = value; }
        public MineTroJSONSettingsData data { get => _data; set => _data = value; }
    }
    /// <summary>
    /// The nullable max_temperature and use_fahrenheit let a reader tell an absent value from 0 or
    /// false; outlet_icon starts null.
    /// </summary>
    public class MineTroJSONSettingsData
    {
        private string _shower_name;
        private int? _max_temperature;
        private bool? _use_fahrenheit;
        private List<MineTroJSONIcon> _outlet_icon;
        public string shower_name { get => _shower_name; set => _shower_name = value; }
        public int? max_temperature { get => _max_temperature; set => _max_temperature = value; }
        public bool? use_fahrenheit { get => _use_fahrenheit; set => _use_fahrenheit = value; }
        public List<MineTroJSONIcon> outlet_icon { get => _outlet_icon; set => _outlet_icon = value; }
    }
}
