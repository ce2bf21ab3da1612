/*
 * Parses iodd-frames.txt once, collecting each transfer that IolinkParser.ProcessFrame reports.
 * The tests check the text that TransferViewModel and IoddStringSerializer build with the shared
 * IoddInterpreter: standard index names and values, ISDU error names, event names, array elements,
 * a signed scale and a data storage index list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellenex.Iodd;
using Ellenex.IolinkAnalyzer.Gui;
using Xunit;

namespace Ellenex.IolinkAnalyzer.Tests
{
    /// <summary>
    /// Transfers parsed from iodd-frames.txt and shown through TransferViewModel, as the program
    /// shows its transfer rows, against the embedded standard definitions.
    /// </summary>
    public class IoddInterpretationTests
    {
        private static readonly IoddInterpreter _interpreter = new IoddInterpreter();

        /// <summary>
        /// Built once for the class and only read by the tests.
        /// </summary>
        private static readonly List<IolinkTransfer> _transfers = parse();

        private static List<IolinkTransfer> parse()
        {
            List<IolinkTransfer> transfers = new List<IolinkTransfer>();
            IolinkParser parser = new IolinkParser();
            foreach (string line in CaptureSequence.ReadLines(Path.Combine(AppContext.BaseDirectory, "iodd-frames.txt")))
            {
                parser.ParseRawFrame(CaptureSequence.Raw(line), out Frame frame);
                // Lines that make no frame give null and are skipped. ProcessFrame runs on the
                // rest in file order on the same parser.
                if (frame != null)
                {
                    parser.ProcessFrame(frame, out _, out _, out IList<IolinkTransfer> found);
                    transfers.AddRange(found);
                }
            }
            return transfers;
        }

        /// <summary>
        /// Single throws unless exactly one transfer matches, so each predicate must pick out one
        /// transfer of the file.
        /// </summary>
        private static TransferViewModel row(Func<IolinkTransfer, bool> which) =>
            new TransferViewModel(_transfers.Single(which), _interpreter);

        [Fact]
        public void StandardStringIndexShowsItsNameAndValue()
        {
            TransferViewModel vendorName = row(t => t.Index == 0x10);

            Assert.Equal("READ_INDEX", vendorName.Type);
            Assert.Equal("Vendor Name=[ACME]", vendorName.Interpretation);
            // A successful read shows an empty error code.
            Assert.Equal("", vendorName.ErrorCode);
        }

        [Fact]
        public void IsduErrorResponseShowsTheStandardErrorName()
        {
            TransferViewModel failed = row(t => t.Index == 0x55);

            Assert.False(failed.Success);
            Assert.EndsWith("(Index not available)", failed.ErrorCode);
        }

        [Fact]
        public void EventShowsTheStandardEventName()
        {
            TransferViewModel appears = row(t => t.Event != null && !t.Event.IsConfirmation);

            Assert.True(appears.IsEvent);
            // The interpretation begins with a space before the hex code.
            Assert.Equal(" 0x4000: Temperature fault - Overload", appears.Interpretation);
        }

        [Fact]
        public void ArrayIndexReadsEachElementAtItsPlace()
        {
            TransferViewModel status = row(t => t.Index == 0x25);

            // Each expected element equals its position, 000 to 063, so an element read at a
            // shifted offset would show up.
            string elements = string.Join(", ", Enumerable.Range(0, 64).Select(i => i.ToString("000")));
            Assert.Equal($"Detailed Device Status=[[{elements}]]", status.Interpretation);
        }

        [Fact]
        public void DescriptorScaleIsASignedExponent()
        {
            IoddStringSerializer serializer = new IoddStringSerializer(_interpreter);
            byte[] descriptor = { 0, 0, 0, 0, 0, 0, 0x03, 0xE8, 0x03, 0xF2, 0xFE };

            // 0xFE read as a signed byte is -2, where unsigned it would be 254. The whole
            // descriptor ends with the same byte and must give the same scale.
            Assert.Equal("MDC1Descr[Scale=-2]", serializer.GetSubIndexHumanReadable(new byte[] { 0xFE }, 0x4080, 4));
            Assert.EndsWith("UnitCode=m Scale=-2]", serializer.GetIndexHumanReadable(descriptor, 0x4080));
        }

        [Fact]
        public void DataStorageIndexListShowsEachEntry()
        {
            IoddStringSerializer serializer = new IoddStringSerializer(_interpreter);

            // The bytes 00 40 are read high byte first as index 64, then 01 as subindex 1, and
            // each entry ends with a comma.
            Assert.EndsWith("DS Index List=[64.1,]", serializer.GetSubIndexHumanReadable(new byte[] { 0x00, 0x40, 0x01 }, 3, 5));
        }
    }
}
