// Stand-in for the HidLibrary types HidDevice and HidFastReadDevice (no registry serves that
// library), with only the members HidTerminal calls. The work is handed on to HidSharp, or to the
// analyzer stand-in (stubs/AnalyzerStandIn.cs) when the path is the stand-in's.
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace HidLibrary
{
    internal class HidDevice
    {
        protected HidSharp.HidStream _stream;
        protected AnalyzerStandIn.StandInConnection _standIn;

        public HidDevice(string devicePath)
        {
            DevicePath = devicePath;
        }

        public string DevicePath { get; private set; }

        public bool IsOpen => _stream != null || _standIn != null;

        public bool MonitorDeviceEvents { get; set; }

        /// <summary>
        /// The USB serial number string as UTF-16LE bytes; null when it can't be read.
        /// </summary>
        public bool ReadSerialNumber(out byte[] data)
        {
            data = null;
            try
            {
                string serial = AnalyzerStandIn.StandInAnalyzer.IsStandInPath(DevicePath)
                    ? AnalyzerStandIn.StandInAnalyzer.Get(DevicePath).UsbSerialNumber
                    : findDevice()?.GetSerialNumber();
                if (serial != null)
                {
                    data = Encoding.Unicode.GetBytes(serial);
                }
            }
            catch (Exception)
            {
                data = null;
            }
            return data != null;
        }

        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode)
        {
            if (IsOpen)
            {
                return;
            }

            if (AnalyzerStandIn.StandInAnalyzer.IsStandInPath(DevicePath))
            {
                _standIn = AnalyzerStandIn.StandInAnalyzer.Get(DevicePath).Open();
            }
            else
            {
                HidSharp.HidStream stream = null;
                if (findDevice()?.TryOpen(out stream) == true)
                {
                    stream.ReadTimeout = Timeout.Infinite;
                    _stream = stream;
                }
            }
        }

        public void CloseDevice()
        {
            _stream?.Close();
            _standIn?.Close();
        }

        private HidSharp.HidDevice findDevice()
        {
            return HidSharp.DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == DevicePath);
        }
    }

    internal class HidFastReadDevice : HidDevice
    {
        public HidFastReadDevice(string devicePath) : base(devicePath)
        {
        }

        /// <summary>
        /// Blocks until one input report arrives; a closed or removed device gives ReadError.
        /// </summary>
        public HidDeviceData FastRead()
        {
            try
            {
                byte[] report = _standIn != null ? _standIn.Read() : _stream.Read();
                if (report != null)
                {
                    return new HidDeviceData(report, HidDeviceData.ReadStatus.Success);
                }
            }
            catch (Exception)
            {
            }
            return new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.ReadError);
        }

        /// <summary>
        /// Writes one output report.
        /// </summary>
        public bool FastWrite(byte[] data)
        {
            try
            {
                if (_standIn != null)
                {
                    _standIn.Write(data);
                }
                else
                {
                    _stream.Write(data);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
