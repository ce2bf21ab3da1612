/*
 * Internal delegate that receives one HidDeviceData value and returns nothing.
 */
namespace HidLibrary
{
    delegate void ReadCallback(HidDeviceData data);
}
