/*
 * Keeps one HID link to an analyzer, chosen by serial number, and runs a background thread that
 * receives messages from it. Connect creates the HidTerminal and starts comThreadRun, which opens
 * the device and signals startup. The thread then feeds received bytes one at a time to a Protocol
 * parser. CONFIRM and ERROR messages release _confirmWait, which SendMsgWithConfirm blocks on;
 * other messages go out through MsgReceived. Disconnect and device removal cancel and join the
 * thread and return the state to INIT, so Connect can be called again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellenex.HidTerminal;
using System.Threading;
using NLog;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    internal class DeviceCom
    {
        /// <summary>
        /// INIT until comThreadRun has opened the device, then CONNECTED; Connect is only allowed
        /// from INIT.
        /// </summary>
        private enum ComState
        {
            INIT,
            CONNECTED
        }
        private CancellationTokenSource _comThreadCancellation = new CancellationTokenSource();
        private AutoResetEvent _comThreadStartedWait = new AutoResetEvent(false);
        /// <summary>
        /// Set by the receive thread on CONFIRM or ERROR; each write resets it first, so an earlier
        /// confirmation cannot end a new wait.
        /// </summary>
        private AutoResetEvent _confirmWait = new AutoResetEvent(false);
        private AutoResetEvent _answerWait = new AutoResetEvent(false);

        private Logger _logger = LogManager.GetLogger("DeviceCom");

        private HidTerminal.HidTerminal _hidTerminal = null;
        private Thread _comThread = null;
        private ComState _comState = ComState.INIT;
        /// <summary>
        /// True only while SendMsgWithConfirm waits; both send methods refuse to start another
        /// write while it is set.
        /// </summary>
        private bool _msgTranferInProgress = false;
        /// <summary>
        /// Set to 0 on CONFIRM, or built from bytes 1 and 2 of an ERROR payload, low byte first.
        /// </summary>
        private int _lastErrorCode;
        private byte[] _serialNr;


        public DeviceCom()
        {
        }

        public static IList<byte[]> Enumerate()
        {
            return HidTerminal.HidTerminal.Enumerate(0x0483, 0x1803);
        }



        public event Action<ProtocolRawMessage> MsgReceived;

        public event EventHandler DeviceRemoved;


        private void _hidTerminal_DeviceRemoved(object sender, EventArgs e)
        {
            _logger.Info("Analyzer was removed from USB");

            // Cancelling makes the receive loop stop at its next check, and Join waits until the
            // thread has ended.
            _comThreadCancellation.Cancel();
            if (_comThread != null)
            {
                if (_comThread.IsAlive)
                {
                    _comThread.Join();
                }
                _comState = ComState.INIT;
            }

            if (DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        /// <param name="serialNr">Serial number of the device as Unicode byte array.</param>
        public void Connect(byte[] serialNr, int timeout = 1500)
        {
            // A second Connect without Disconnect throws here.
            if (_comState != ComState.INIT)
            {
                throw new DeviceAlreadyConnectedException();
            }

            _serialNr = serialNr;
            _hidTerminal = new Ellenex.HidTerminal.HidTerminal();
            _hidTerminal.DeviceRemoved += _hidTerminal_DeviceRemoved;

            // Clears any leftover signal so that only this thread's startup can end the wait
            // below.
            _comThreadStartedWait.Reset();
            // A Disconnect cancels the old token, so it is replaced; reusing it would end the new
            // receive loop at once.
            _comThreadCancellation = new CancellationTokenSource();
            _comThread = new Thread(comThreadRun);
            _comThread.Name = "DeviceCom: ComThread";
            _comThread.Start();

            // Wait for the thread startup
            if (!_comThreadStartedWait.WaitOne(timeout))
            {
                // The startup event is only set after a successful Open, so a failed or throwing
                // Open shows up here as the full timeout, e.g. 1500 ms by default.
                _logger.Debug("Could not connect - no device found");
                Disconnect();
                throw new DeviceNotFoundException(serialNr);
            }

            // Check if the desired device is connected with the correct serial number
            if (_comState != ComState.CONNECTED)
            {
                Disconnect();
                _logger.Debug("Could not connect - no device found");
                throw new DeviceNotFoundException(serialNr);
            }
        }

        public void Disconnect()
        {
            if (_hidTerminal != null)
            {
                _hidTerminal.Close();     // this closes Hid communication and thus leads to exit of the comThread, if not quit already
                _hidTerminal.DeviceRemoved -= _hidTerminal_DeviceRemoved;
                _comThreadCancellation.Cancel();   // always cancel thread in order to avoid accidential leaks
                if (_comThread != null)
                {
                    if (_comThread.IsAlive)
                    {
                        _comThread.Join();
                    }
                }
                _msgTranferInProgress = false;
                // Back in INIT, a later Connect is allowed again.
                _comState = ComState.INIT;
            }         
        }

        public void SendMsg(ProtocolRawMessage msg)
        {
            if (_comThread == null || _hidTerminal == null)
            {
                throw new DeviceClosedException();
            }

            if (!_comThread.IsAlive)
            {
                throw new DeviceClosedException();
            }

            if (_msgTranferInProgress)
            {
                throw new OperationInProgressException();
            }

            // SendMsg does not wait; any later confirmation stays signalled until the next send
            // resets it.
            _confirmWait.Reset();
            _hidTerminal.Write(msg.Payload);
        }

        public void SendMsgWithConfirm(ProtocolRawMessage msg, int timeout)
        {
            if (_comThread == null || _hidTerminal == null)
            {
                throw new DeviceClosedException();
            }

            if (!_comThread.IsAlive)
            {
                throw new DeviceClosedException();
            }

            if (_msgTranferInProgress)
            {
                throw new OperationInProgressException();
            }

            _msgTranferInProgress = true;
            _confirmWait.Reset();
            _hidTerminal.Write(msg.Payload);

            // For example, with timeout 5000 this blocks for at most 5 s. The flag is cleared
            // before the throw, so the next send is not rejected.
            bool msgConfirmed = _confirmWait.WaitOne(timeout);
            _msgTranferInProgress = false;
            if (msgConfirmed == false)
            {
                throw new TimeoutExpiredException(timeout);
            }
        }

        private void comThreadRun()
        {
            Protocol protocol = new Protocol();
            ProtocolRawMessage protocolRawMsg = null;

            _logger.Debug("Com thread started");

            // Open Connection to already broken out device
            bool suc = true;
            try
            {
                // Opens by the same two USB ids that Enumerate uses, plus the stored serial
                // number.
                suc = _hidTerminal.Open(0x0483, 0x1803, _serialNr);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while opening HidTerminal!");
                suc = false;
            }
            if (!suc)
            {
                // The state stays INIT and the startup event is never set, so Connect times out
                // and throws DeviceNotFoundException.
                _comState = ComState.INIT;
                _logger.Warn("DeviceCom: Com thread exited");
                return;
            }
            _comState = ComState.CONNECTED;
            _comThreadStartedWait.Set();
            _logger.Debug("Connected");

            // Receive loop
            while (_comThreadCancellation.IsCancellationRequested == false)
            {
                byte rxByte;
                // When no byte is read, the loop sleeps 10 ms before it polls again.
                if (_hidTerminal.ReadByte(out rxByte) > 0)
                {
                    // ParseByte gives null until a whole message has been put together from the
                    // bytes.
                    protocolRawMsg = protocol.ParseByte(rxByte);
                }
                else
                {
                    protocolRawMsg = null;
                    Thread.Sleep(10);
                    continue;
                }

                if (protocolRawMsg != null)
                {
                    // A valid transfer message was received!
                    //

                    // Analyze the message
                    //
                    if (protocolRawMsg.PayloadLen > 0 && protocolRawMsg.Payload[0] == (byte)MsgId.CONFIRM)
                    {
                        // Positive Acknowledge (without error)
                        _lastErrorCode = 0;
                        _confirmWait.Set();
                    }
                    else if (protocolRawMsg.PayloadLen > 0 && protocolRawMsg.Payload[0] == (byte)MsgId.ERROR)
                    {
                        //received Error message
                        _lastErrorCode = protocolRawMsg.Payload[1] + protocolRawMsg.Payload[2] * 256;
                        // For example, payload bytes 1 and 2 of 0x05 and 0x01 give 5 + 1 * 256 =
                        // 261.
                        _confirmWait.Set();
                        if (MsgReceived != null)
                        {
                            // ERROR messages also reach subscribers, while CONFIRM messages are
                            // only used for the wait.
                            MsgReceived(protocolRawMsg);
                        }

                    }
                    else
                    {
                        // Create event containing received message, if handler exists
                        if (MsgReceived != null)
                        {
                            // Handlers run on the com thread, so no bytes are read until they
                            // return.
                            MsgReceived(protocolRawMsg);
                        }
                    }
                }
            }
            // Reached once the token is cancelled, or earlier if ReadByte or a handler throws,
            // because nothing in the loop catches exceptions.
            _logger.Debug("Com Thread stopped");
        }

    }
}
