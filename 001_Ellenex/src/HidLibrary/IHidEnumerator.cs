/*
 * Internal contract to check a device path, fetch one device, or list devices.
 */
using System.Collections.Generic;

namespace HidLibrary
{
    interface IHidEnumerator
    {
        bool IsConnected(string devicePath);
        IHidDevice GetDevice(string devicePath);
        IEnumerable<IHidDevice> Enumerate();
        IEnumerable<IHidDevice> Enumerate(string devicePath);
        /// <summary>
        /// A call with only a vendor id binds to Enumerate(int), not this params overload.
        /// </summary>
        IEnumerable<IHidDevice> Enumerate(int vendorId, params int[] productIds);
        IEnumerable<IHidDevice> Enumerate(int vendorId);
    }
}
