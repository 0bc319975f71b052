using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Joins a device to the button list that shows it; subclasses choose the kind of list by
    /// overriding newList.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole = null;

        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            // newList runs here, in the base constructor, so what it reads must already be set.
            _list = newList(item, number);
        }

        /// <summary>
        /// The device's own settings, such as its cover type.
        /// </summary>
        protected SOLNOTECListButtonsDevice config => device;

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner, item, number);
        }
    }
}
