/*
 * Turns captured raw frames into decoded frames, and then into events, ISDUs, transfers and safety
 * frames. ParseRawFrame must see every raw frame in capture order: it extends 32-bit timestamps,
 * decodes the frame with the current operate-state settings and feeds the result back into
 * OperateStateTracker, whose state and lengths drive the next decode. ProcessFrame passes only
 * frames with correct master and device checksums to the event, ISDU and transfer parsers, whose
 * state persists across calls. RestartParsing resets all of these parsers and trackers together.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ellenex.IolinkAnalyzer
{
    class IolinkParser
    {
        IolinkEventParser _eventParser;
        IolinkIsduParser _isduParser;
        IolinkTransferParser _transferParser;
        public OperateStateTracker OperateStateTracker;
        IolinkSafetyTracker SafetyTracker;

        /// <summary>
        /// Uncorrected stamp of the previous raw frame, and the number of 32-bit wraps seen so far;
        /// ParseRawFrame needs both to extend timestamps.
        /// </summary>
        ulong lastRawTimestamp = 0;
        uint timestampOverflowCtr = 0;

        public OperateState OperateState => this.OperateStateTracker.OperateState;

        public int CurrentPDInLenOperate => this.OperateStateTracker.CurrentPDInLenOperate;

        public int CurrentPDOutLenOperate => this.OperateStateTracker.CurrentPDOutLenOperate;

        public int CurrentODLenOperate => this.OperateStateTracker.CurrentODLenOperate;
            
        public int CurrentODLenPreOperate => this.OperateStateTracker.CurrentODLenPreOperate;

        public bool LegacyDevice => this.OperateStateTracker.LegacyDevice;

        /// <summary>
        /// Is parser still tracking communications or waiting for new wakeup event?
        /// </summary>
        public bool IsWaitingForWakeup { get; private set; }

        /// <summary>
        /// Power state for SIO. True when SIO is powered.
        /// </summary>
        public bool SioState { get; private set; }

        /// <summary>
        /// Create parser
        /// </summary>
        public IolinkParser(IolinkParserSettings settings)
        {
            _eventParser = new IolinkEventParser();
            _isduParser = new IolinkIsduParser();
            _transferParser = new IolinkTransferParser();
            this.OperateStateTracker = new OperateStateTracker();
            this.SafetyTracker = new IolinkSafetyTracker();

            RestartParsing(settings);
        }

        public IolinkParser() : this(new IolinkParserSettings()) { }

        /// <summary>
        /// Restart Parsing
        /// </summary>
        public void RestartParsing(IolinkParserSettings settings)
        {
            lastRawTimestamp = 0;
            timestampOverflowCtr = 0;

            _isduParser.RestartParsing();
            _eventParser.RestartParsing();
            _transferParser.RestartParsing();

            // AUTO starts from STARTUP with fixed lengths (PD in 2, PD out 0, OD 1 in both operate
            // and preoperate) and waits for a wakeup. Any other mode assumes OPERATE with the
            // configured lengths, so frames are decoded from the very first one.
            if (settings.Mode == ParserMode.AUTO)
            {
                this.OperateStateTracker.RestartTracking(true, Ellenex.IolinkAnalyzer.OperateState.STARTUP, 2, 0, 1, 1);
                this.SafetyTracker.RestartTracking(FsPdDetectionMode.AUTO, 0, 0);
                IsWaitingForWakeup = true;
            }
            else
            {
                this.OperateStateTracker.RestartTracking(false, Ellenex.IolinkAnalyzer.OperateState.OPERATE,
                    settings.FrameParserSettings.PDInLenOperate,
                    settings.FrameParserSettings.PDOutLenOperate,
                    settings.FrameParserSettings.ODLenOperate,
                    settings.FrameParserSettings.ODLenPreOperate);
                this.SafetyTracker.RestartTracking(FsPdDetectionMode.MANUAL, 0, 0);
                IsWaitingForWakeup = false;
            }
        }

        public void ParseRawFrame(IolinkRawFrame rawFrame, out Frame frame)
        {
            Frame f = null;

            // Look for local timestamp overflow
            if (rawFrame.Timestamp.Stamp < lastRawTimestamp && (lastRawTimestamp - rawFrame.Timestamp.Stamp) > UInt16.MaxValue)
                timestampOverflowCtr++;
            // Stores the uncorrected stamp, so the next comparison stays in 32-bit range. A drop
            // of more than 65535 counts as a wrap: with a previous stamp of 4294967000 and a
            // current one of 500, the counter becomes 1 and the stamp below becomes 4294967796.
            // The caller's timestamp object is changed in place.
            lastRawTimestamp = rawFrame.Timestamp.Stamp;

            // Correct overflow
            rawFrame.Timestamp.Stamp += (timestampOverflowCtr * 4294967296UL);

            // The raw parsing
            if (!rawFrame.IsSioFrame)
            {
                // Remembered so that a frame ending the wait for wakeup is still returned. Only
                // frames seen while waiting both before and after tracking are dropped.
                bool wasWaitingForWakeup = IsWaitingForWakeup;

                // The frame is decoded with the tracker's state from before this frame, and only
                // afterwards does the tracker learn from it.
                f = IolinkFrameParser.ParseRawFrame(rawFrame, this.OperateStateTracker.OperateState, this.OperateStateTracker.CurrentODLenPreOperate, this.OperateStateTracker.CurrentODLenOperate, this.OperateStateTracker.CurrentPDInLenOperate, this.OperateStateTracker.CurrentPDOutLenOperate, this.OperateStateTracker.LegacyDevice);

                this.OperateStateTracker.TrackFrame(f, false);

                // The SIO and UNKNOWN states both count as waiting for a wakeup.
                IsWaitingForWakeup = (this.OperateStateTracker.OperateState == OperateState.SIO || this.OperateStateTracker.OperateState == OperateState.UNKNOWN);

                // If was waiting for wake up, and still is, clear the frame
                if (wasWaitingForWakeup && IsWaitingForWakeup)
                    f = null;
            }
            else
            {
                // SIO frames only update the tracker and SioState; they never yield a decoded
                // frame.
                this.OperateStateTracker.TrackFrame(null, true);
                SioState = rawFrame.SioState;
                f = null;
            }
            frame = f;
        }

        public void ProcessFrame(Frame f, out IolinkEvent ev, out IList<Isdu> isdus, out IList<IolinkTransfer> transfers)
        {
            ev = null;
            isdus = new List<Isdu>();
            transfers = new List<IolinkTransfer>();

            // Frames with a wrong master or device checksum produce no event, ISDU or transfer,
            // and their bytes never reach the stateful parsers, so an open ISDU is left as it was.
            if (f != null && f.IsMasterAndDeviceChecksumCorrect)
            {
                ev = _eventParser.ParseFrame(f);

                IolinkTransfer ioLinkTransfer = null;
                // Transfers are listed in a fixed order: the frame's own transfer, then those
                // built from this frame's ISDUs, then one from the event.
                isdus = _isduParser.ParseFrame(f);
                            
                // process frame this just adds ProcessData
                ioLinkTransfer = _transferParser.ParseFrame(f);
                if(ioLinkTransfer != null) 
                    transfers.Add(ioLinkTransfer);

                foreach (var tmpIoLinkTransfer in _transferParser.ParseIsdus(isdus))
                    transfers.Add(tmpIoLinkTransfer);

                ioLinkTransfer = _transferParser.ParseEvent(ev);
                if (ioLinkTransfer != null)
                    transfers.Add(ioLinkTransfer);
            }
        }

        public void ProcessFrame(Frame f, out IolinkEvent ev, out IList<Isdu> isdus, out IList<IolinkTransfer> transfers, out IolinkSafetyFrame safetyFrame)
        {
            // Runs the plain overload first so that the ISDUs it returns can also feed safety
            // tracking.
            ProcessFrame(f, out ev, out isdus, out transfers);

            if (f != null && f.IsMasterAndDeviceChecksumCorrect)
            {
                // The safety tracker sees the frame first, then each ISDU in order, and a safety
                // frame is parsed only when the tracker reports safety as active.
                this.SafetyTracker.TrackFrame(f);

                if (isdus.Count > 0)
                {
                    foreach (var isdu in isdus)
                        this.SafetyTracker.TrackIsdu(isdu);
                }

                if (this.SafetyTracker.IsSafetyActive)
                {
                    safetyFrame = IolinkSafetyParser.ParseSafetyFrame(f, this.SafetyTracker.ProtMode, this.SafetyTracker.SafetyPDUOutLen, this.SafetyTracker.SafetyPDUInLen);
                    this.SafetyTracker.TrackSafetyFrame(safetyFrame);
                }
                else
                    safetyFrame = null;
            }
            else
                safetyFrame = null;
        }
    }
}
