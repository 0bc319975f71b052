/*
 * Holds a single type string; because Json.NET ignores unmatched keys by default, any message that
 * has a type key can be read into this object.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONType
    {
        private string _type;

        public MineTroJSONType() { }

        public string type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
