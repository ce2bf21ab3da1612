/*
 * Two values: DEVICE is zero and the default, MASTER is one.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum EventSource
    {
        DEVICE = 0,
        MASTER = 1
    }
}
