/*
 * Drives one analyzer over a DeviceCom link. Each public command compiles a message from the
 * protocol message classes and sends it, either through SendMsgWithConfirm with a timeout or
 * through SendMsg without waiting. Replies arrive in msgReceivedHandler, which dispatches on the
 * first payload byte: it stores device info, license or error data in fields and sets the matching
 * AutoResetEvent, or it raises the frame and state events. GetDeviceInfo and ReadLicense reset
 * their events, send, then block on them, so the handler must be able to run while they wait.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Ellenex.Util;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    internal class IolinkAnalyzerCom
    {
        /// <summary>
        /// Milliseconds; used whenever a method's timeout argument is null.
        /// </summary>
        public int DefaultTimeout { get; set; } = 1000;
        /// <summary>
        /// Milliseconds; only Connect falls back to this value.
        /// </summary>
        public int ConnectTimeout { get; set; } = 1500;

        Logger _logger = LogManager.GetLogger("IolinkAnalyzerCom");

        DeviceCom _deviceCom;

        /// <summary>
        /// Each event is set by msgReceivedHandler after it stores the matching field, and a later
        /// reply of the same kind overwrites that field.
        /// </summary>
        private AutoResetEvent getDeviceInfoWait = new AutoResetEvent(false);
        private AutoResetEvent downloadStartWait = new AutoResetEvent(false);
        private AutoResetEvent readLicenseWait = new AutoResetEvent(false);
        /// <summary>
        /// Set by every ERROR reply, whichever command caused it, but only ReadLicense waits on it.
        /// </summary>
        private AutoResetEvent errorReceivedWait = new AutoResetEvent(false);
        private DeviceInfoMessage _deviceInfo;
        private LicenseDataMessage _licenseData;
        private byte _errorData;

        internal event Action<RawFrameMessage> RawFrameReceived;
        public event Action<DeviceInfoMessage> DeviceInfoReceived;
        public event Action<StateReportMessage> StateReportReceived;

        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Handlers are wired up at construction, so they are in place before Connect can be
        /// called.
        /// </summary>
        public IolinkAnalyzerCom()
        {
            _deviceCom = new DeviceCom();
            _deviceCom.MsgReceived += msgReceivedHandler;
            _deviceCom.DeviceRemoved += deviceRemovedHandler;
        }

        /// <summary>
        /// Decodes each enumerated serial and strips trailing NUL characters, so a zero-padded
        /// buffer yields just the text.
        /// </summary>
        public static IList<string> Enumerate()
        {
            List<string> serials = new List<string>();
            var result = DeviceCom.Enumerate();
            foreach (var r in result)
            {
                var serial = ByteArrayConverter.UnicodeByteArrayToString(r).TrimEnd('\0');
                serials.Add(serial);
            }
            return serials;
        }

        public void Connect(string serialNr, int? timeout = null)
        {
            byte[] serialBytes = ByteArrayConverter.StringToUnicodeByteArray(serialNr);
            _deviceCom.Connect(serialBytes, timeout ?? ConnectTimeout);
        }

        /// <summary>
        /// Checks each component against its own bound, not the version as one ordered value, and a
        /// null bound is skipped; e.g. with minimum 1.5.0, firmware 2.0.0 fails because minor 0 is
        /// below 5.
        /// </summary>
        public static bool VerifyFirmwareVersion(DeviceInfoMessage di, int? majorMin, int? minorMin, int? buildMin, int? majorMax, int? minorMax, int? buildMax)
        {
            if ((majorMin != null) && (di.FirmwareMajor < majorMin))
            {
                return false;
            }

            if ((minorMin != null) && (di.FirmwareMinor < minorMin))
            {
                return false;
            }

            if ((buildMin != null) && (di.FirmwareBuild < buildMin))
            {
                return false;
            }

            if ((majorMax != null) && (di.FirmwareMajor > majorMax))
            {
                return false;
            }

            if ((minorMax != null) && (di.FirmwareMinor > minorMax))
            {
                return false;
            }

            if ((buildMax != null) && (di.FirmwareBuild > buildMax))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// StopCapture runs with a fixed 1000 ms limit and its errors are swallowed, so the link is
        /// closed even when the device does not confirm.
        /// </summary>
        public void Disconnect(bool stopCapture = false)
        {
            if (stopCapture)
            {
                try
                {
                    StopCapture(1000);
                }
                catch (Exception) { }
            }
            _deviceCom.Disconnect();
        }

        public void StartCapture(int? timeout)
        {
            // Defaults to AUTO mode.
            StartCapture(true, timeout);
        }

        /// <summary>
        /// autoMode true selects AUTO, false selects MANUAL; StopCapture uses SILENT for the same
        /// command.
        /// </summary>
        public void StartCapture(bool autoMode, int? timeout)
        {
            var msg = new SetModeMessage(autoMode ? SetMode.AUTO : SetMode.MANUAL);
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        /// <summary>
        /// Sent without waiting for a confirmation, like BootLogicalBlock and unlike the download
        /// commands.
        /// </summary>
        public void StartBootloader()
        {
            var msg = new StartBootloaderMessage();
            _deviceCom.SendMsg(new ProtocolRawMessage(msg.CompileMessage()));
        }

        public void DownloadStart(int blockNr, int? timeout = null)
        {
            var msg = new DownloadStartMessage(blockNr);
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        public void DownloadPackage(int address, byte[] packet, int? timeout = null)
        {
            var msg = new DownloadPackageMessage(address, packet);
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        public void DownloadFinished(int? timeout)
        {
            var msg = new DownloadFinishedMessage();
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        /// <summary>
        /// Passes block number 2 to BootLogicalBlock, so it also returns without a confirmation.
        /// </summary>
        public void StartFirmware()
        {
            BootLogicalBlock(2);
        }

        public void BootLogicalBlock(int blockNr)
        {
            var msg = new StartLogicalBlockMessage(blockNr);
            _deviceCom.SendMsg(new ProtocolRawMessage(msg.CompileMessage()));
        }

        public void ResetCommand(int? timeout = null)
        {
            var msg = new ResetMessage();
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        public void StartTestMode(TestMode mode, int? timeout)
        {
            // The test data is 30 zero bytes, sent after the two-byte mode.
            byte[] testData = new byte[30];
            var msg = new SetTestModeMessage(mode, testData);
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        public void StopCapture(int? timeout = null)
        {
            var msg = new SetModeMessage(SetMode.SILENT);
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        private void deviceRemovedHandler(object sender, EventArgs e)
        {
            if (DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        public DeviceInfoMessage GetDeviceInfo(int? timeout = null)
        {
            var msg = new DeviceInfoRequestMessage();
            // Reset before sending, so a signal left by an earlier or unsolicited DEVICE_INFO
            // cannot end the wait at once. The return value is whatever the handler stored last,
            // which can be a newer reply that arrives before this line returns.
            getDeviceInfoWait.Reset();

            _deviceCom.SendMsg(new ProtocolRawMessage(msg.CompileMessage()));
            if (getDeviceInfoWait.WaitOne(timeout ?? DefaultTimeout) == false)
            {
                throw new TimeoutExpiredException(timeout ?? DefaultTimeout);
            }
            return _deviceInfo;
        }

        public AnalyzerProtocolMessage ReadLicense(int? timeout = null)
        {
            var msg = new LicenseReadRequestMessage();
            readLicenseWait.Reset();
            errorReceivedWait.Reset();

            _deviceCom.SendMsg(new ProtocolRawMessage(msg.CompileMessage()));
            // WaitAny gives 0 for license data, 1 for an error and WaitHandle.WaitTimeout
            // otherwise; when both events are set it returns the lower index, so license data
            // wins.
            int waitResult = WaitHandle.WaitAny(new WaitHandle[] { readLicenseWait, errorReceivedWait }, timeout ?? DefaultTimeout);
            if (waitResult == 0)
            {
                return _licenseData;
            }
            else if (waitResult == 1)
            {
                return new ErrorMessage(_errorData);
            }
            else
            {
                throw new TimeoutExpiredException(timeout ?? DefaultTimeout);
            }
        }

        public void WriteLicense(byte[] license, int? timeout = null)
        {
            var msg = new WriteLicenseMessage(license);
            _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(msg.CompileMessage()), timeout ?? DefaultTimeout);
        }

        /// <summary>
        /// Runs for each parsed message from DeviceCom; a null message is ignored, and an
        /// unrecognised ID falls through without any action.
        /// </summary>
        void msgReceivedHandler(ProtocolRawMessage message)
        {
            if (message != null)
            {
                if (message.Payload[0] == (byte)MsgId.ERROR)
                {
                    // The code is stored before the event is set, so the waiting thread reads the
                    // new value.
                    _errorData = message.Payload[1];
                    errorReceivedWait.Set();
                }
                else if (message.Payload[0] == (byte)MsgId.IO_LINK_FRAME)
                {
                    // Frames shorter than 8 payload bytes are dropped; the first PayloadLen bytes
                    // are copied, so each RawFrameMessage owns an array of exactly that length.
                    if (message.PayloadLen >= 8)
                    {
                        byte[] payload = new byte[message.PayloadLen];
                        Array.Copy(message.Payload, payload, message.PayloadLen);
                        RawFrameMessage m = new RawFrameMessage(payload);
                        if (RawFrameReceived != null)
                        {
                            RawFrameReceived(m);
                        }
                    }
                }
                else if (message.Payload[0] == (byte)MsgId.STATE_REPORT)
                {
                    StateReportMessage m = new StateReportMessage(message.Payload);
                    if (StateReportReceived != null)
                    {
                        StateReportReceived(m);
                    }
                }
                else if (message.Payload[0] == (byte)MsgId.DEVICE_INFO)
                {
                    DeviceInfoMessage m = new DeviceInfoMessage(message.Payload);
                    _logger.Trace("DeviceInfoMessage received: " + m.ToString());
                    // Stored before the event is set, so GetDeviceInfo returns it; this branch
                    // also runs for replies nobody asked for, and subscribers are told only after
                    // the waiter is released.
                    _deviceInfo = m;
                    getDeviceInfoWait.Set();
                    if (DeviceInfoReceived != null)
                    {
                        DeviceInfoReceived(m);
                    }
                }
                else if (message.Payload[0] == (byte)MsgId.READ_LICENSE_DATA)
                {
                    // LicenseDataMessage copies the license bytes out before readLicenseWait is
                    // set.
                    LicenseDataMessage m = new LicenseDataMessage(message.Payload, message.PayloadLen);
                    _licenseData = m;
                    readLicenseWait.Set();
                    
                }
            }
        }

    }

    public class TimeoutExpiredException : AnalyzerComException
    {
        /// <summary>
        /// The message carries the value in milliseconds, e.g. Timeout 1000ms.
        /// </summary>
        public TimeoutExpiredException(int timeoutMs) : base($"Timeout {timeoutMs}ms") { }
    }

    public class DeviceNotFoundException : AnalyzerComException
    {
        public DeviceNotFoundException(string serialNr) : base("Device [" + serialNr + "] not found")
        {
        }
        /// <summary>
        /// Decodes the serial as UTF-16 and trims NULs at both ends before building the message.
        /// </summary>
        public DeviceNotFoundException(byte[] serialNr) : base("Device [" + Encoding.Unicode.GetString(serialNr).Trim('\0') + "] not found")
        {
        }
    }

    public class DeviceAlreadyConnectedException : AnalyzerComException
    {
    }

    public class DeviceClosedException : AnalyzerComException
    {
    }

    public class OperationInProgressException : AnalyzerComException
    {
    }
}
