/*
 * Wraps one target temperature so that it serializes as a JSON object with a single
 * target_temperature key; no range is enforced.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONTarget
    {
        private int _target_temperature;

        public MineTroJSONTarget() { }

        public int target_temperature
        {
            get { return _target_temperature; }
            set { _target_temperature = value; }
        }
    }
}
