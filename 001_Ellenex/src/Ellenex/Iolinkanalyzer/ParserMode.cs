/*
 * Two modes: AUTO is zero and the default, MANUAL is one.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum ParserMode
    {
        AUTO = 0,
        MANUAL = 1
    }
}
