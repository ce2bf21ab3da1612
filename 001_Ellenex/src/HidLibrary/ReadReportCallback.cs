/*
 * Internal delegate that receives one HidReport and has no return value.
 */
namespace HidLibrary
{
    delegate void ReadReportCallback(HidReport report);
}
