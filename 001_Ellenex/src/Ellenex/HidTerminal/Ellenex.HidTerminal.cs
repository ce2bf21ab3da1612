/*
 * Turns a HID device into a byte-stream terminal. Open finds devices by vendor and product ID, can
 * match a serial number, opens the device in exclusive mode and falls back to shared mode, then
 * starts a poll thread. That thread reads reports, takes the payload length from byte 1, and
 * queues the payload bytes into _inQueue under _inQueueLock. Read takes bytes from that queue
 * without waiting for more, and Write splits outgoing data into 64-byte reports. Close marks the
 * state CLOSING so the poll thread does not report its failing read as a removal; a read failure
 * at any other time closes the terminal and raises DeviceRemoved.
 */
using System;
using System.Linq;

namespace Ellenex.HidTerminal
{
    internal class HidTerminal
    {
        /// <summary>
        /// Raised on the poll thread, not on the caller's thread, after the terminal has already
        /// been closed.
        /// </summary>
        public event EventHandler DeviceRemoved;

        public int VendorId
        {
            get { return _vendroId; }
            private set { _vendroId = value; }
        }
        public int ProductId
        {
            get { return _productId; }
            set { _productId = value; }
        }
        public byte[] SerialNumber { get => _serialNumber; set => _serialNumber = value; }

        public HidTerminal()
        {

        }

