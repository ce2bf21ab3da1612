/*
 * Follows a device's communication state frame by frame and keeps the on-request-data (OD) and
 * process-data (PD) lengths that apply to it. TrackFrame runs a state machine over SIO, WAKEUP,
 * STARTUP, PRE_OPERATE, OPERATE and UNKNOWN, moving on wake-up, fallback, pre-operate and operate
 * commands, and on SIO frames. In the startup and operating states, other frames are checked for
 * configuration reads. A capability read must come first, followed by the PD-in and PD-out
 * descriptor reads, from which the OD lengths are derived. OperateStateChangedEvent reports the
 * state and all four lengths on each state change and on each PD length update. Any return to SIO
 * restores the lengths set by RestartTracking.
 */
using System;

namespace Ellenex.IolinkAnalyzer
{
    class OperateStateTracker
    {
        #region Instance variables

        /// <summary>
        /// Capability codes taken from the last capability read. They are only used once
        /// _mSequenceCapabilityDetected is true, and they return to CODE_0 on every reset.
        /// </summary>
        private PreOperateMSequenceCapabilityCode _preOperateCode = PreOperateMSequenceCapabilityCode.CODE_0;
        private OperateMSequenceCapabilityCode _operateCode = OperateMSequenceCapabilityCode.CODE_0;
        private bool _mSequenceCapabilityDetected = false;

        /// <summary>
        /// Lengths given to the last RestartTracking call. resetTracking copies them back into the
        /// Current properties each time tracking returns to SIO.
        /// </summary>
        private int _pdInLenSetting = 0;
        private int _pdOutLenSetting = 0;
        private int _odLenOpSettings = 0;
        private int _odLenPreopSetting = 0;

        #endregion


        #region Delegates

        /// <summary>
        /// Handlers receive the pre-operate OD length before the operate OD length, then PD in,
        /// then PD out. Every invocation in this class passes them in that order.
        /// </summary>
        public delegate void OperateStateChangedHandler(OperateState newState, int odLengthPreop, int odLengthOp, int pdInLength, int pdOutLength);
        public event OperateStateChangedHandler OperateStateChangedEvent;

        #endregion


        #region Properties

        /// <summary>
        /// Starts in SIO until RestartTracking sets the actual starting state.
        /// </summary>
        public OperateState OperateState { get; private set; } = Ellenex.IolinkAnalyzer.OperateState.SIO;

        public int CurrentPDInLenOperate { get; private set; }
        public int CurrentPDOutLenOperate { get; private set; }
        public int CurrentODLenOperate { get; private set; }
        public int CurrentODLenPreOperate { get; private set; }

        /// <summary>
        /// Set true on each reset and changed only by a revision id read.
        /// </summary>
        public bool LegacyDevice { get; private set; }

        #endregion


        #region Constructor

        /// <summary>
        /// Uses auto mode with PD in 2, PD out 0 and both OD lengths 1, so the tracker starts in
        /// SIO. No handler can be subscribed yet, so the event raised here reaches nobody.
        /// </summary>
        public OperateStateTracker()
        {
            RestartTracking(true, Ellenex.IolinkAnalyzer.OperateState.STARTUP, 2, 0, 1, 1);
        }

        #endregion


        #region Methods

        /// <summary>
        /// Stores the given lengths as the new defaults, resets tracking, then picks the starting
        /// state and raises the event once. In the code shown, initialOpState does not affect which
        /// state is chosen.
        /// </summary>
        public void RestartTracking(bool autoMode = true, OperateState initialOpState = Ellenex.IolinkAnalyzer.OperateState.STARTUP, int pdInLenOperate = 2, int pdOutLenOperate = 0,int odLenOperate=1, int odLenPreOperate = 1)
        {
            _pdInLenSetting = pdInLenOperate;
            _pdOutLenSetting = pdOutLenOperate;
            _odLenOpSettings = odLenOperate;
            _odLenPreopSetting = odLenPreOperate;
            // Runs after the settings are stored, so the lengths start at the new settings.
            resetTracking();


            // Auto mode waits in SIO for a wake-up. Manual mode starts directly in OPERATE with
            // the given lengths, which suits a capture that begins mid-communication.
            if (autoMode == true)
            {
                OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
            }
            else
            {
                this.CurrentPDInLenOperate = pdInLenOperate;
                this.CurrentPDOutLenOperate = pdOutLenOperate;
                this.CurrentODLenOperate = odLenOperate;
                this.CurrentODLenPreOperate = odLenPreOperate;
                OperateState = Ellenex.IolinkAnalyzer.OperateState.OPERATE;
            }

            OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
        }

