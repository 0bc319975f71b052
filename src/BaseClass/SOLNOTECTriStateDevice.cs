/*
 * Base for devices with open, close and stop plus a position and optional tilt; each command
 * method here is an empty virtual, so a subclass that does not override one ignores that command.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>
        /// Created with the object, so positionScale is non-null unless a caller assigns null.
        /// </summary>
        private SOLNOTECScale _positionScale = new SOLNOTECScale();

        public SOLNOTECTriStateDevice() : base()
        {
        }

        public double position { get; set; }
        public SOLNOTECScale positionScale { get => _positionScale; set => _positionScale = value; }
        public bool hasOpenTilt { get; set; }
        public bool hasCloseTilt { get; set; }

        public virtual void setOpen()
        {
        }

        public virtual void setClose()
        {
        }

        public virtual void setStop()
        {
        }

        public virtual void setPosition(double value)
        {
        }

        public virtual void setTiltOpen()
        {
        }

        public virtual void setTiltClose()
        {
        }

        public virtual void setTiltPosition(double value)
        {
        }
    }
}