        /// <summary>
        /// Returns the raw serial-number bytes of each matching device. A device whose serial read
        /// yields null is skipped. The list is empty when enumeration returns null or finds
        /// nothing.
        /// </summary>
        public static System.Collections.Generic.IList<byte[]> Enumerate(int vendorId, int productId)
        {
            System.Collections.Generic.List<byte[]> list = new System.Collections.Generic.List<byte[]>();
            var devs = HidLibrary.HidDevices.Enumerate(vendorId, productId);
            if (devs != null)
            {
                foreach (HidLibrary.HidDevice dev in devs)
                {
                    byte[] serNr;
                    dev.ReadSerialNumber(out serNr);

                    if (serNr != null)
                    {
                        list.Add(serNr);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Allowed only while CLOSED; any other state throws.
        /// </summary>
        public void SelectSerialNumber(byte[] serialNumber)
        {
            if (_connectionState == ConnectionState.CLOSED)
            {
                SerialNumber = serialNumber;
            }
            else
            {
                throw new InvalidOperationException("Can not select serial number. Device was already connected!");
            }
        }

        public bool Open(int vendorId, int productId, byte[] serialNr = null)
        {
            bool result = false;

            // The serial bytes are decoded as UTF-16 only for the log text.
            string sn = (serialNr != null) ? System.Text.Encoding.Unicode.GetString(serialNr) : "none";
            _logger.Info("Searching 0x{0:X04} 0x{1:X04} {2}...", vendorId, productId, sn);
            if (_connectionState == ConnectionState.CLOSED)
            {
                // A fresh token source for each Open means a cancel from an earlier Close cannot
                // stop the new poll thread.
                _hidPollCancel = new System.Threading.CancellationTokenSource();

                var devs = HidLibrary.HidDevices.Enumerate(vendorId, productId);
                if (devs != null)
                {
                    foreach (var dev in devs)
                    {
                        _logger.Info("  Found {0}", dev.DevicePath);
                        _hidDev = new HidLibrary.HidFastReadDevice(dev.DevicePath);

                        if (serialNr != null)
                        {
                            int i;
                            byte[] readSerialNr;
                            _hidDev.ReadSerialNumber(out readSerialNr);

                            // Both serials are trimmed to the last non-zero byte plus one zero
                            // byte, so different amounts of zero padding still compare equal. For
                            // example, {0x41,0,0x42,0,0,0} has its last non-zero byte at index 2
                            // and is resized to length 4: {0x41,0,0x42,0}. An all-zero array gives
                            // index -1 and length 1.
                            i = Array.FindLastIndex(readSerialNr, x => x != 0);
                            Array.Resize(ref readSerialNr, i + 2);

                            i = Array.FindLastIndex(serialNr, x => x != 0);
                            // Array.Resize replaces the local reference, so the caller's array is
                            // left unchanged.
                            Array.Resize(ref serialNr, i + 2);

                            if (readSerialNr.SequenceEqual(serialNr))
                            {
                                _logger.Debug("  Serial number {0} matches!", System.Text.Encoding.Unicode.GetString(serialNr));
                                result = true;
                                break;
                            }
                            else
                            {
                                _logger.Warn("Serial number {0} does not match!", System.Text.Encoding.Unicode.GetString(serialNr));
                            }
                        }
                        else
                        {
                            // With no serial filter, every device is accepted and the loop does
                            // not break, so _hidDev ends up as the last enumerated device.
                            result = true;
                        }
                    }
                }

                if (result)
                {
                    _logger.Info("Opening the device in exclusive mode...");
                    // Exclusive access is tried first; shared read/write is only the fallback when
                    // that fails.
                    _hidDev.OpenDevice(HidLibrary.DeviceMode.NonOverlapped, HidLibrary.DeviceMode.NonOverlapped, HidLibrary.ShareMode.Exclusive);
                    if (!_hidDev.IsOpen)
                    {
                        _logger.Warn("... could NOT open device in exclusive mode. Trying shared mode ...");
                        _hidDev.OpenDevice(HidLibrary.DeviceMode.NonOverlapped, HidLibrary.DeviceMode.NonOverlapped, HidLibrary.ShareMode.ShareRead | HidLibrary.ShareMode.ShareWrite);
                        if (!_hidDev.IsOpen)
                        {
                            _logger.Error("... shared mode failed!");
                        }
                        else
                        {
                            _logger.Warn("... shared mode worked.");
                        }
                    }

                    if (_hidDev.IsOpen)
                    {
                        _logger.Info("... device openend.");
                        // Removal is detected instead through failed reads in the poll thread.
                        _hidDev.MonitorDeviceEvents = false;

                        // The Reset/WaitOne pair makes Open return only after the poll thread has
                        // started running. OPEN is set only after that.
                        _hidPollStarted.Reset();
                        _pollThread = new System.Threading.Thread(() => hidPollThreadRun())
                        {
                            Name = "HidPoll Thread"
                        };
                        _pollThread.Start();

                        _hidPollStarted.WaitOne();

                        _connectionState = ConnectionState.OPEN;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("HidTerminal: Device already opened!");
            }

            return result;
        }

        public void Close()
        {
            // CLOSING must be set before close() so that the poll thread, whose read fails once
            // the device closes, skips the removal path.
            _connectionState = ConnectionState.CLOSING;
            close();
        }

        public int Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns 0 and sets b to 0 when no byte is queued.
        /// </summary>
        public int ReadByte(out byte b)
        {
            byte[] byteBuffer = new byte[1];
            if (Read(byteBuffer) > 0)
            {
                b = byteBuffer[0];
                return 1;
            }
            else
            {
                b = 0;
                return 0;
            }
        }

        /// <summary>
        /// Copies up to count queued bytes into buffer starting at offset and returns how many were
        /// copied, which is 0 when the queue is empty. The lock is taken once per byte, so the poll
        /// thread can enqueue between bytes. The buffer must have room up to offset plus count.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int ret = 0;
            int elemInQeue = 0;
            bool exit = false;
            do
            {
                try
                {
                    lock (_inQueueLock)
                    {
                        if (_inQueue.Count > 0)
                        {
                            buffer[offset + ret] = _inQueue.Dequeue();
                            ret++;
                        }
                        else
                        {
                            exit = true;
                        }
                        // The loop continues only while the snapshot taken inside the lock shows
                        // bytes left.
                        elemInQeue = _inQueue.Count;
                    }
                }
                catch (InvalidOperationException)
                {
                    exit = true;
                }
            }
            while ((ret < count) && (elemInQeue > 0) && (!exit));

            return ret;
        }

        public void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Each report carries the report ID in byte 0, the payload length in byte 1 and up to 62
        /// payload bytes. For count 130: 130/62 = 2 with remainder 6, so 3 reports carrying 62, 62
        /// and 6 bytes. A count of 0 sends nothing. A failed write is only logged, not retried.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            int fullPackets = count / (HID_BUFFER_SIZE - 2);
            if ((count % (HID_BUFFER_SIZE - 2)) != 0)
            {
                fullPackets++;
            }

            for (int i = 0; i < fullPackets; i++)
            {
                if (_hidDev != null)
                {
                    byte[] hidBuf = new byte[HID_BUFFER_SIZE];

                    // For the last report in the 130-byte example: min(130 - 2*62, 62) = 6.
                    int packet_len = Math.Min((count - (i * (HID_BUFFER_SIZE - 2))), (HID_BUFFER_SIZE - 2));
                    hidBuf[0] = HID_USER_OUT_ID;
                    hidBuf[1] = (byte)packet_len;
                    Array.Copy(buffer, offset + (i * (HID_BUFFER_SIZE - 2)), hidBuf, 2, packet_len);

                    if (!_hidDev.FastWrite(hidBuf))
                    {
                        _logger.Warn("HidPoll Task: Timeout while writing!");
                    }
                }
            }
        }

        /// <summary>
        /// Discards unread input, but only while OPEN.
        /// </summary>
        public void Flush()
        {
            if (_connectionState == ConnectionState.OPEN)
            {
                lock (_inQueueLock)
                {
                    _inQueue.Clear();
                }
            }
        }

        /// <summary>
        /// The poll thread passes false because a thread joining itself would block forever.
        /// Cancelling first lets the poll loop end once its current read returns.
        /// </summary>
        private void close(bool waitForPollThread = true)
        {
            _hidPollCancel?.Cancel();

            if (_hidDev != null)
            {
                _hidDev.CloseDevice();
            }

            if (waitForPollThread)
            {
                if (_pollThread != null)
                {
                    if (_pollThread.IsAlive)
                    {
                        _pollThread.Join();
                    }
                }
            }

            _connectionState = ConnectionState.CLOSED;
        }

        /// <summary>
        /// Loops until the token is cancelled. On a successful read, byte 1 gives the payload
        /// length, clamped to the bytes actually present after the two-byte header. For example, a
        /// 64-byte report whose byte 1 is 200 queues only 62 bytes, from index 2 to 63.
        /// </summary>
        private void hidPollThreadRun()
        {
            _logger.Debug("HidPoll Thread started.");
            // Releases the WaitOne in Open.
            _hidPollStarted.Set();

            var ct = _hidPollCancel.Token;
            while (!ct.IsCancellationRequested)
            {
                if (_hidDev != null)
                {
                    HidLibrary.HidDeviceData inData = _hidDev.FastRead();
                    if ((inData.Status == HidLibrary.HidDeviceData.ReadStatus.Success))
                    {
                        if (inData.Data.Length > 1)
                        {
                            int len = Math.Min(inData.Data[1], inData.Data.Length - 2);
                            lock (_inQueueLock)
                            {
                                for (int i = 2; i < (len + 2); i++)
                                {
                                    _inQueue.Enqueue(inData.Data[i]);
                                }
                            }
                        }
                    }
                    else
                    {
                        // An unexpected read failure: close without joining, since this is the
                        // poll thread. That close cancels the token, so the loop ends after
                        // DeviceRemoved is raised.
                        if (_connectionState != ConnectionState.CLOSING)
                        {
                            close(false);
                            DeviceRemoved?.Invoke(this, new EventArgs());
                        }
                    }
                }
            }

            _logger.Debug("HidPoll Thread stopped");
        }

        #region Variables
        /// <summary>
        /// Written by the caller's thread and by the poll thread. CLOSING marks a deliberate
        /// shutdown.
        /// </summary>
        private ConnectionState _connectionState = ConnectionState.CLOSED;

        private HidLibrary.HidFastReadDevice _hidDev;
        private System.Threading.Thread _pollThread;
        private System.Threading.CancellationTokenSource _hidPollCancel;

        /// <summary>
        /// Filled by the poll thread and drained by Read and Flush; every access is under
        /// _inQueueLock.
        /// </summary>
        private System.Collections.Generic.Queue<byte> _inQueue = new System.Collections.Generic.Queue<byte>();
        private object _inQueueLock = new object();
        /// <summary>
        /// Auto-reset, so each Open's WaitOne consumes exactly one start signal.
        /// </summary>
        private System.Threading.AutoResetEvent _hidPollStarted = new System.Threading.AutoResetEvent(false);
        private int _vendroId;
        private int _productId;
        private byte[] _serialNumber;

        #endregion Variables

        #region Consts

        /// <summary>
        /// Report size for both directions; two header bytes leave 62 bytes of payload.
        /// </summary>
        private const int HID_BUFFER_SIZE = 64;
        /// <summary>
        /// Report ID placed in byte 0 of every outgoing report.
        /// </summary>
        private const byte HID_USER_OUT_ID = 2;

        private NLog.Logger _logger = NLog.LogManager.GetLogger("HidTerminal");

        private enum ConnectionState { CLOSED, CLOSING, OPEN };

        #endregion Consts
    }
}
