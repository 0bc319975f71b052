using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base for showers; every setter is an empty virtual, so a subclass that does not override
    /// one ignores that command.
    /// </summary>
    public class SOLNOTECShowerDevice : SOLNOTECBaseDevice
    {
        private SOLNOTECScale _targetTemp = new SOLNOTECScale();

        public SOLNOTECShowerDevice() : base()
        {
        }

        public bool useFahrenheit { get; set; }
        public bool hasTimer { get; set; }
        public SOLNOTECShowerMode mode { get; set; }
        public double currentTemp { get; set; }
        /// <summary>
        /// Starts as a fresh scale rather than null, so callers can read it before any assignment.
        /// </summary>
        public SOLNOTECScale targetTemp { get => _targetTemp; set => _targetTemp = value; }
        public int activePreset { get; set; }
        public string activeName { get; set; }
        public List<string> presets { get; set; } = new List<string>();
        public int timeRemaining { get; set; }
        /// <summary>
        /// True while the water runs or waits: adjusting, almost ready, ready or paused.
        /// </summary>
        public bool isRunning => mode == SOLNOTECShowerMode.adjusting || mode == SOLNOTECShowerMode.almostReady || mode == SOLNOTECShowerMode.ready || mode == SOLNOTECShowerMode.paused;

        public virtual void setOn(int preset)
        {
        }

        public virtual void setOff()
        {
        }

        public virtual void setTargetTemp(double temp)
        {
        }
    }
}
