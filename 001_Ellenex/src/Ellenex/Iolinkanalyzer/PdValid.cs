/*
 * Zero means VALID, so a default PDValid reads as valid.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum PDValid
    {
        VALID = 0,
        INVALID = 1
    }
}
