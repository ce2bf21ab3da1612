// Stand-in for the HidLibrary type of the same name (no registry serves that library): one input
// report as HidFastReadDevice.FastRead returns it. Written from the callers in HidTerminal.
namespace HidLibrary
{
    internal class HidDeviceData
    {
        public enum ReadStatus
        {
            Success,
            ReadError
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; private set; }

        public ReadStatus Status { get; private set; }
    }
}
