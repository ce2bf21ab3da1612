/*
 * TYPE_1 is stored as zero and TYPE_2 as one.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum StatusCodeType
    {
        TYPE_1 = 0,
        TYPE_2 = 1
    }
}
