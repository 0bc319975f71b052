/*
 * Holds a shower's reported state as a plain data object. Each private field is exposed through a
 * property whose getter and setter only read and write it, with no validation, events or derived
 * values. No JsonProperty attribute renames anything, so Json.NET uses the snake_case property
 * names exactly as written for the JSON keys. The two lists hold objects of separate outlet and
 * preset classes, and both start empty.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONShower
    {
        private int _active_preset;
        private string _api_server;
        private string _current_firmware_version;
        private int _current_temperature;
        /// <summary>
        /// Nothing in this class checks target_temperature or current_temperature against this
        /// limit; any int is stored as given.
        /// </summary>
        private int _max_temp;
        private string _mode;
        private string _name;
        private bool _ready_pauses_water;
        private bool _ready_pushes_notification;
        private bool _ready_sounds_alert;
        private string _serial_number;
        private int _target_temperature;
        /// <summary>
        /// This is stored as a bare int; nothing in this class gives meaning to its values or
        /// converts temperatures between units.
        /// </summary>
        private int _temperature_units;
        private int _time_remaining;
        private bool _timer_enabled;
        private bool _timer_ends_shower;
        private int _timer_length;
        private bool _timer_sounds_alert;
        /// <summary>
        /// Both lists are created along with the object, so a shower built by the constructor whose
        /// lists are never assigned reads back empty lists, not null.
        /// </summary>
        private List<MineTroJSONOutlet> _outlets = new List<MineTroJSONOutlet>();
        private List<MineTroJSONPreset> _presets = new List<MineTroJSONPreset>();


        /// <summary>
        /// Json.NET can use this public parameterless constructor to create the object and then
        /// fill it through the property setters.
        /// </summary>
        public MineTroJSONShower() { }

        public int active_preset
        {
            get { return _active_preset; }
            set { _active_preset = value; }
        }

        public string api_server
        {
            get { return _api_server; }
            set { _api_server = value; }
        }

        public string current_firmware_version
        {
            get { return _current_firmware_version; }
            set { _current_firmware_version = value; }
        }

        public int current_temperature
        {
            get { return _current_temperature; }
            set { _current_temperature = value; }
        }

        public int max_temp
        {
            get { return _max_temp; }
            set { _max_temp = value; }
        }

        public string mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool ready_pauses_water
        {
            get { return _ready_pauses_water; }
            set { _ready_pauses_water = value; }
        }

        public bool ready_pushes_notification
        {
            get { return _ready_pushes_notification; }
            set { _ready_pushes_notification = value; }
        }

        public bool ready_sounds_alert
        {
            get { return _ready_sounds_alert; }
            set { _ready_sounds_alert = value; }
        }

        public string serial_number
        {
            get { return _serial_number; }
            set { _serial_number = value; }
        }

        public int target_temperature
        {
            get { return _target_temperature; }
            set { _target_temperature = value; }
        }

        public int temperature_units
        {
            get { return _temperature_units; }
            set { _temperature_units = value; }
        }

        public int time_remaining
        {
            get { return _time_remaining; }
            set { _time_remaining = value; }
        }

        public bool timer_enabled
        {
            get { return _timer_enabled; }
            set { _timer_enabled = value; }
        }

        public bool timer_ends_shower
        {
            get { return _timer_ends_shower; }
            set { _timer_ends_shower = value; }
        }

        public int timer_length
        {
            get { return _timer_length; }
            set { _timer_length = value; }
        }

        public bool timer_sounds_alert
        {
            get { return _timer_sounds_alert; }
            set { _timer_sounds_alert = value; }
        }

        /// <summary>
        /// The setter stores the caller's list reference with no null check, so later changes to
        /// that list show through this property, and a null assigned here is returned as null.
        /// </summary>
        public List<MineTroJSONOutlet> outlets
        {
            get { return _outlets; }
            set { _outlets = value; }
        }

        public List<MineTroJSONPreset> presets
        {
            get { return _presets; }
            set { _presets = value; }
        }

    }
}
