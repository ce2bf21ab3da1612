// A plain stand-in for the USB IO-Link analyzer device, which is not on this machine. When the
// environment variable IOLINK_ANALYZER_STANDIN names a text file of raw frames, HidDevices lists
// one stand-in analyzer and HidDevice talks to it instead of HidSharp. It speaks the framed
// protocol of Iolinkanalyzer/AnalyzerCom: DEVICE_INFO, CONFIRM for SET_MODE and the download
// commands, ERROR for the licence commands (it never hands out a licence), and the file's frames
// as IO_LINK_FRAME messages after a SET_MODE AUTO or MANUAL. With IOLINK_ANALYZER_STANDIN_FIRMWARE
// (e.g. 1.16.0) it reports that firmware version; START_BOOTLOADER turns it into the bootloader,
// which takes a download and boots the target version on BOOT_LOGICAL_BLOCK. Its state outlives a
// disconnect. File format: one frame a line, hex bytes separated by spaces, the status bits first,
// then the M-sequence; blank lines and lines starting with '#' are skipped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ellenex.IolinkAnalyzer.AnalyzerCom;

namespace AnalyzerStandIn
{
    internal class StandInAnalyzer
    {
        public const int VENDOR_ID = 0x0483;
        public const int PRODUCT_ID = 0x1803;
        private const string PATH_PREFIX = "standin:";
        private static readonly byte[] TARGET_VERSION = { 1, 17, 1 };
        private static readonly Dictionary<string, StandInAnalyzer> _analyzers = new Dictionary<string, StandInAnalyzer>();

        private readonly string _framesFile;
        private byte[] _firmwareVersion;
        private bool _isBootloader;
        private uint _timestamp;

        public string UsbSerialNumber => "STANDIN0001";

        private StandInAnalyzer(string framesFile, string firmware)
        {
            _framesFile = framesFile;
            _firmwareVersion = firmware == null ? TARGET_VERSION : firmware.Split('.').Select(byte.Parse).ToArray();
        }

        /// <summary>
        /// The stand-in's device path, or null when IOLINK_ANALYZER_STANDIN is not set. The
        /// firmware setting is part of the path, so each setting has an analyzer of its own.
        /// </summary>
        public static string DevicePathFromEnvironment()
        {
            string file = Environment.GetEnvironmentVariable("IOLINK_ANALYZER_STANDIN");
            string firmware = Environment.GetEnvironmentVariable("IOLINK_ANALYZER_STANDIN_FIRMWARE");
            return string.IsNullOrEmpty(file) ? null : PATH_PREFIX + firmware + "|" + Path.GetFullPath(file);
        }

        public static bool IsStandInPath(string devicePath) => devicePath.StartsWith(PATH_PREFIX);

        public static StandInAnalyzer Get(string devicePath)
        {
            lock (_analyzers)
            {
                if (!_analyzers.TryGetValue(devicePath, out StandInAnalyzer analyzer))
                {
                    string[] parts = devicePath.Substring(PATH_PREFIX.Length).Split('|', 2);
                    analyzer = new StandInAnalyzer(parts[1], parts[0] == "" ? null : parts[0]);
                    _analyzers[devicePath] = analyzer;
                }
                return analyzer;
            }
        }

        public StandInConnection Open() => new StandInConnection(this);

        /// <summary>
        /// Answers one message payload (message id and parameters) with the payloads to send back.
        /// </summary>
        internal IEnumerable<byte[]> Answer(byte[] request)
        {
            lock (this)
            {
                switch ((MsgId)request[0])
                {
                    case MsgId.DEVICE_INFO_REQUEST:
                        return new[] { deviceInfo() };
                    case MsgId.SET_MODE when !_isBootloader:
                        List<byte[]> answer = new List<byte[]> { new byte[] { (byte)MsgId.CONFIRM } };
                        if (request[1] == (byte)SetMode.AUTO || request[1] == (byte)SetMode.MANUAL)
                        {
                            answer.AddRange(frames());
                        }
                        return answer;
                    case MsgId.START_BOOTLOADER:
                        _isBootloader = true;
                        return new byte[0][];
                    case MsgId.DOWNLOAD_START when _isBootloader:
                    case MsgId.DOWNLOAD_PACKET when _isBootloader:
                    case MsgId.DOWNLOAD_FINISHED when _isBootloader:
                        return new[] { new byte[] { (byte)MsgId.CONFIRM } };
                    case MsgId.BOOT_LOGICAL_BLOCK when _isBootloader:
                        _isBootloader = false;
                        _firmwareVersion = TARGET_VERSION;
                        return new byte[0][];
                    default:
                        return new[] { new byte[] { (byte)MsgId.ERROR, request[0], 0 } };
                }
            }
        }

