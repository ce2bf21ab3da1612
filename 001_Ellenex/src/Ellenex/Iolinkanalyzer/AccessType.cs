/*
 * Two values, with read stored as zero and write as one.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum AccessType
    {
        ACCESS_READ = 0,
        ACCESS_WRITE
    }
}
