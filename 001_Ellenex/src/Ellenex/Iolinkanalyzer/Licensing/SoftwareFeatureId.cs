/*
 * Internal feature numbers one to three, with NONE as zero.
 */
namespace Ellenex.Iolinkanalyzer.Licensing
{
    internal enum SoftwareFeatureId
    {
        NONE = 0,
        ELLENEX_TAP_API = 1,
        ANALYZER_API = 2,
        IO_LINK_SAFETY = 3,
    };
}
