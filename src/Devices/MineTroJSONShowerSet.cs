/*
 * Carries the writable settings of a shower in a data object for serialization. It has the same
 * kind of plain property pairs as the shower state, but holds only part of those settings, adds
 * title and greeting, and uses a separate set-outlet type for its outlets. No attribute renames
 * anything, so the property names are the JSON keys.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONShowerSet
    {
        private int _active_preset;
        private string _title;
        private string _greeting;
        /// <summary>
        /// No range check happens here; whatever int is set is serialized as is.
        /// </summary>
        private int _target_temperature;
        private bool _ready_pauses_water;
        private bool _ready_pushes_notification;
        private bool _ready_sounds_alert;
        /// <summary>
        /// The timer flags and timer_length are independent properties; nothing ties timer_length
        /// to timer_enabled.
        /// </summary>
        private bool _timer_enabled;
        private bool _timer_ends_shower;
        private int _timer_length;
        private bool _timer_sounds_alert;
        /// <summary>
        /// The list starts empty, so an object whose outlets are never set serializes an empty
        /// array rather than null.
        /// </summary>
        private List<MineTroJSONSetOutlet> _outlets = new List<MineTroJSONSetOutlet>();


        public MineTroJSONShowerSet() { }

        public int active_preset
        {
            get { return _active_preset; }
            set { _active_preset = value; }
        }

        public string title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string greeting
        {
            get { return _greeting; }
            set { _greeting = value; }
        }

        public int target_temperature
        {
            get { return _target_temperature; }
            set { _target_temperature = value; }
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
        /// Assigning a list stores the caller's list reference; it does not copy the list.
        /// </summary>
        public List<MineTroJSONSetOutlet> outlets
        {
            get { return _outlets; }
            set { _outlets = value; }
        }
    }
}
