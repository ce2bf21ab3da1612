/*
 * Explicit codes skip two and three, so casting those gives unnamed values.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum OperateMSequenceCapabilityCode
    {
        CODE_0 = 0,
        CODE_1 = 1,
        CODE_4 = 4,
        CODE_5 = 5,
        CODE_6 = 6,
        CODE_7 = 7
    }
}
