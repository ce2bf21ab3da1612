/*
 * No parameters and no return, like InsertedEventHandler, yet a distinct type.
 */
namespace HidLibrary
{
    delegate void RemovedEventHandler();
}
