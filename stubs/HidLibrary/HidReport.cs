// Stand-in for the HidLibrary type of the same name: only the ReadReportCallback delegate names it,
// and nothing calls a member of it.
namespace HidLibrary
{
    internal class HidReport
    {
    }
}
