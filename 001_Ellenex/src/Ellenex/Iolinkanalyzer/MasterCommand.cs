namespace Ellenex.IolinkAnalyzer
{
    internal enum MasterCommand
    {
        /// <summary>
        /// Values are the raw command bytes as written to the master command channel; the list has
        /// gaps, so do not renumber it.
        /// </summary>
        FALLBACK = 0x5A,                    // Fallback command
        MASTER_IDENT = 0x95,                // MasterIdent command
        DEVICE_IDENT = 0x96,                // DeviceIdent command
        DEVICE_STARTUP = 0x97,              // DeviceStartup command
        PROCESS_DATA_OUTPUT_OPERATE = 0x98, // ProcessDataOutputOperate command
        DEVICE_OPERATE = 0x99,              // DeviceOperate command
        DEVICE_PREOPERATE = 0x9A
    }
}
