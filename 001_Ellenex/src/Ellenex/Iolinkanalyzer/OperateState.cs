/*
 * Six explicit states zero to five; STARTUP is zero and the default.
 */
namespace Ellenex.IolinkAnalyzer
{
    public enum OperateState
    {
        STARTUP = 0,
        PRE_OPERATE = 1,
        OPERATE = 2,
        WAKEUP = 3,
        SIO = 4,
        UNKNOWN = 5,
    }
}
