using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of number buttons named after item, shown for owner.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            this.owner = owner;
            this.item = item;
            this.number = number;
        }

        public ICPLLCOwner owner { get; }
        public string item { get; }
        public int number { get; }
    }

    /// <summary>
    /// A button list of which one entry at a time is chosen, such as a cover's open or close.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, SOLNOTECCoverCat type, int timeout, string item, int number) : base(owner, item, number)
        {
            this.type = type;
            this.timeout = timeout;
        }

        public SOLNOTECCoverCat type { get; }
        public int timeout { get; }
        /// <summary>
        /// The entry last chosen with setMode; empty before any.
        /// </summary>
        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = mode ?? string.Empty;
        }
    }
}
