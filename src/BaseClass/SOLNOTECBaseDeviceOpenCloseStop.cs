namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of the open, close and stop devices.
    /// </summary>
    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
        public SOLNOTECBaseDeviceOpenCloseStop() : base()
        {
        }
    }
}
