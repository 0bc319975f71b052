namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The device behind a list of buttons.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECListButtonsDevice() : base()
        {
        }

        public SOLNOTECCoverCat coverType { get; set; }
    }
}
