/*
 * Checks message framing both ways: CompileMessage builds a frame from a DownloadPackageMessage,
 * and ProtocolParser, fed one byte at a time, returns a ProtocolRawMessage once a frame is
 * complete and null otherwise. It also reads a DeviceInfoMessage from a raw payload and checks
 * VerifyFirmwareVersion against lower and upper bounds.
 */
using System.Collections.Generic;
using System.Linq;
using Ellenex.IolinkAnalyzer.AnalyzerCom;
using Xunit;

namespace Ellenex.IolinkAnalyzer.Tests
{
    public class ProtocolRuleTests
    {
        private static List<ProtocolRawMessage> parse(IEnumerable<byte> wire)
        {
            ProtocolParser parser = new ProtocolParser();
            // Only the calls that completed a message add to the list.
            return wire.Select(parser.ParseByte).Where(m => m != null).ToList();
        }

        [Fact]
        public void FramingEscapesControlBytesAndParserRestoresThem()
        {
            byte[] data = new byte[128];
            data[0] = 0x02; data[1] = 0x03; data[2] = 0x1B; data[3] = 0x0D; data[127] = 0x7F;
            byte[] wire = new DownloadPackageMessage(0x0302, data).CompileMessage();

            // STX, sequence 0, id, then every 02/03/1B/0D of the body behind an ESC, then CHK and ETX.
            Assert.Equal(new byte[] { 0x02, 0x00, 0x90, 0x1B, 0x02, 0x1B, 0x03, 0x00, 0x00, 0x1B, 0x02, 0x1B, 0x03, 0x1B, 0x1B, 0x1B, 0x0D }, wire.Take(17));
            Assert.Equal(0x03, wire.Last());

            // Noise before STX is skipped, and back-to-back messages each come out whole.
            byte[] confirm = { 0x02, 0x05, 0xFE, 0x00, 0x03 };
            // The stray 03 in the noise must not be taken as the end of a frame.
            List<ProtocolRawMessage> messages = parse(new byte[] { 0x55, 0x03, 0xAA }.Concat(wire).Concat(confirm));

            Assert.Equal(2, messages.Count);
            // The restored payload is the id 0x90, then the unescaped package number and data; the
            // sequence number and checksum are not part of it.
            byte[] expected = new byte[] { 0x90, 0x02, 0x03, 0x00, 0x00 }.Concat(data).ToArray();
            Assert.Equal(expected, messages[0].Payload.Take(messages[0].PayloadLen));
            Assert.Equal(new byte[] { 0xFE }, messages[1].Payload.Take(messages[1].PayloadLen));
        }

        [Fact]
        public void ParserDropsEmptyAndInterruptedFrames()
        {
            // STX SEQ CHK ETX carries no payload; an STX inside a frame abandons it.
            Assert.Empty(parse(new byte[] { 0x02, 0x00, 0x00, 0x03 }));
            // The second STX restarts the frame, and what follows (02 00 03) holds no payload, so
            // nothing is returned.
            Assert.Empty(parse(new byte[] { 0x02, 0x00, 0x20, 0x01, 0x02, 0x00, 0x03 }));
        }

        [Fact]
        public void DeviceInfoIsReadFieldByField()
        {
            List<byte> payload = new List<byte> { 0x20, 1, 0x01, 0, 0, 0, 2, 1, 16, 3, 0x2A, 0, 0, 0, 12 };
            payload.AddRange(System.Text.Encoding.ASCII.GetBytes("F0x2_HID_BL"));
            payload.AddRange(new byte[] { 0xEE, 5, 7, 1, 0, 0, 0, 8 });
            payload.AddRange(new byte[] { 0xBC, 0x9A, 0x78, 0x56, 0x34, 0x12, 0xFF, 0xFF });
            payload.Add(3);
            payload.AddRange(System.Text.Encoding.ASCII.GetBytes("P01"));

            DeviceInfoMessage info = new DeviceInfoMessage(payload.ToArray());

            Assert.True(info.CanDownloadFirmware);
            Assert.Equal(2, info.ProtocolVersion);
            Assert.Equal("1-16-3", info.FirmwareVersionString);
            Assert.Equal(0x2Au, info.UniqueBuildNr);
            Assert.Equal("F0x2_HID_BL", info.FirmwareLabel);
            Assert.Equal(5, info.HardwareVersion);
            Assert.Equal(7, info.ProductionSite);
            Assert.Equal(1, info.PostResult);
            // The six serial bytes come low byte first, BC 9A 78 56 34 12 giving 1234-5678-9ABC,
            // and the short string drops the dashes.
            Assert.Equal("1234-5678-9ABC", info.SerialNumberString);
            Assert.Equal("123456789ABC", info.SerialNumberShortString);
            Assert.Equal("P01", info.PCode);
        }

        [Fact]
        public void FirmwareVersionIsCheckedPerFieldAgainstEachBound()
        {
            DeviceInfoMessage info = new DeviceInfoMessage { FirmwareMajor = 1, FirmwareMinor = 17, FirmwareBuild = 1 };

            // The first three numbers are the lowest allowed major, minor and build, and the last
            // three the highest; null leaves a field unchecked.
            Assert.True(IolinkAnalyzerCom.VerifyFirmwareVersion(info, 1, 17, 1, 1, 17, 1));
            Assert.True(IolinkAnalyzerCom.VerifyFirmwareVersion(info, null, null, null, null, null, null));
            // Build 1 is below the lower build 2, and on the next line minor 17 is above the upper
            // minor 16.
            Assert.False(IolinkAnalyzerCom.VerifyFirmwareVersion(info, 1, 17, 2, null, null, null));
            Assert.False(IolinkAnalyzerCom.VerifyFirmwareVersion(info, null, null, null, 1, 16, 9));
            // Fields are compared one by one: a newer major with a lower minor still fails.
            Assert.False(IolinkAnalyzerCom.VerifyFirmwareVersion(new DeviceInfoMessage { FirmwareMajor = 2, FirmwareMinor = 0 }, 1, 17, null, null, null, null));
        }
    }
}