        /// <summary>
        /// Forgets the capability codes and the detection flag and restores all four lengths from
        /// the stored settings. A new startup sequence must therefore re-read the capabilities
        /// before the lengths can change again.
        /// </summary>
        private void resetTracking()
        {
            _mSequenceCapabilityDetected = false;
            _preOperateCode = PreOperateMSequenceCapabilityCode.CODE_0;
            _operateCode = OperateMSequenceCapabilityCode.CODE_0;

            this.CurrentODLenOperate = _odLenOpSettings;
            this.CurrentODLenPreOperate = _odLenPreopSetting; // OD length is usually 1 and automatically gets corrected
            this.CurrentPDInLenOperate = _pdInLenSetting;
            this.CurrentPDOutLenOperate = _pdOutLenSetting;
            LegacyDevice = true;
        }

        /// <summary>
        /// Pass isSioFrame true to report SIO activity, with frame allowed to be null. Pass a frame
        /// with isSioFrame false for a decoded frame. An SIO report in any state except SIO resets
        /// tracking and returns to SIO.
        /// </summary>
        public void TrackFrame(Frame frame, bool isSioFrame)
        {
            // A null frame with isSioFrame false is ignored, so frame is never dereferenced when
            // null.
            if (frame != null || isSioFrame==true)
            {
                switch (OperateState)
                {
                    case Ellenex.IolinkAnalyzer.OperateState.SIO:

                        // An SIO report while already in SIO changes nothing and raises no event.
                        if (isSioFrame == false)
                        {
                            if (frame.IsWakeupWithSuccess == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.STARTUP;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else if (frame.IsWakeupWithoutSuccess == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.WAKEUP;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else
                            {
                                // Any frame that is not a wake-up moves SIO to UNKNOWN, and only a
                                // later wake-up leaves that state.
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.UNKNOWN;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }

                        }

                        break;

                    case Ellenex.IolinkAnalyzer.OperateState.WAKEUP:

                        if (isSioFrame == false)
                        {
                            if (frame.IsWakeupWithSuccess == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.STARTUP;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else if (frame.IsWakeupWithoutSuccess == false)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.UNKNOWN;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                        }
                        else
                        {
                            resetTracking();
                            OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                            OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                        }
                        break;

                    case Ellenex.IolinkAnalyzer.OperateState.STARTUP:

                        if (isSioFrame == false)
                        {


                            // Fallback is checked before operate and pre-operate. A frame flagged
                            // as more than one command therefore falls back to SIO.
                            if (frame.IsFallbackCmd == true)
                            {
                                resetTracking();
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else if (frame.IsOperateCmd == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.OPERATE;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else if (frame.IsPreOperateCmd == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.PRE_OPERATE;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else
                            {
                                // Frames that are not commands may carry the capability,
                                // descriptor or revision reads that set the lengths during
                                // startup.
                                processFrameConfigurationRead(frame);
                            }
                        }
                        else
                        {
                            resetTracking();
                            OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                            OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                        }
                        break;

                    case Ellenex.IolinkAnalyzer.OperateState.PRE_OPERATE:

                        if (isSioFrame == false)
                        {

                            // No pre-operate check here, so a repeated pre-operate command is
                            // handed to the configuration read and changes nothing.
                            if (frame.IsFallbackCmd == true)
                            {
                                resetTracking();
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else if (frame.IsOperateCmd == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.OPERATE;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else
                            {
                                processFrameConfigurationRead(frame);
                            }
                        }
                        else
                        {
                            resetTracking();
                            OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                            OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                        }

                        break;

                    case Ellenex.IolinkAnalyzer.OperateState.OPERATE:

                        if (isSioFrame == false)
                        {

                            // In OPERATE a pre-operate command is checked before fallback, which
                            // is the reverse of the order used in STARTUP.
                            if (frame.IsPreOperateCmd == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.PRE_OPERATE;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else if (frame.IsFallbackCmd == true)
                            {
                                resetTracking();
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else
                            {
                                processFrameConfigurationRead(frame);
                            }
                        }
                        else
                        {
                            resetTracking();
                            OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                            OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                        }
                        break;

                    case Ellenex.IolinkAnalyzer.OperateState.UNKNOWN:

                        if (isSioFrame == false)
                        {
                            // A frame that is not a wake-up keeps UNKNOWN without raising the
                            // event.
                            if (frame.IsWakeupWithSuccess == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.STARTUP;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                            else if (frame.IsWakeupWithoutSuccess == true)
                            {
                                OperateState = Ellenex.IolinkAnalyzer.OperateState.WAKEUP;
                                OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                            }
                        }
                        else
                        {
                            resetTracking();
                            OperateState = Ellenex.IolinkAnalyzer.OperateState.SIO;
                            OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                        }
                        break;

                    // Any OperateState value not handled above throws, so a new state must get its
                    // own case here.
                    default:
                        throw new System.InvalidOperationException("Unexpected state " + OperateState.ToString());

                }
            }

        }

        /// <summary>
        /// Updates the lengths from one configuration-read frame. The capability read has to come
        /// first, because both descriptor reads are ignored until it has been seen. The PD-in
        /// descriptor should also come before PD-out, because only the PD-out read recomputes the
        /// OD lengths and it uses whatever PD-in length is current.
        /// </summary>
        private void processFrameConfigurationRead(Frame frame)
        {
            if (frame.IsMSequenceCapabilitiyRead == true)
            {
                // Bits 4 and 5 give a pre-operate code from 0 to 3, and bits 1 to 3 give an
                // operate code from 0 to 7. For example, the byte 0x2B gives pre-operate code 2
                // and operate code 5.
                _preOperateCode = (PreOperateMSequenceCapabilityCode)((frame.OnRequestData[0] & 0x30) >> 4);
                _operateCode = (OperateMSequenceCapabilityCode)((frame.OnRequestData[0] & 0x0E) >> 1);
                _mSequenceCapabilityDetected = true;
            }
            else if (frame.IsProcessDataInDescriptorRead == true)
            {
                if (_mSequenceCapabilityDetected == true)
                {
                    // The PD-in length is updated and reported at once, but the OD lengths stay
                    // unchanged until the PD-out descriptor is read.
                    CurrentPDInLenOperate = calcPdLenOfOd(frame.OnRequestData[0]);

                    OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                }
            }
            else if (frame.IsProcessDataOutDescriptorRead == true)
            {
                if (_mSequenceCapabilityDetected == true)
                {
                    // Both OD lengths are recomputed here from the stored codes and the PD lengths
                    // now current, then all values are reported in one event.
                    CurrentPDOutLenOperate = calcPdLenOfOd(frame.OnRequestData[0]);
                    CurrentODLenOperate = calcOdLenOperate(_operateCode, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                    CurrentODLenPreOperate = calcOdLenPreOperate(_preOperateCode);

                    OperateStateChangedEvent?.Invoke(OperateState, this.CurrentODLenPreOperate, this.CurrentODLenOperate, CurrentPDInLenOperate, CurrentPDOutLenOperate);
                }
            }
            else if (frame.IsRevisionIdRead == true)
            {
                // 0x11 clears the legacy flag and 0x10 sets it. Any other value also clears it.
                if (frame.OnRequestData[0] == 0x11)
                {
                    LegacyDevice = false;
                }
                else if (frame.OnRequestData[0] == 0x10)
                {
                    LegacyDevice = true;
                }
                else
                {
                    // unknown RevId
                    LegacyDevice = false;
                }
            }
        }

        /// <summary>
        /// Gives the operate OD length in bytes from the capability code and the PD lengths. With
        /// no process data, codes 0, 1, 6 and 7 give 1, 2, 8 and 32, and any other code gives 1.
        /// With process data, code 0 gives 2 if either PD length is 3 or more and 1 otherwise,
        /// codes 4 to 7 give 1, 2, 8 and 32, and codes 1 to 3 give 0.
        /// </summary>
        private static int calcOdLenOperate(OperateMSequenceCapabilityCode capability, int pdInLength, int pdOutLength)
        {
            int length;

            if (pdInLength == 0 && pdOutLength == 0)
            {
                // direct param mode 1

                switch (capability)
                {
                    case OperateMSequenceCapabilityCode.CODE_0:
                        length = 1;
                        break;
                    case OperateMSequenceCapabilityCode.CODE_1:
                        length = 2;
                        break;
                    case OperateMSequenceCapabilityCode.CODE_6:
                        length = 8;
                        break;
                    case OperateMSequenceCapabilityCode.CODE_7:
                        length = 32;
                        break;
                    default:
                        length = 1;
                        break;
                }
            }
            else
            {
                if (capability == OperateMSequenceCapabilityCode.CODE_0)
                {
                    // For example, code 0 with PD in 2 and PD out 4 gives 2, because the PD-out
                    // length reaches 3. With PD in 2 and PD out 0 it gives 1.
                    if (pdInLength >= 3)
                    {
                        length = 2;
                    }
                    else if (pdOutLength >= 3)
                    {
                        length = 2;
                    }
                    else
                    {
                        length = 1;
                    }
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_4)
                {
                    length = 1;
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_5)
                {
                    length = 2;
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_6)
                {
                    length = 8;
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_7)
                {
                    length = 32;
                }
                else
                {
                    length = 0;
                }
            }
            return length;
        }

        /// <summary>
        /// Takes a raw capability byte, decodes the same bits as processFrameConfigurationRead, and
        /// returns the pre-operate OD length. For example, 0x2B gives code 2 and therefore length
        /// 8.
        /// </summary>
        public static int CalcOdLenPreOperate(byte msequenceValue)
        {
            return calcOdLenPreOperate((PreOperateMSequenceCapabilityCode)((msequenceValue & 0x30) >> 4)); 
        }

        /// <summary>
        /// The caller passes PD out before PD in, and the call swaps them back into the private
        /// method's order. Keep this order when changing either signature.
        /// </summary>
        public static int CalcOdLenOperate( byte msequenceValue, int pdOutLength, int pdInLength)
        {
            return calcOdLenOperate((OperateMSequenceCapabilityCode)((msequenceValue & 0x0E) >> 1), pdInLength, pdOutLength);
        }

        /// <summary>
        /// Codes 0 to 3 give 1, 2, 8 and 32 bytes. Only two bits are decoded, so the default case
        /// can be reached only by a cast from outside those bits.
        /// </summary>
        private static int calcOdLenPreOperate(PreOperateMSequenceCapabilityCode capability)
        {
            int length;
            switch (capability)
            {
                case PreOperateMSequenceCapabilityCode.CODE_0:
                    length = 1;
                    break;
                case PreOperateMSequenceCapabilityCode.CODE_1:
                    length = 2;
                    break;
                case PreOperateMSequenceCapabilityCode.CODE_2:
                    length = 8;
                    break;
                case PreOperateMSequenceCapabilityCode.CODE_3:
                    length = 32;
                    break;
                default:
                    length = 1;
                    break;
            }
            return length;
        }

        /// <summary>
        /// Gives a PD length in bytes from a descriptor byte. If bit 7 is clear, bits 0 to 4 are a
        /// bit count: 0 gives 0 bytes, 1 to 8 give 1, and 9 to 31 give 2. If bit 7 is set, bits 0
        /// to 4 are a block size.
        /// </summary>
        private int calcPdLenOfOd(byte od)
        {
            int length;

            // For example, 0x10 gives a bit count of 16 and so 2 bytes, while 0x05 gives 1 byte.
            if ((od & 0x80) == 0)
            {
                // no block transfer
                int bitLength = (od & 0x1F);

                if (bitLength == 0)
                {
                    length = 0;
                }
                else if (bitLength <= 8)
                {
                    length = 1;
                }
                else
                {
                    length = 2;
                }
            }
            else
            {
                // with block transfer
                int blockSize = (od & 0x1F);

                // Block sizes 0 and 1 give length 0. For example, 0x83 has block size 3 and gives
                // 4 bytes.
                if (blockSize < 2)
                {
                    length = 0;
                }
                else
                {
                    length = blockSize + 1; // +1 for checksum
                }
            }

            return length;
        }

        #endregion

    }
}
