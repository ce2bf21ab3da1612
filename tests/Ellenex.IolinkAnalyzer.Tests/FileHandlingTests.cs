/*
 * Writes a capture file with FileManager.StoreCaptureFile into a per-test temporary directory and
 * loads it back with a new FileManager. The tests then check that frames, settings and header
 * survive the round trip, and that parsing the loaded frames yields the expected frames, ISDUs,
 * events and transfers. A last test checks that CsvConverter writes those items as
 * semicolon-separated rows. storeAndLoad is the shared path, and its frames come from
 * CaptureSequence.RawFrames stamped 1000, 2000 and so on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellenex.IolinkAnalyzer.FileHandling;
using Xunit;

namespace Ellenex.IolinkAnalyzer.Tests
{
    public class FileHandlingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory; Dispose
        /// removes it together with everything written into it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("iolink").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private FileManager storeAndLoad(IolinkParserSettings settings)
        {
            string file = Path.Combine(_dir, "capture.zip");
            // In order, the five strings fill the header's DeviceSerialNumber, FirmwareVersion,
            // FirmwareBuildNr, SoftwareVersion and StoringSoftwareVersion, as the first test
            // checks.
            FileManager.StoreCaptureFile(file, settings, "SN123", "1.17.1", "42", "2.0.0", "2.1.0", CaptureSequence.RawFrames());
            FileManager manager = new FileManager();
            manager.LoadCaptureFile(file);
            return manager;
        }

        [Fact]
        public void StoredCaptureLoadsBackWithFramesSettingsAndHeader()
        {
            IolinkParserSettings settings = new IolinkParserSettings { Mode = ParserMode.MANUAL };
            settings.FrameParserSettings.PDInLenOperate = 4;

            FileManager manager = storeAndLoad(settings);

            List<IolinkRawFrame> expected = CaptureSequence.RawFrames();
            List<IolinkRawFrame> loaded = manager.GetRawFrames();
            // The loaded frames are new objects, so they are compared field by field. Timestamps
            // must come back as the 1000-step stamps RawFrames gave them.
            Assert.Equal(expected.Select(f => f.RawData), loaded.Select(f => f.RawData));
            Assert.Equal(expected.Select(f => f.StatusBits), loaded.Select(f => f.StatusBits));
            Assert.Equal(expected.Select(f => f.Timestamp.Stamp), loaded.Select(f => f.Timestamp.Stamp));

            IolinkParserSettings loadedSettings = manager.GetSettings();
            Assert.Equal(ParserMode.MANUAL, loadedSettings.Mode);
            Assert.Equal(4, loadedSettings.FrameParserSettings.PDInLenOperate);

            HeaderXml header = manager.CaptureFile.Header;
            Assert.Equal("SN123", header.DeviceSerialNumber);
            Assert.Equal("1.17.1", header.FirmwareVersion);
            Assert.Equal("42", header.FirmwareBuildNr);
            Assert.Equal("2.0.0", header.SoftwareVersion);
            Assert.Equal("2.1.0", header.StoringSoftwareVersion);
            // No licenses are passed to StoreCaptureFile, so none are found after loading.
            Assert.Null(manager.CaptureFile.DeviceLicenses);
        }

        [Fact]
        public void ParsedItemsOfCaptureHoldFramesIsduEventAndTransfers()
        {
            FileManager manager = storeAndLoad(new IolinkParserSettings());

            manager.GetParsedItems(out IList<Frame> frames, out IList<IolinkEvent> events, out IList<Isdu> isdus, out IList<IolinkTransfer> transfers);

            // The SIO frame is not a frame; all others are.
            Assert.Equal(CaptureSequence.Lines.Length - 1, frames.Count);
            Assert.All(frames, f => Assert.True(f.IsMasterAndDeviceChecksumCorrect));
            Assert.Equal(OperateState.OPERATE, frames.Last().OperateState);
            // The last line is the process data change, so its PD in reads 12 35.
            Assert.Equal(new byte[] { 0x12, 0x35 }, frames.Last().ProcessDataIn.Take(2));

            Isdu request = Assert.Single(isdus, i => i.Type == Isdu.IsduType.REQUEST);
            Assert.Equal(0x10, request.Index);
            Isdu response = Assert.Single(isdus, i => i.Type == Isdu.IsduType.RESPONSE);
            Assert.True(response.IsChecksumCorrect);
            // PayloadData can be longer than the answer. Only PayloadLength bytes count, here the
            // two ASCII bytes of "AB".
            Assert.Equal(new byte[] { 0x41, 0x42 }, response.PayloadData.Take(response.PayloadLength));

            IolinkEvent evt = Assert.Single(events, e => !e.IsConfirmation);
            Assert.Equal(0x4000, evt.EventCode);
            Assert.Equal(EventMode.EVENT_APPEARS, evt.Mode);
            Assert.Equal(EventType.ERROR, evt.Type);
            Assert.Single(events, e => e.IsConfirmation);

            IolinkTransfer read = Assert.Single(transfers, t => t.Type == IolinkTransfer.TransferType.READ_INDEX);
            Assert.Equal(0x10, read.Index);
            // PayloadString writes the payload as hex bytes separated by spaces.
            Assert.Equal("41 42", read.PayloadString);
            Assert.Contains(transfers, t => t.Type == IolinkTransfer.TransferType.EVENT_APPEARS);
        }

        [Fact]
        public void CsvExportWritesHeaderAndARowPerItem()
        {
            FileManager manager = storeAndLoad(new IolinkParserSettings());
            manager.GetParsedItems(out IList<Frame> frames, out IList<IolinkEvent> events, out IList<Isdu> isdus, out IList<IolinkTransfer> transfers);
            string file = Path.Combine(_dir, "capture.csv");

            new CsvConverter(manager.CaptureFile.ParseSettings, manager.CaptureFile.Header, frames, isdus, events, transfers).SaveToFile(file);

            string[] lines = File.ReadAllLines(file);
            Assert.Contains("DeviceSerialNumber;SN123", lines);
            // Eighteen fixed lines, then one row for each frame, ISDU, event and transfer.
            Assert.Equal(10 + 4 + 4 + frames.Count + isdus.Count + events.Count + transfers.Count, lines.Length);
            // Transfer rows have 9 fields: the type is third, the index fourth in decimal (0x10 as
            // 16) and the payload sixth. Event rows have 11 fields: the code is fifth in hex
            // without a prefix and the mode is ninth.
            Assert.Contains(lines, l => l.Split(';') is var c && c.Length == 9 && c[2] == "READ_INDEX" && c[3] == "16" && c[5] == "41 42");
            Assert.Contains(lines, l => l.Split(';') is var c && c.Length == 11 && c[4] == "4000" && c[8] == "EVENT_APPEARS");
        }
    }
}
