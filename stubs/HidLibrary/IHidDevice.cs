// Stand-in for the HidLibrary interface of the same name: only IHidEnumerator names it, and
// nothing calls a member of it.
namespace HidLibrary
{
    interface IHidDevice
    {
    }
}
