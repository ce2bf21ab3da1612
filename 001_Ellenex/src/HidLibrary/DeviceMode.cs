/*
 * Internal two-value mode; NonOverlapped is zero and the default.
 */
namespace HidLibrary
{
    enum DeviceMode
    {
        NonOverlapped,
        Overlapped
    }
}
