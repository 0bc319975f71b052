/*
 * Holds a single token string, which Json.NET maps to and from a token key without checking its
 * value.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    public class MineTroJSONToken
    {
        private string _token;

        public MineTroJSONToken() { }

        public string token
        {
            get { return _token; }
            set { _token = value; }
        }
    }
}
