/*
 * Four values zero to three, and zero, RESERVED, is the default.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum EventMode
    {
        RESERVED = 0,
        SINGLE_SHOT = 1,
        EVENT_DISAPPEARS = 2,
        EVENT_APPEARS = 3
    }
}
