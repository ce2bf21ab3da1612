/*
 * Internal delegate type that takes no arguments and returns nothing.
 */
namespace HidLibrary
{
    delegate void InsertedEventHandler();
}
