/*
 * Three values from zero, so a default EventInstance is UNKNOWN.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum EventInstance
    {
        UNKNOWN = 0,
        RESRVED = 1,
        APPLICATION = 2
    }
}
