/*
 * Four values: CRC16 is one, CRC32 two, UNKNOWN three, RESERVED zero.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum FspProtMode
    {
        RESERVED = 0,
        CRC16 = 1,
        CRC32 = 2,
        UNKNOWN = 3
    }
}
