/*
 * Decodes a state report in which payload byte 1 packs the detection state and two overflow flags
 * and byte 2 gives the link speed, with byte 0, the message ID, skipped. The parameterless
 * constructor gives STOPPED and UNKNOWN with both flags false.
 */
namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    internal class StateReportMessage : AnalyzerProtocolMessage
    {
        public enum DetectState
        {
            STOPPED,
            COM_DETECT,
            SIO,
            WAKEUP_DETECT,
            FRAME_DETECT
        }

        public enum ComSpeed
        {
            UNKNOWN,
            COM1,
            COM2,
            COM3
        }

        public DetectState State { get; private set; }
        public ComSpeed Speed {get; private set; }
        public bool UsbOverflow { get; private set; }
        public bool FrameBufferOverflow { get; private set; }


        public StateReportMessage()
        {
            State = DetectState.STOPPED;
            Speed = ComSpeed.UNKNOWN;
        }

        public StateReportMessage(byte[] buffer)
        {
            int i = 1;
            // The low three bits hold the state, bit 7 the USB overflow and bit 6 the frame-buffer
            // overflow; e.g. 0xC4 gives FRAME_DETECT with both flags set, and the values 5 to 7
            // have no enum name but keep their number.
            State = (DetectState)(buffer[i] & 0x7);
            UsbOverflow = ((buffer[i] & 0x80)) != 0;
            FrameBufferOverflow = ((buffer[i] & 0x40)) != 0;
            ++i;
            // The whole byte is cast, so a value above 3 keeps its number without a name.
            Speed = (ComSpeed)buffer[i];
        }
    }
}
