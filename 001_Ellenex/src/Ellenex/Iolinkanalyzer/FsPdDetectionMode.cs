/*
 * Internal two-way choice, with AUTO at zero and MANUAL at one.
 */
namespace Ellenex.IolinkAnalyzer
{
    internal enum FsPdDetectionMode
    {
        AUTO = 0,
        MANUAL = 1
    }
}
