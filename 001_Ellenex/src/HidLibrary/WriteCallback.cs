/*
 * Internal delegate that receives a single bool success flag and returns nothing.
 */
namespace HidLibrary
{
    delegate void WriteCallback(bool success);
}
