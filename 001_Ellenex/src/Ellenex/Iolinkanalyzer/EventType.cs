/*
 * Four values zero to three, with RESERVED at zero as default.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum EventType
    {
        RESERVED = 0,
        NOTIFICATION = 1,
        WARNING = 2,
        ERROR = 3
    }
}
