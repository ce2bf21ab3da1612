using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Ellenex.Util;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    /// <summary>
    /// Updates firmware in the analyzer. It switches the device into its bootloader if needed, then
    /// sends the image in fixed-size packages, each confirmed before the next.
    /// </summary>
    internal class Downloader
    {
        private IolinkAnalyzerCom _com;

        private static List<string> _supportedBootloaderLabels = new List<string> { "F0x2_HID_BL" };

        public const int PACKAGE_SIZE_BYTES = 128;

        public enum Step
        {
            CONNECTING_TO_BL,
            INITIATING_DOWNLOAD,
            DOWNLOADING,
            FINISHING_DOWNLOAD,
            FINISHED,
        }

        public event Action<Step, int> StatusUpdate;

        public Downloader(IolinkAnalyzerCom com)
        {
            _com = com;
        }

        /// <summary>
        /// Download a binary image
        /// </summary>
        /// <param name="serialNr">Analyzers serial number. Can be the complete HEX string, only the running number or the short string (e.g. #0019)</param>
        /// <param name="blockNr">The block number as in the analyzers datasheet</param>
        /// <param name="image">A byte array containing the complete firmware image</param>
        public void DownloadBinaryImage(string serialNr, int blockNr, byte[] image)
        {
            StatusUpdate?.Invoke(Step.CONNECTING_TO_BL, 0);
            ConnectBootloader(serialNr);

            // Download
            StatusUpdate?.Invoke(Step.INITIATING_DOWNLOAD, 0);
            _com.DownloadStart(blockNr, 4000);

            // Number of packages
            int packageCount = image.Length / PACKAGE_SIZE_BYTES;
            if (image.Length % PACKAGE_SIZE_BYTES != 0)
            {
                packageCount += 1;
            }

            StatusUpdate?.Invoke(Step.DOWNLOADING, 0);

            for (int package = 0; package < packageCount; package++)
            {
                // Every package is a full 128 bytes; bytes after the image end stay zero.
                byte[] data = new byte[PACKAGE_SIZE_BYTES];

                int offset = package * PACKAGE_SIZE_BYTES;
                int size = image.Length - package * PACKAGE_SIZE_BYTES;

                Array.Clear(data, 0, PACKAGE_SIZE_BYTES);
                if (size < PACKAGE_SIZE_BYTES)
                {
                    Array.Copy(image, package * PACKAGE_SIZE_BYTES, data, 0, size);
                }
                else
                {
                    Array.Copy(image, package * PACKAGE_SIZE_BYTES, data, 0, PACKAGE_SIZE_BYTES);
                }

                // send package and wait for confirmation
                _com.DownloadPackage(offset, data, 5000);

                int progress = calculateProgress(package, packageCount);

                StatusUpdate?.Invoke(Step.DOWNLOADING, progress);
            }

            StatusUpdate?.Invoke(Step.FINISHING_DOWNLOAD, 0);
            _com.DownloadFinished(1000);

            StatusUpdate?.Invoke(Step.FINISHED, 0);
        }

        private int calculateProgress(int packageNr, int nrOfPackets)
        {
            // Reports the share of packages done after this one, e.g. package 0 of 3 gives 33 and
            // the last gives 100.
            return (int)Math.Round((packageNr + 1d)
                                    / nrOfPackets * 100d);
        }

        /// <summary>
        /// Accepts the serial number as the short string or as the Unicode form used for
        /// enumeration. Throws DeviceNotFoundException when no match is present.
        /// </summary>
        public void ConnectBootloader(string serialNr)
        {
            // Check input
            //
            ByteArrayConverter.StringToUnicodeByteArray(serialNr);

            // Connect to AL
            //
            _com.Disconnect(stopCapture: false);
            var deviceInfos = readDeviceInfos();

            if (deviceInfos.Count > 0)
            {
                // There is at least one iolink analyzer connected to the system

                if (deviceInfos.Count == 1)
                {
                    // Device was successfully found -> Connect to device in its current state
                    _com.Connect(deviceInfos[0].Item1);

                    if (deviceInfos[0].Item2.CanDownloadFirmware == false)
                    {
                        // Device is not in bootloader -> start bootloader, reconnect and test again
                        _com.StartBootloader();
                        _com.Disconnect(stopCapture: false);
                        // Gives the device time to re-enumerate over USB in bootloader mode before
                        // it is listed again.
                        Thread.Sleep(4000);
                        deviceInfos = readDeviceInfos();              // Rebuild serial number list with updated information
                        if (deviceInfos.Count == 0)
                        {
                            // The device has not come back as bootloader.
                            throw new DeviceNotFoundException(serialNr);
                        }

                        // Takes the first listed device on the assumption that only one analyzer
                        // is attached.
                        _com.Connect(deviceInfos[0].Item1);
                    }
                }
                else
                {
                    string matchingSerialNr;
                    string matchingSerialNrBootloader;
                    bool matchingSerialNrIsBootloader;
                    bool matchingSerialNrFound;

                    if (deviceInfos.Where(x => x.Item2.SerialNumberShortString == serialNr).Count() > 0)
                    {
                        // __(1) serialNr given as short hex string#xxxx
                        // Note: there can only be one device with one exact serial number on one system

                        Tuple<string, DeviceInfoMessage> foundDev = deviceInfos.Where(x => x.Item2.SerialNumberShortString == serialNr).First();
                        matchingSerialNrFound = true;

                        // The USB serial differs from the short serial reported by the device.
                        if (foundDev.Item1 != foundDev.Item2.SerialNumberShortString)
                        {
                            // if serial numbers are not equal, AL (with showed Serial) is currently in operate -> switch to bootloader
                            // The bootloader's USB serial is not known yet and is searched after the switch.
                            matchingSerialNrIsBootloader = foundDev.Item2.CanDownloadFirmware;
                            matchingSerialNrBootloader = matchingSerialNrIsBootloader ? foundDev.Item1 : "";
                            matchingSerialNr = foundDev.Item1;
                        }
                        else
                        {
                            // if serial numbers are equal, AL is already in bootloader -> go on directlycon
                            matchingSerialNrIsBootloader = foundDev.Item2.CanDownloadFirmware;
                            if (matchingSerialNrIsBootloader == true)
                            {
                                matchingSerialNrBootloader = foundDev.Item1;
                            }
                            else
                            {
                                matchingSerialNrBootloader = "";
                            }
                            matchingSerialNr = foundDev.Item2.SerialNumberShortString;
                        }
                    }
                    else if (deviceInfos.Where(x => x.Item1 == serialNr).Count() > 0)
                    {
                        // __(2) serialNr given as unicode string

                        Tuple<string, DeviceInfoMessage> foundDev = deviceInfos.Where(x => x.Item1 == serialNr).First();
                        matchingSerialNrFound = true;

                        // if serial numbers are not equal, AL (with showed Serial) is currently in operate -> switch to bootloader
                        matchingSerialNrIsBootloader = foundDev.Item2.CanDownloadFirmware;
                        matchingSerialNrBootloader = matchingSerialNrIsBootloader ? foundDev.Item1 : "";
                        matchingSerialNr = foundDev.Item1;

                    }
                    else
                    {
                        matchingSerialNrFound = false;
                        matchingSerialNrIsBootloader = false;
                        matchingSerialNrBootloader = "";
                        matchingSerialNr = "";
                    }

                    //
                    // Check if the desired device is available
                    if (matchingSerialNrFound == false)
                    {
                        throw new DeviceNotFoundException(serialNr);
                    }

                    //
                    // The desired device is here -> Complete the connecting procedure
                    //
                    if (matchingSerialNrIsBootloader == true)
                    {
                        // serial number is in bootloader -> Connect to device
                        _com.Connect(matchingSerialNrBootloader);
                    }
                    else
                    {
                        // serial number not in bootloader -> reconnect to operate (to check protocol version),
                        // reset to bootloader and reconnect to bootloader
                        _com.Connect(matchingSerialNr);

                        _com.StartBootloader();
                        _com.Disconnect(stopCapture: false);
                        Thread.Sleep(4000);

                        // if the bootloader serial number is known, connect to it directly. Otherwise
                        // search for the single device that can download firmware
                        if (matchingSerialNrBootloader == "")
                        {
                            deviceInfos = readDeviceInfos();           // Rebuild serial number list with updated information
                            // Used only when exactly one device offers firmware download;
                            // otherwise the connect below gets an empty serial.
                            if (deviceInfos.Where(x => x.Item2.CanDownloadFirmware == true).Count() == 1)
                            {
                                matchingSerialNrBootloader = deviceInfos.Where(x => x.Item2.CanDownloadFirmware == true).First().Item1;
                            }
                        }
                        _com.Connect(matchingSerialNrBootloader);
                    }
                }
            }
            else
            {
                // There is no iolink analyzer connected to the system
                throw new DeviceNotFoundException(serialNr);
            }
        }

        // Return:
        // Item1: unicode serial number
        // Item2: device info message
        private List<Tuple<string, DeviceInfoMessage>> readDeviceInfos()
        {
            var ret = new List<Tuple<string, DeviceInfoMessage>>();

            var serialNrs = IolinkAnalyzerCom.Enumerate();
            if (serialNrs.Count > 0)
            {
                foreach (string sn in serialNrs)
                {
                    _com.Connect(sn);

                    var inf = _com.GetDeviceInfo();
                    ret.Add(new Tuple<string, DeviceInfoMessage>(sn, inf));

                    _com.Disconnect(stopCapture: false);
                }
            }
            return ret;
        }
    }
}
