namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// ILLEGAL marks traffic that cannot be assigned to any channel.
    /// </summary>
    public enum ComChannel
    {
        PROCESS = 0,    // Process communication channel
        PAGE,           // Page communication channel
        DIAGNOSIS,      // Diagnosis communication channel
        ISDU,           // ISDU communication channel
        ILLEGAL           // Undefined communication channel
    }
}
