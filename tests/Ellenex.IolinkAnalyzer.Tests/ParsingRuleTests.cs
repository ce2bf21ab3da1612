/*
 * Checks IolinkParser, IolinkCaptureFilter and the safety helpers against single frames and short
 * sequences. Most tests first replay the CaptureSequence lines up to OPERATE so the parser has
 * learned its lengths, then feed their own lines. The lines are parsed one by one in order,
 * because the parser carries state from one frame to the next. Further tests cover manual mode,
 * where the settings' lengths replace what a wake-up would teach, and restarts with new settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Ellenex.IolinkAnalyzer.Tests
{
    public class ParsingRuleTests
    {
        /// <summary>
        /// PD_FRAME carries process data in 12 34 with correct checksums. PD_IN_CHANGED changes
        /// only that data to 12 35 and its last byte to match.
        /// </summary>
        private const string PD_FRAME = "02 80 A2 55 00 00 12 34 3A";
        private const string PD_IN_CHANGED = "02 80 A2 55 00 00 12 35 2B";
        private const string FALLBACK = "02 20 A1 55 5A 00 12 34 3A";

        /// <summary>The capture sequence up to OPERATE (frame 8), then the given lines, each parsed in order.</summary>
        private static List<Frame> parseAfterOperate(IolinkParser parser, params string[] lines)
        {
            List<Frame> frames = new List<Frame>();
            foreach (string line in CaptureSequence.Lines.Take(9).Concat(lines))
            {
                parser.ParseRawFrame(CaptureSequence.Raw(line), out Frame frame);
                frames.Add(frame);
            }
            return frames.Skip(9).ToList();
        }

        [Fact]
        public void ChecksumsAreCheckedPerPartAndCksCarriesTheFlags()
        {
            List<Frame> frames = parseAfterOperate(new IolinkParser(),
                PD_FRAME,
                "02 80 A2 55 00 00 12 34 3B",      // device checksum wrong
                "02 80 A3 55 00 00 12 34 3A",      // master checksum wrong
                "02 80 A2 55 00 00 12 34 92");     // event flag set, checksum right

            Assert.True(frames[0].IsMasterAndDeviceChecksumCorrect);
            Assert.Equal(EventFlag.NONE, frames[0].EventFlag);
            Assert.Equal(PDValid.VALID, frames[0].PDValid);

            Assert.True(frames[1].IsMasterChecksumCorrect);
            Assert.False(frames[1].IsDeviceChecksumCorrect);

            Assert.False(frames[2].IsMasterChecksumCorrect);
            Assert.True(frames[2].IsDeviceChecksumCorrect);

            // Setting the event flag changes the last byte, yet both checksums still hold.
            Assert.True(frames[3].IsMasterAndDeviceChecksumCorrect);
            Assert.Equal(EventFlag.SET, frames[3].EventFlag);
        }

        [Fact]
        public void CaptureFilterKeepsOnlyInterestingFramesAndTheChosenExtras()
        {
            List<Frame> frames = parseAfterOperate(new IolinkParser(),
                PD_FRAME, PD_FRAME, "02 80 A2 55 00 00 12 34 3B", PD_IN_CHANGED, "02 C0 BA 55 81 00 12 34 AB");

            IolinkCaptureFilter filter = new IolinkCaptureFilter();
            CaptureFilterSettings settings = new CaptureFilterSettings();
            // Restart resets the filter's state, so on each run the first frame in OPERATE is
            // treated as new again.
            filter.Restart(settings);
            // The first frame in OPERATE always passes, plain process data does not, an invalid
            // frame and a diagnosis read do; a PD change only when asked for.
            Assert.Equal(new[] { true, false, true, false, true }, frames.Select(filter.FilterFrame));

            settings.CaptureProcDataInChange = true;
            settings.CaptureInvalidFrames = false;
            filter.Restart(settings);
            // Now the invalid third frame is dropped and the PD change in the fourth passes, while
            // the diagnosis read still passes.
            Assert.Equal(new[] { true, false, false, true, true }, frames.Select(filter.FilterFrame));

            settings.CaptureInterestingFramesOnly = false;
            filter.Restart(settings);
            Assert.All(frames, f => Assert.True(filter.FilterFrame(f)));
            // A null frame, as a line that parsed to nothing gives, does not pass.
            Assert.False(filter.FilterFrame(null));
        }

        [Fact]
        public void CaptureFilterDropsUnsuccessfulWakeupsUnlessAsked()
        {
            IolinkParser parser = new IolinkParser();
            parser.ParseRawFrame(CaptureSequence.Raw("40 01"), out _);
            parser.ParseRawFrame(CaptureSequence.Raw("06 A2 00"), out Frame failedWakeup);

            IolinkCaptureFilter filter = new IolinkCaptureFilter();
            CaptureFilterSettings settings = new CaptureFilterSettings { CaptureInterestingFramesOnly = false };
            filter.Restart(settings);
            // Even with all frames kept, the failed wake-up is dropped by default.
            Assert.False(filter.FilterFrame(failedWakeup));

            // There is no Restart here: the filter keeps the same settings object, so the change
            // takes effect at once.
            settings.CaptureUnsuccessfulWakeupAttempts = true;
            Assert.True(filter.FilterFrame(failedWakeup));
        }

        [Fact]
        public void OperateStateFollowsWakeupCommandsAndLearnsLengths()
        {
            IolinkParser parser = new IolinkParser();
            List<OperateState> states = new List<OperateState>();
            foreach (string line in CaptureSequence.Lines.Take(9))
            {
                parser.ParseRawFrame(CaptureSequence.Raw(line), out _);
                states.Add(parser.OperateState);
            }

            // The SIO line comes first, then five STARTUP frames after the wake-up, two
            // PRE_OPERATE frames, and OPERATE from the ninth line on.
            Assert.Equal(new[] { OperateState.SIO, OperateState.STARTUP, OperateState.STARTUP, OperateState.STARTUP, OperateState.STARTUP,
                OperateState.STARTUP, OperateState.PRE_OPERATE, OperateState.PRE_OPERATE, OperateState.OPERATE }, states);
            Assert.Equal(2, parser.CurrentPDInLenOperate);
            Assert.Equal(1, parser.CurrentPDOutLenOperate);
            Assert.Equal(2, parser.CurrentODLenOperate);
            Assert.Equal(2, parser.CurrentODLenPreOperate);
            Assert.False(parser.LegacyDevice);
            Assert.False(parser.IsWaitingForWakeup);

            // Fallback returns to SIO with the configured lengths; frames then wait for a wake-up.
            parser.ParseRawFrame(CaptureSequence.Raw(FALLBACK), out Frame fallback);
            Assert.NotNull(fallback);
            Assert.Equal(OperateState.SIO, parser.OperateState);
            // The PD out length learned in OPERATE does not survive the fallback.
            Assert.Equal(0, parser.CurrentPDOutLenOperate);
            parser.ParseRawFrame(CaptureSequence.Raw(PD_FRAME), out Frame lost);
            // Without a new wake-up, a PD frame in SIO cannot be parsed: the state turns UNKNOWN
            // and no frame is returned.
            Assert.Equal(OperateState.UNKNOWN, parser.OperateState);
            Assert.True(parser.IsWaitingForWakeup);
            Assert.Null(lost);
        }

        [Fact]
        public void OperateCommandNeedsItsChecksumAndARestartTakesTheNewLengths()
        {
            IolinkParser parser = new IolinkParser();
            foreach (string line in CaptureSequence.Lines.Take(8))
            {
                parser.ParseRawFrame(CaptureSequence.Raw(line), out _);
            }
            // The OPERATE command with a wrong master checksum.
            parser.ParseRawFrame(CaptureSequence.Raw("02 20 5F 99 00 2D"), out _);
            // The command with a bad master checksum is not taken, so the state stays PRE_OPERATE.
            Assert.Equal(OperateState.PRE_OPERATE, parser.OperateState);

            IolinkParserSettings manual = new IolinkParserSettings { Mode = ParserMode.MANUAL };
            manual.FrameParserSettings.PDInLenOperate = 4;
            parser.RestartParsing(manual);
            parser.RestartParsing(new IolinkParserSettings());
            // The manual length of 4 does not outlast a restart with default settings, and the
            // length reads 2 again.
            Assert.Equal(2, parser.CurrentPDInLenOperate);
        }

        [Fact]
        public void Type1FrameAfterAFailedWakeupKeepsItsOwnHeader()
        {
            IolinkParser parser = new IolinkParser();
            parser.ParseRawFrame(CaptureSequence.Raw("40 01"), out _);
            parser.ParseRawFrame(CaptureSequence.Raw("06 A2 00"), out _);
            // Parsed right after the failed wake-up, this frame must still be read by its own
            // bytes for type and master checksum.
            parser.ParseRawFrame(CaptureSequence.Raw("02 F0 75 00 00 2D"), out Frame frame);

            Assert.Equal(MSequenceType.TYPE_1, frame.MSequenceType);
            Assert.Equal(0x35u, frame.MasterChecksum);
        }

        [Fact]
        public void PageTwoIsIndexOneAndAnAbortIsOneIsdu()
        {
            IolinkParser parser = new IolinkParser();
            List<Frame> frames = parseAfterOperate(parser, "02 B0 92 55 11 22 12 34 3A", "02 7F A2 55 00 00 12 34 3A");

            // ProcessFrame is called in frame order on the same parser that parsed the frames.
            parser.ProcessFrame(frames[0], out _, out _, out IList<IolinkTransfer> transfers);
            IolinkTransfer page2 = Assert.Single(transfers);
            Assert.Equal(1, page2.Index);
            Assert.Equal(1, page2.Subindex);

            parser.ProcessFrame(frames[1], out _, out IList<Isdu> isdus, out _);
            Assert.Equal(Isdu.IsduType.ABORT, Assert.Single(isdus).Type);
        }

        [Fact]
        public void SafetyFramesFollowTheConfigurationUntilAManualRestart()
        {
            string[] lines = CaptureSequence.ReadLines(Path.Combine(AppContext.BaseDirectory, "safety-frames.txt"));
            IolinkParser parser = new IolinkParser();
            IolinkSafetyFrame safetyFrame = null;
            foreach (string line in lines)
            {
                parser.ParseRawFrame(CaptureSequence.Raw(line), out Frame frame);
                // Every line goes through both steps, and safetyFrame keeps what the last line
                // gave.
                parser.ProcessFrame(frame, out _, out _, out _, out safetyFrame);
            }
            Assert.Equal(FspProtMode.CRC16, safetyFrame.ProtMode);
            Assert.Equal(safetyFrame.InCrcCalc, safetyFrame.InCrc);

            // A manual restart starts without the safety state of the capture before.
            IolinkParserSettings manual = new IolinkParserSettings { Mode = ParserMode.MANUAL };
            manual.FrameParserSettings.PDInLenOperate = 4;
            manual.FrameParserSettings.ODLenOperate = 32;
            // PD in 4 and OD 32 fit the last line, so it parses correctly on its own. Only the
            // safety configuration learned before the restart is then missing.
            parser.RestartParsing(manual);
            parser.ParseRawFrame(CaptureSequence.Raw(lines.Last()), out Frame again);
            parser.ProcessFrame(again, out _, out _, out _, out safetyFrame);
            Assert.True(again.IsMasterAndDeviceChecksumCorrect);
            Assert.Null(safetyFrame);
        }

        [Fact]
        public void ManualModeParsesInOperateWithTheSettingsLengths()
        {
            IolinkParserSettings settings = new IolinkParserSettings { Mode = ParserMode.MANUAL };
            settings.FrameParserSettings.PDOutLenOperate = 1;
            settings.FrameParserSettings.ODLenOperate = 2;
            // In manual mode no wake-up is needed, and the first frame is already taken as OPERATE
            // with the lengths from the settings.
            IolinkParser parser = new IolinkParser(settings);

            parser.ParseRawFrame(CaptureSequence.Raw(PD_FRAME), out Frame frame);

            Assert.Equal(OperateState.OPERATE, frame.OperateState);
            Assert.True(frame.IsMasterAndDeviceChecksumCorrect);
            // ProcessDataInLen is 2 here, so exactly the bytes 12 34 of PD_FRAME are compared.
            Assert.Equal(new byte[] { 0x12, 0x34 }, frame.ProcessDataIn.Take((int)frame.ProcessDataInLen));
        }

        [Fact]
        public void SafetyLengthDetectorHandlesFullLengthProcessData()
        {
            // Fills the largest process data with byte values that hold no valid CRC; the search
            // is told a length of 32.
            byte[] pd = Enumerable.Range(0, Frame.PROCESS_DATA_LENGTH_MAX).Select(i => (byte)(i * 7 + 3)).ToArray();
            // No CRC anywhere: the search ends at the buffer's end without reading past it.
            Assert.Equal(0, IolinkSafetyPdLenDetector.DetectSafetyPDULen(FspProtMode.CRC16, pd, 32));
            Assert.Equal(0, IolinkSafetyPdLenDetector.DetectSafetyPDULen(FspProtMode.CRC32, pd, 32));

            // A CRC-16 over the first 30 bytes in the last two: the whole 32 bytes are the safety PDU.
            ushort crc = IolinkSafetyCheksum.CalcCrc16(pd, 30);
            // The CRC is written high byte first at positions 30 and 31.
            pd[30] = (byte)(crc >> 8);
            pd[31] = (byte)crc;
            Assert.Equal(32, IolinkSafetyPdLenDetector.DetectSafetyPDULen(FspProtMode.CRC16, pd, 32));
            // For a 32-byte CRC-16 safety PDU, GetFsPDLen gives 28, four bytes less.
            Assert.Equal(28, IolinkSafetyPdLenDetector.GetFsPDLen(FspProtMode.CRC16, 32));
        }
    }
}
