// Stand-in for the HidLibrary type of the same name (no registry serves that library). It hands
// enumeration on to HidSharp and, when IOLINK_ANALYZER_STANDIN names a frames file, also lists the
// analyzer stand-in (stubs/AnalyzerStandIn.cs).
using System.Collections.Generic;
using System.Linq;

namespace HidLibrary
{
    internal static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            List<HidDevice> devices = HidSharp.DeviceList.Local.GetHidDevices(vendorId)
                .Where(d => productIds.Contains(d.ProductID))
                .Select(d => new HidDevice(d.DevicePath))
                .ToList();

            string standInPath = AnalyzerStandIn.StandInAnalyzer.DevicePathFromEnvironment();
            if (standInPath != null && vendorId == AnalyzerStandIn.StandInAnalyzer.VENDOR_ID && productIds.Contains(AnalyzerStandIn.StandInAnalyzer.PRODUCT_ID))
            {
                devices.Add(new HidDevice(standInPath));
            }

            return devices;
        }
    }
}