        private byte[] deviceInfo()
        {
            string label = _isBootloader ? "F0x2_HID_BL" : "IOLINK_ANALYZER";
            List<byte> info = new List<byte> { (byte)MsgId.DEVICE_INFO, 1 };
            info.AddRange(BitConverter.GetBytes(_isBootloader ? 1u : 0u));
            info.Add(1);
            info.AddRange(_firmwareVersion);
            info.AddRange(BitConverter.GetBytes(0x2Au));
            info.Add((byte)(label.Length + 1));
            info.AddRange(Encoding.ASCII.GetBytes(label));
            info.Add(0);
            info.Add(1);                                      // hardware version
            info.Add(1);                                      // production site
            info.AddRange(BitConverter.GetBytes(0u));         // POST result
            info.Add(8);
            info.AddRange(BitConverter.GetBytes(0x000012345678UL));
            info.Add(7);
            info.AddRange(Encoding.ASCII.GetBytes("STANDIN"));
            return info.ToArray();
        }

        private IEnumerable<byte[]> frames()
        {
            List<byte[]> messages = new List<byte[]>();
            foreach (string line in File.ReadAllLines(_framesFile).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                byte[] bytes = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
                _timestamp += 1000;
                List<byte> message = new List<byte> { (byte)MsgId.IO_LINK_FRAME };
                message.AddRange(BitConverter.GetBytes(_timestamp));
                message.AddRange(new byte[] { bytes[0], 0 });
                message.AddRange(bytes.Skip(1));
                messages.Add(message.ToArray());
            }
            return messages;
        }
    }

    /// <summary>
    /// One open connection to the stand-in: takes output reports and queues input reports.
    /// </summary>
    internal class StandInConnection
    {
        private const int REPORT_SIZE = 64;
        private readonly StandInAnalyzer _analyzer;
        private readonly ProtocolParser _parser = new ProtocolParser();
        private readonly BlockingCollection<byte[]> _reports = new BlockingCollection<byte[]>();

        public StandInConnection(StandInAnalyzer analyzer)
        {
            _analyzer = analyzer;
        }

        /// <summary>
        /// Blocks for the next input report; null once the connection is closed.
        /// </summary>
        public byte[] Read()
        {
            try
            {
                return _reports.Take();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public void Write(byte[] report)
        {
            for (int i = 2; i < 2 + report[1]; i++)
            {
                ProtocolRawMessage message = _parser.ParseByte(report[i]);
                if (message != null)
                {
                    foreach (byte[] answer in _analyzer.Answer(message.Payload.Take(message.PayloadLen).ToArray()))
                    {
                        send(new StandInMessage(answer).CompileMessage());
                    }
                }
            }
        }

        public void Close() => _reports.CompleteAdding();

        private void send(byte[] framed)
        {
            for (int offset = 0; offset < framed.Length; offset += REPORT_SIZE - 2)
            {
                byte[] report = new byte[REPORT_SIZE];
                int len = Math.Min(REPORT_SIZE - 2, framed.Length - offset);
                report[0] = 1;
                report[1] = (byte)len;
                Array.Copy(framed, offset, report, 2, len);
                _reports.TryAdd(report);
            }
        }
    }

    /// <summary>
    /// A device-to-host message framed as the protocol frames it: STX, sequence number, the
    /// escaped payload, a checksum byte and ETX.
    /// </summary>
    internal class StandInMessage : AnalyzerProtocolMessage
    {
        private readonly byte[] _payload;

        public StandInMessage(byte[] payload)
        {
            _payload = payload;
        }

        public override byte[] CompileMessage()
        {
            List<byte> buffer = new List<byte>();
            SendStartMessage(buffer);
            SendByteEscapedWithChecksum(buffer, 0);
            SendByteArrayEscapedWithChecksum(buffer, _payload);
            SendChecksum(buffer);
            SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }
}
