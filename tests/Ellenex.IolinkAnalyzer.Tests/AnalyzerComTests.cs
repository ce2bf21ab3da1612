/*
 * Drives IolinkAnalyzerCom through enumeration, connection, device info, capture and a firmware
 * download, using the device HidDevices adds when IOLINK_ANALYZER_STANDIN names a frames file. The
 * constructor sets that variable before each test and Dispose clears it, so the captured frames
 * can be checked line by line against CaptureSequence.Lines and parsed with IolinkParser.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ellenex.IolinkAnalyzer.AnalyzerCom;
using Xunit;

namespace Ellenex.IolinkAnalyzer.Tests
{
    /// <summary>
    /// The program's analyzer communication, run against the analyzer stand-in (stubs/). The
    /// stand-in is chosen by environment variables, so these tests run one after another.
    /// </summary>
    public class AnalyzerComTests : IDisposable
    {
        public AnalyzerComTests()
        {
            // HidDevices reads this variable on every Enumerate call, so it must be set before the
            // first one.
            Environment.SetEnvironmentVariable("IOLINK_ANALYZER_STANDIN", CaptureSequence.FramesFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("IOLINK_ANALYZER_STANDIN", null);
            // Cleared too, so the older firmware one test asks for does not reach the next test.
            Environment.SetEnvironmentVariable("IOLINK_ANALYZER_STANDIN_FIRMWARE", null);
        }

        [Fact]
        public void ConnectReadInfoAndCaptureFramesUpToOperate()
        {
            string serial = Assert.Single(IolinkAnalyzerCom.Enumerate());
            IolinkAnalyzerCom com = new IolinkAnalyzerCom();
            BlockingCollection<RawFrameMessage> received = new BlockingCollection<RawFrameMessage>();
            // Frames arrive through an event; the blocking collection hands them to the loop
            // below, which waits for each with a timeout.
            com.RawFrameReceived += received.Add;

            com.Connect(serial);
            DeviceInfoMessage info = com.GetDeviceInfo();
            Assert.Equal("IOLINK_ANALYZER", info.FirmwareLabel);
            Assert.Equal("1-17-1", info.FirmwareVersionString);
            Assert.Equal("0000-1234-5678", info.SerialNumberString);
            Assert.False(info.CanDownloadFirmware);
            // Capture is stopped before the license request, which this device answers with an
            // ErrorMessage.
            com.StopCapture(1000);
            Assert.IsType<ErrorMessage>(com.ReadLicense());

            com.StartCapture(true, 200);
            IolinkParser parser = new IolinkParser();
            ulong lastStamp = 0;
            // One message is expected per frame line, and a missing one fails after 2000 ms
            // instead of hanging. Lines that make no frame, such as the SIO line, give null and
            // are let through.
            for (int i = 0; i < CaptureSequence.Lines.Length; i++)
            {
                Assert.True(received.TryTake(out RawFrameMessage message, 2000));
                IolinkRawFrame raw = new IolinkRawFrame(message.Payload, message.SystemTimestamp);
                Assert.True(raw.Timestamp.Stamp > lastStamp);
                lastStamp = raw.Timestamp.Stamp;
                parser.ParseRawFrame(raw, out Frame frame);
                Assert.True(frame == null || frame.IsMasterAndDeviceChecksumCorrect);
            }
            // After all lines the parser has followed the wake-up into OPERATE and learned the
            // 2-byte PD in length.
            Assert.Equal(OperateState.OPERATE, parser.OperateState);
            Assert.Equal(2, parser.CurrentPDInLenOperate);

            com.StopCapture(1000);
            com.Disconnect();
            // After Disconnect, requests throw rather than reach the device.
            Assert.Throws<DeviceClosedException>(() => com.GetDeviceInfo());
        }

        [Fact]
        public void OlderFirmwareIsReplacedByDownload()
        {
            Environment.SetEnvironmentVariable("IOLINK_ANALYZER_STANDIN_FIRMWARE", "1.16.0");
            string serial = Assert.Single(IolinkAnalyzerCom.Enumerate());
            IolinkAnalyzerCom com = new IolinkAnalyzerCom();
            com.Connect(serial);
            DeviceInfoMessage before = com.GetDeviceInfo();
            // With both bounds at 1.17.1 only that exact version passes, so 1.16.0 fails.
            Assert.False(IolinkAnalyzerCom.VerifyFirmwareVersion(before, 1, 17, 1, 1, 17, 1));
            com.Disconnect(false);

            byte[] image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "IOLINK_ANALYZER_01-17-01.bin"));
            List<Downloader.Step> steps = new List<Downloader.Step>();
            Downloader downloader = new Downloader(com);
            downloader.StatusUpdate += (step, progress) => steps.Add(step);
            // Writes into logical block 2. The connection stays open afterwards, as the device
            // info read right after shows, and the device reports a different label until block 2
            // is booted.
            downloader.DownloadBinaryImage(serial, 2, image);
            Assert.Equal(Downloader.Step.FINISHED, steps.Last());
            Assert.Equal("F0x2_HID_BL", com.GetDeviceInfo().FirmwareLabel);
            com.BootLogicalBlock(2);
            com.Disconnect(false);

            com.Connect(serial);
            DeviceInfoMessage after = com.GetDeviceInfo();
            com.Disconnect(false);
            Assert.Equal("IOLINK_ANALYZER", after.FirmwareLabel);
            Assert.True(IolinkAnalyzerCom.VerifyFirmwareVersion(after, 1, 17, 1, 1, 17, 1));
        }
    }
}
