/*
 * Two values: NONE is zero and the default, SET is one.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum EventFlag
    {
        NONE = 0,
        SET = 1
    }
}
