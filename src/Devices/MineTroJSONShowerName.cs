/*
 * Pairs a serial number with a name in a two-property data object; Json.NET's default mapping uses
 * the lowercase property names as JSON keys, and neither value is validated.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONShowerName
    {
        private string _serial_number;
        private string _name;

        public MineTroJSONShowerName() { }

        public string serial_number
        {
            get { return _serial_number; }
            set { _serial_number = value; }
        }

        public string name 
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
