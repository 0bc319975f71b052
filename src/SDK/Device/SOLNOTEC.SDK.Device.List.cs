/*
 * Swaps in an interlock list as this button-list device's list through the newList override, then
 * reaches that list's Current value and setMode by casting the _list field, falling back quietly
 * when the cast yields null.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{this.device.Name}::newList(i={item},n={number})");
            return new CPLLCSDKExtensionUIListInterlock(owner: this.owner, type: this.config.coverType, timeout: 100, item: item, number: number);
        }
        /// <summary>
        /// Gives an empty string if _list is null, is not an interlock list, or its Current is
        /// null.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        /// <summary>
        /// Only logs when _list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"{this.device.Name}::setMode():{mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
