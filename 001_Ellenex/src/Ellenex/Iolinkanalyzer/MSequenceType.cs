/*
 * Values zero to three in declaration order, TYPE_0 being zero.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum MSequenceType
    {
        TYPE_0 = 0,
        TYPE_1,
        TYPE_2,
        TYPE_RESERVED
    }
}
