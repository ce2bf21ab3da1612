/*
 * Internal byte-sized message codes, plus two small mode sets; MsgId holds each code as an int,
 * with UNKNOWN as zero and so the default.
 */
namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    enum MsgId
    {
        UNKNOWN = 0x00,
        IO_LINK_FRAME = 0x10,
        SET_MODE = 0x4,
        SET_MODE_CONFIRM = 0x40,
        STATE_REPORT = 0x70,
        DEVICE_INFO = 0x20,
        DEVICE_INFO_REQUEST = 0x02,
        DOWNLOAD_START = 0x80,
        DOWNLOAD_START_CONFIRM = 0x08,
        DOWNLOAD_PACKET = 0x90,
        /// <summary>
        /// Same 0x90 as DOWNLOAD_PACKET, so a received 0x90 cannot tell them apart, and a switch
        /// cannot list both as cases.
        /// </summary>
        DOWNLOAD_PACKET_CONFIRM = 0x90,
        DOWNLOAD_FINISHED = 0xA0,
        SET_TEST_MODE = 0xE0,
        RESET = 0xE1,
        DOWNLOAD_FINISHED_CONFIRM = 0x0A,
        READ_LICENSE_REQUEST = 0xC0,
        READ_LICENSE_DATA = 0xC1,
        WRITE_LICENSE_REQUEST = 0xC2,
        WRITE_LICENSE_CONFIRM = 0xC3,
        BOOT_LOGICAL_BLOCK = 0xB0,
        START_BOOTLOADER = 0xE5,


        CONFIRM = 0xFE,
        ERROR = 0xFF
    }

    enum SetMode
    {
        SILENT = 0x00,
        AUTO = 0x01,
        MANUAL = 0x02,
        TEST_MODE1 = 0x80
    }

    enum TestMode
    {
        NORMAL = 0x00,
        COMM_TEST = 0x01,
        DETECTOR_TEST = 0x02,
        LED_TEST = 0x03
    }
}
