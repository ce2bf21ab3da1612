/*
 * Four codes, zero to three, each set explicitly rather than by order.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum PreOperateMSequenceCapabilityCode
    {
        CODE_0 = 0,
        CODE_1 = 1,
        CODE_2 = 2,
        CODE_3 = 3
    }
}
