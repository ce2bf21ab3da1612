/*
 * Five internal states, with NOT_SET as zero and so the default.
 */
namespace Ellenex.IolinkAnalyzer
{
    internal enum DeviceInfoItemStatus
    {
        NOT_SET = 0,
        SET_BY_COM,
        SET_BY_MASTER,
        ERROR_BY_CONFIG,
        ERROR_BY_COM
    }
}
