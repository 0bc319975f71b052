/*
 * A data object for a start request with a single preset property, which holds the string assigned
 * below unless a caller overwrites it.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONStart
    {
        private string _preset = "present";

        public MineTroJSONStart() { }

        public string preset
        {
            get { return _preset; }
            set { _preset = value; }
        }
    }
}
