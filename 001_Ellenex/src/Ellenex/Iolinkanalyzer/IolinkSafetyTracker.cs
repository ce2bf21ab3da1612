
/*
 * Follows the communication of one port to learn whether safety is configured and how long the
 * safety PDUs are, and times the safety cycle. A configuration write seen by TrackIsdu moves it
 * from no safety to configured and fixes the CRC mode. Frames seen by TrackFrame reset it on
 * fallback or wakeup and, in AUTO mode, supply the PDU lengths. ProtMode and the SafetyPDU lengths
 * are the values IolinkSafetyParser.ParseSafetyFrame takes. Decoded frames passed back to
 * TrackSafetyFrame receive a cycle time.
 */
namespace Ellenex.IolinkAnalyzer
{
    internal class IolinkSafetyTracker
    {
        internal FspProtMode ProtMode { get; private set; }
        internal int FsPdOutLen { get; private set; }
        internal int FsPdInLen { get; private set; }

        internal int SafetyPDUOutLen { get; private set; }
        internal int SafetyPDUInLen { get; private set; }
        /// <summary>
        /// True only after a configuration write was seen and at least one direction has a known
        /// PDU length; in AUTO mode this waits for detection on a valid frame.
        /// </summary>
        internal bool IsSafetyActive
        {
            get => (this.State == FsDetectionState.SAFETY_CONFIGURED) && ((SafetyPDUOutLen + SafetyPDUInLen) > 0);
        }

        private FsDetectionState State { get; set; }

        /// <summary>
        /// In manual mode the FS data lengths are set here; the safety PDU lengths follow from them
        /// once a configuration write names the CRC mode.
        /// </summary>
        public void RestartTracking(FsPdDetectionMode fsPdDetectMode, int fsPdOutLen = 0, int fsPdInLen = 0)
        {
            this._mode = fsPdDetectMode;
            this._fsPdOutLenConfig = fsPdOutLen;
            this._fsPdInLenConfig = fsPdInLen;

            this._lastSafetyFrame = null;
            this._lastSafetyCycleStartTimestamp = null;

            // MANUAL keeps the earlier SafetyPDU lengths, but State returns to NO_SAFETY, so
            // IsSafetyActive stays false until the next configuration write recomputes them.
            if (this._mode == FsPdDetectionMode.MANUAL)
            {
                this.FsPdOutLen = fsPdOutLen;
                this.FsPdInLen = fsPdInLen;
            }
            else
            {
                this.SafetyPDUOutLen = 0;
                this.FsPdOutLen = 0;

                this.SafetyPDUInLen = 0;
                this.FsPdInLen = 0;
            }

            this.State = FsDetectionState.NO_SAFETY;
        }

        public void TrackIsdu(Isdu isdu)
        {
            // Acts only while unconfigured. Once a mode is set, further configuration writes are
            // ignored until a fallback, a wakeup or a restart.
            if (this.State == FsDetectionState.NO_SAFETY)
            {
                // set safety config?
                if (isdu != null &&
                    isdu.IsChecksumCorrect && isdu.IsWriteRequest &&
                    isdu.Index == 16898)
                {
                    // A 23-byte payload whose byte 12 is 1 or 2 selects CRC16 or CRC32 and
                    // configures safety. Any other byte 12 records RESERVED and any other length
                    // records UNKNOWN; both leave the state at NO_SAFETY.
                    if (isdu.PayloadLength == 23)
                    {
                        switch (isdu.PayloadData[12])
                        {
                            case 1:
                                this.ProtMode = FspProtMode.CRC16;
                                this.State = FsDetectionState.SAFETY_CONFIGURED;
                                break;
                            case 2:
                                this.ProtMode = FspProtMode.CRC32;
                                this.State = FsDetectionState.SAFETY_CONFIGURED;
                                break;
                            default:
                                this.ProtMode = FspProtMode.RESERVED;
                                break;
                        }
                    }
                    else
                    {
                        this.ProtMode = FspProtMode.UNKNOWN;
                    }

                    if (this.State == FsDetectionState.SAFETY_CONFIGURED && this._mode == FsPdDetectionMode.MANUAL)
                    {
                        // FS data plus port number, control byte and the 2 or 4 byte CRC; a
                        // direction without FS data carries no safety PDU.
                        int overhead = this.ProtMode == FspProtMode.CRC32 ? 6 : 4;
                        // Example: FsPdOutLen 2 with CRC16 gives SafetyPDUOutLen 6, and FsPdInLen
                        // 0 gives SafetyPDUInLen 0.
                        this.SafetyPDUOutLen = this.FsPdOutLen > 0 ? this.FsPdOutLen + overhead : 0;
                        this.SafetyPDUInLen = this.FsPdInLen > 0 ? this.FsPdInLen + overhead : 0;
                    }
                }
            }
        }

