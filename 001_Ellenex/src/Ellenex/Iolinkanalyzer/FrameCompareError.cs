/*
 * Internal result codes: NO_ERROR is zero, and the mismatches are one and two.
 */
namespace Ellenex.IolinkAnalyzer
{
    internal enum FrameCompareError
    {
        NO_ERROR = 0,
        RAW_DATA_MISMATCH,
        BAUDRATE_MISMATCH
    }
}
