using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What every device sets: its identity, its availability and the console and exception
    /// callbacks.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;

        public SOLNOTECBaseDevice()
        {
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
    }
}