        public void TrackFrame(Frame frame)
        {
            // The reset leaves FsPdOutLen and FsPdInLen alone, so in MANUAL mode the next
            // configuration write rebuilds the PDU lengths from them. The switch below then sees
            // NO_SAFETY and skips detection for this frame.
            if (frame.IsFallbackCmd)
            {
                // reset
                this.SafetyPDUOutLen = 0;
                this.SafetyPDUInLen = 0;
                this.State = FsDetectionState.NO_SAFETY;
            }
            else if (frame.IsWakeupAttempt)
            {
                // reset on retry
                this.SafetyPDUOutLen = 0;
                this.SafetyPDUInLen = 0;
                this.State = FsDetectionState.NO_SAFETY;
            }

            switch (State)
            {
                case FsDetectionState.SAFETY_CONFIGURED:
                    if (frame.IsMasterAndDeviceChecksumCorrect &&
                        frame.OperateState == OperateState.OPERATE &&
                        this._mode == FsPdDetectionMode.AUTO)
                    {
                        // Detection repeats on each valid frame while a direction's length is
                        // still 0 and stops once a length is found. That length is kept until a
                        // reset, even if later frames differ.
                        if (this.SafetyPDUOutLen == 0)
                        {
                            SafetyPDUOutLen = IolinkSafetyPdLenDetector.DetectSafetyPDULen(ProtMode, frame.ProcessDataOut, (int)frame.ProcessDataOutLen);
                            FsPdOutLen = IolinkSafetyPdLenDetector.GetFsPDLen(ProtMode, SafetyPDUOutLen);
                        }

                        if (this.SafetyPDUInLen == 0)
                        {
                            SafetyPDUInLen = IolinkSafetyPdLenDetector.DetectSafetyPDULen(ProtMode, frame.ProcessDataIn, (int)frame.ProcessDataInLen);
                            FsPdInLen = IolinkSafetyPdLenDetector.GetFsPDLen(ProtMode, SafetyPDUInLen);
                        }
                    }
                    break;
            }

        }

        private FsPdDetectionMode _mode = FsPdDetectionMode.MANUAL;
        private int _fsPdOutLenConfig = 1;
        private int _fsPdInLenConfig = 1;
        private IolinkSafetyFrame _lastSafetyFrame = null;
        /// <summary>
        /// Start time of the current safety cycle, in the frame's seconds; RestartTracking sets it
        /// to null.
        /// </summary>
        private double? _lastSafetyCycleStartTimestamp = 0;

        /// <summary>
        /// Cycle time is measured between changes of the device counter. Example: with a start at
        /// 10.000 s, a frame at 10.012 s whose DCount differs from the previous frame's gets
        /// SclCycleTime 0.012 and becomes the new start. The first frame after a restart is
        /// compared with itself, so it never gets a cycle time.
        /// </summary>
        public void TrackSafetyFrame(IolinkSafetyFrame sframe)
        {
            if (this._lastSafetyFrame == null)
            {
                this._lastSafetyFrame = sframe;
            }

            if (sframe.DCount == 0b111)
            {
                // metadata, ignore
                if (!this._lastSafetyCycleStartTimestamp.HasValue)
                {
                    // A counter value of 7 sets the start only when none is held, so after a
                    // restart timing begins at the first such frame.
                    this._lastSafetyCycleStartTimestamp = sframe.Frame.TimestampSeconds;
                }
            }
            else
            {
                if (this._lastSafetyCycleStartTimestamp.HasValue &&
                    sframe.DCount != this._lastSafetyFrame.DCount)
                {
                    sframe.SclCycleTime = sframe.Frame.TimestampSeconds - this._lastSafetyCycleStartTimestamp;

                    this._lastSafetyCycleStartTimestamp = sframe.Frame.TimestampSeconds;
                }
            }
            this._lastSafetyFrame = sframe;
        }

        private enum FsDetectionState
        {
            NO_SAFETY,
            SAFETY_CONFIGURED
        }
    }
}
