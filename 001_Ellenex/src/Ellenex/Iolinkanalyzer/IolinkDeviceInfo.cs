using Ellenex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Class for storing parsed IO-Link parameter data from Device and/or Master
    /// </summary>
    class IolinkDeviceInfo: System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Multi-byte identifiers arrive one byte per frame. The partial value and a flag per byte
        /// are kept until every byte has been seen, then the whole value is published.
        /// </summary>
        private int _vendorId;
        private bool _isVendorIdMsbSet = false;
        private bool _isVendorIdLsbSet = false;

        private int _deviceId;
        private bool _isDeviceId1Set = false;
        private bool _isDeviceId2Set = false;
        private bool _isDeviceId3Set = false;

        /// <summary>
        /// Bytes written by the master are gathered apart from _deviceId, so a master write never
        /// mixes with bytes read from the device.
        /// </summary>
        private int deviceIdMaster = 0;
        private bool isDeviceIdMaster1Set;
        private bool isDeviceIdMaster2Set;
        private bool isDeviceIdMaster3Set;

        private int functionId = 0;
        private bool isFunctionId1Set = false;
        private bool isFunctionId2Set = false;

        /// <summary>
        /// M-sequence capability code for OPERATE mode
        /// </summary>
        public DeviceInfoIntegerItem OperateMSequenceCapabilityCode
        {
            get;
            set;
        }

        /// <summary>
        /// IO-Link On Request supported PREOPERATE mode
        /// </summary>
        public DeviceInfoIntegerItem PreOperateMSequenceCapabilityCode
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates IO-Link ISDU is supported
        /// </summary>
        public DeviceInfoBoolItem IsIsduSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Current/Operate mode cycle time
        /// </summary>
        public DeviceInfoCycleTimeItem MasterCycleTime
        {
            get;
            set;
        }

        /// <summary>
        /// Minimum cycle time
        /// </summary>
        public DeviceInfoCycleTimeItem MinCycleTime
        {
            get;
            set;
        }

        /// <summary>
        /// Revision ID
        /// </summary>
        public DeviceInfoIntegerItem RevisionId
        {
            get;
            set;
        }

        /// <summary>
        /// Process data input descriptor
        /// </summary>
        public DeviceInfoPdDescItem PdInDescriptor
        {
            get;
            set;
        }

        /// <summary>
        /// Process data output descriptor
        /// </summary>
        public DeviceInfoPdDescItem PdOutDescriptor
        {
            get;
            set;
        }

        /// <summary>
        /// Vendor ID
        /// </summary>
        public DeviceInfoIntegerItem VendorId
        {
            get;
            set;
        }

        /// <summary>
        /// Device ID as set by the device
        /// </summary>
        public DeviceInfoIntegerItem DeviceId
        {
            get;
            set;
        }

        /// <summary>
        /// Device ID as set by the master (if applicable)
        /// </summary>
        public int DeviceIdMaster
        {
            get
            {
                return deviceIdMaster;
            }
            set
            {
                deviceIdMaster = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True of DID Byte 1 as overwriten by the master
        /// </summary>
        public bool IsDeviceIdMaster1Set
        {
            get
            {
                return isDeviceIdMaster1Set;
            }
            set
            {
                isDeviceIdMaster1Set = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True of DID Byte 2 as overwriten by the master
        /// </summary>
        public bool IsDeviceIdMaster2Set
        {
            get
            {
                return isDeviceIdMaster2Set;
            }
            set
            {
                isDeviceIdMaster2Set = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True of DID Byte 3 as overwriten by the master
        /// </summary>
        public bool IsDeviceIdMaster3Set
        {
            get
            {
                return isDeviceIdMaster3Set;
            }
            set
            {
                isDeviceIdMaster3Set = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Indicate whether the DeviceId written by the master is complete and has overwritten the device DeviceId
        /// </summary>
        public bool IsDeviceIdOverwritten
        {
            get
            {
                // True only once all three bytes have been written by the master. A single byte
                // write leaves it false.
                return IsDeviceIdMaster1Set && IsDeviceIdMaster2Set && IsDeviceIdMaster3Set;
            }
        }

        /// <summary>
        /// Function ID for master commands
        /// </summary>
        public int FunctionId
        {
            get
            {
                return functionId;
            }
            set
            {
                functionId = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True of Function ID Byte 1 as set by the master
        /// </summary>
        public bool IsFunctionId1Set
        {
            get
            {
                return isFunctionId1Set;
            }
            set
            {
                isFunctionId1Set = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True of Function ID Byte 2 as set by the master
        /// </summary>
        public bool IsFunctionId2Set
        {
            get
            {
                return isFunctionId2Set;
            }
            set
            {
                isFunctionId2Set = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates whether the function ID has been completely set by the master
        /// </summary>
        public bool IsFunctionIdSet
        {
            get
            {
                // True only once both bytes have been seen.
                return IsFunctionId1Set && IsFunctionId2Set;
            }
        }

        /// <summary>
        /// Name of Vendor (Ascii)
        /// </summary>
        public DeviceInfoStringItem VendorName
        {
            get;
            set;
        }

        /// <summary>
        /// Text with extended vendor information (Ascii)
        /// </summary>
        public DeviceInfoStringItem VendorText
        {
            get;
            set;
        }

        /// <summary>
        /// Name of product (Ascii)
        /// </summary>
        public DeviceInfoStringItem ProductName
        {
            get;
            set;
        }

        /// <summary>
        /// Manufacturer assigned product ID (Ascii)
        /// </summary>
        public DeviceInfoStringItem ProductId
        {
            get;
            set;
        }

        /// <summary>
        /// Text with extended product information (Ascii)
        /// </summary>
        public DeviceInfoStringItem ProductText
        {
            get;
            set;
        }

        /// <summary>
        /// Serial number
        /// </summary>
        public DeviceInfoStringItem SerialNumber
        {
            get;
            set;
        }

        ///<summary>
        ///Hardware revision (Ascii)
        ///</summary>
        public DeviceInfoStringItem HardwareRevision
        {
            get;
            set;
        }

        /// <summary>
        /// Firmware revision (Ascii)
        /// </summary>
        public DeviceInfoStringItem FirmwareRevision
        {
            get;
            set;
        }

        /// <summary>
        /// Application specific tag (Ascii)
        /// </summary>
        public DeviceInfoStringItem ApplicationSpecificTag
        {
            get;
            set;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public IolinkDeviceInfo()
        {
            // Every item must exist before RestartParsing runs below, because it calls Reset on
            // each of them.
            this.OperateMSequenceCapabilityCode = new DeviceInfoIntegerItem();
            this.PreOperateMSequenceCapabilityCode = new DeviceInfoIntegerItem();
            // Revision ID is flagged for hexadecimal display. The other integer items use the
            // default.
            this.RevisionId = new DeviceInfoIntegerItem(hex: true);

            this.PdInDescriptor = new DeviceInfoPdDescItem();
            this.PdOutDescriptor = new DeviceInfoPdDescItem();

            this.IsIsduSupported = new DeviceInfoBoolItem();
            this.VendorId = new DeviceInfoIntegerItem();
            this.DeviceId = new DeviceInfoIntegerItem();

            this.MinCycleTime = new DeviceInfoCycleTimeItem();
            this.MasterCycleTime = new DeviceInfoCycleTimeItem();

            this.VendorName = new DeviceInfoStringItem();
            this.VendorText = new DeviceInfoStringItem();

            this.ProductName = new DeviceInfoStringItem();
            this.ProductId = new DeviceInfoStringItem();
            this.ProductText = new DeviceInfoStringItem();

            this.SerialNumber = new DeviceInfoStringItem();
            this.HardwareRevision = new DeviceInfoStringItem();
            this.FirmwareRevision = new DeviceInfoStringItem();
            this.ApplicationSpecificTag = new DeviceInfoStringItem();

            RestartParsing();
        }

        /// <summary>
        /// Parse frame for device parameters
        /// </summary>
        /// <param name="frame"></param>
        internal void ParseFrame(Frame frame)
        {
            // Null frames, frames with a bad checksum on either side and frames off the page
            // channel are skipped without a trace. Each branch below reads OnRequestData[0], so a
            // page frame is expected to carry at least one on-request byte.
            if (frame != null && frame.IsDeviceChecksumCorrect && frame.IsMasterChecksumCorrect && frame.ComChannel == ComChannel.PAGE)
            {
                // Writes to address 0 are left out explicitly; returning here keeps them from
                // reaching any branch below.
                if (frame.Address == 0x00 && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    return;
                }
                else if (frame.Address == 0x01)
                {
                    // No access-type test here, so both reads and writes of this address update
                    // the master cycle time, and the latest frame wins.
                    MasterCycleTime.SetValueByCom(new CycleTime(frame.OnRequestData[0]));
                }
                else if (frame.Address == 0x02 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    MinCycleTime.SetValueByCom(new CycleTime(frame.OnRequestData[0]));
                }
                else if (frame.Address == 0x03 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // One byte holds three fields: bits 5-4, bits 3-1 and bit 0; bits 7-6 are
                    // ignored. Example: 0x3B gives 3 for PREOPERATE, 5 for OPERATE and ISDU
                    // supported.
                    PreOperateMSequenceCapabilityCode.SetValueByCom((frame.OnRequestData[0] & 0x30) >> 4);
                    OperateMSequenceCapabilityCode.SetValueByCom((frame.OnRequestData[0] & 0x0E) >> 1);
                    IsIsduSupported.SetValueByCom((frame.OnRequestData[0] & 0x01) != 0);
                }
                else if (frame.Address == 0x04 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    RevisionId.SetValueByCom(frame.OnRequestData[0]);
                }
                else if (frame.Address == 0x04 && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    // A master write goes through SetValueByMaster, kept apart from the device
                    // read handled just above.
                    RevisionId.SetValueByMaster(frame.OnRequestData[0]);
                }
                else if (frame.Address == 0x05 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    //PD Input framesize from descriptor reqd to determine the expected checksum of subsequent PD cycles
                    PdDescriptor d = PdDescriptor.ParseDescriptorByte(true, frame.OnRequestData[0]);
                    PdInDescriptor.SetValueByCom(d);
                }
                else if (frame.Address == 0x06 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    //PD Output framesize from descriptor reqd to determine the expected checksum of subsequent PD cycles
                    PdDescriptor d = PdDescriptor.ParseDescriptorByte(false, frame.OnRequestData[0]);
                    PdOutDescriptor.SetValueByCom(d);
                }
                else if (frame.Address == 0x07 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // Vendor ID is two bytes, upper at 0x07 and lower at 0x08, accepted in either
                    // order. Example: 0x01 then 0x2A gives 0x012A. It is published only when both
                    // bytes have been seen. A repeated byte overwrites its own slot without
                    // touching the other.
                    _vendorId &= ~0xFF00;    //Clear upper byte
                    _vendorId |= frame.OnRequestData[0] << 8;   //Set upper byte
                    _isVendorIdMsbSet = true;
                    if(_isVendorIdLsbSet && _isVendorIdMsbSet)
                    {
                        VendorId.SetValueByCom(_vendorId);
                    }
                }
                else if (frame.Address == 0x08 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    _vendorId &= ~0x00FF;    //Clear lower byte
                    _vendorId |= frame.OnRequestData[0];    //Set lower byte
                    _isVendorIdLsbSet = true;
                    if (_isVendorIdLsbSet && _isVendorIdMsbSet)
                    {
                        VendorId.SetValueByCom(_vendorId);
                    }
                }
                else if (frame.Address == 0x09 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // Device ID byte 1 fills bits 23-16. Like the other two bytes it is published
                    // once all three have been read, in any order. Example: 0x12, 0x34, 0x56 gives
                    // 0x123456.
                    _deviceId &= ~0x00FF0000;    //Clear upper byte
                    _deviceId |= frame.OnRequestData[0] << 16;  //Set upper byte
                    _isDeviceId1Set = true;
                    if (_isDeviceId1Set && _isDeviceId2Set && _isDeviceId3Set)
                    {
                        DeviceId.SetValueByCom(_deviceId);
                    }
                }
                else if (frame.Address == 0x09 && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    //Clear and set bits
                    this.DeviceIdMaster &= ~0x00FF0000;
                    // Each compound assignment goes through the property setter, so listeners see
                    // two changes per byte, the first with the byte cleared.
                    this.DeviceIdMaster |= frame.OnRequestData[0] << 16;
                    IsDeviceIdMaster1Set = true;
                }
                else if (frame.Address == 0x0A && frame.AccessType == AccessType.ACCESS_READ)
                {
                    _deviceId &= ~0x0000FF00;    //Clear middle byte
                    _deviceId |= frame.OnRequestData[0] << 8;   //Set middle byte
                    _isDeviceId2Set = true;
                    if (_isDeviceId1Set && _isDeviceId2Set && _isDeviceId3Set)
                    {
                        DeviceId.SetValueByCom(_deviceId);
                    }
                }
                else if (frame.Address == 0x0A && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    //Clear and set bits
                    this.DeviceIdMaster &= ~0x0000FF00;
                    this.DeviceIdMaster |= frame.OnRequestData[0] << 8; 
                    this.IsDeviceIdMaster2Set = true;
                }
                else if (frame.Address == 0x0B && frame.AccessType == AccessType.ACCESS_READ)
                {
                    _deviceId &= ~0x000000FF;    //Clear lower byte
                    _deviceId |= frame.OnRequestData[0];    //Set lower byte
                    _isDeviceId3Set = true;
                    if (_isDeviceId1Set && _isDeviceId2Set && _isDeviceId3Set)
                    {
                        DeviceId.SetValueByCom(_deviceId);
                    }
                }
                else if (frame.Address == 0x0B && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    //Clear and set bits
                    this.DeviceIdMaster &= ~0x000000FF;    
                    this.DeviceIdMaster |= frame.OnRequestData[0];    
                    this.IsDeviceIdMaster3Set = true;
                    // Pushed to DeviceId on every byte-3 write. Master bytes 1 and 2 that have not
                    // been written are still 0 in this value; IsDeviceIdOverwritten tells whether
                    // all three came from the master.
                    DeviceId.SetValueByMaster(this.DeviceIdMaster);
                }
                else if (frame.Address == 0x0C && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // Function ID is two bytes, upper at 0x0C and lower at 0x0D. No info item is
                    // published, only this property and its two flags, and each compound
                    // assignment notifies through the setter.
                    FunctionId &= ~0xFF00;    //Clear upper byte
                    FunctionId |= frame.OnRequestData[0] << 8;    //Set upper byte
                    IsFunctionId1Set = true;
                }
                else if (frame.Address == 0x0D && frame.AccessType == AccessType.ACCESS_READ)
                {
                    FunctionId &= ~0x00FF;    //Clear lower byte
                    FunctionId |= frame.OnRequestData[0];    //Set lower byte
                    IsFunctionId2Set = true;
                }
            }
        }

        /// <summary>
        /// Parse a series of transfers
        /// </summary>
        /// <param name="transfers">Transfers to be parsed</param>
        public void ParseTransfers(IList<IolinkTransfer> transfers)
        {
            // A null list throws. Transfers are applied in order, so a later read of the same
            // index is applied after an earlier one.
            foreach(IolinkTransfer transfer in transfers)
            {
                ParseTransfer(transfer);
            }
        }

        /// <summary>
        /// Parse transfer for standard device parameters
        /// </summary>
        /// <param name="transfer">Transfer to be parsed</param>
        public void ParseTransfer(IolinkTransfer transfer)
        {
            // Only successful reads are used; writes and failed transfers leave the items
            // untouched. Lengths are capped at 64 bytes for most texts, 16 for the serial number
            // and 32 for the application tag. An 80-byte vendor name keeps its first 64 bytes. A
            // null transfer throws here.
            if (transfer.Index == 0x0010 && transfer.IsRead && transfer.Success)
            {
                VendorName.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 64)));
            }
            if (transfer.Index == 0x0011 && transfer.IsRead && transfer.Success)
            {
                VendorText.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 64)));
            }
            if (transfer.Index == 0x0012 && transfer.IsRead && transfer.Success)
            {
                ProductName.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 64)));
            }
            if (transfer.Index == 0x0013 && transfer.IsRead && transfer.Success)
            {
                ProductId.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 64)));
            }
            if (transfer.Index == 0x0014 && transfer.IsRead && transfer.Success)
            {
                ProductText.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 64)));
            }
            if (transfer.Index == 0x0015 && transfer.IsRead && transfer.Success)
            {
                SerialNumber.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 16)));
            }
            if (transfer.Index == 0x0016 && transfer.IsRead && transfer.Success)
            {
                HardwareRevision.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 64)));
            }
            if (transfer.Index == 0x0017 && transfer.IsRead && transfer.Success)
            {
                FirmwareRevision.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 64)));
            }
            if (transfer.Index == 0x0018 && transfer.IsRead && transfer.Success)
            {
                ApplicationSpecificTag.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0, Math.Min(transfer.PayloadLength, 32)));
            }
        }

        /// <summary>
        /// Restart parsing procedure
        /// </summary>
        public void RestartParsing()
        {
            OperateMSequenceCapabilityCode.Reset();
            PreOperateMSequenceCapabilityCode.Reset();
            MasterCycleTime.Reset();
            MinCycleTime.Reset();
            RevisionId.Reset();
            PdInDescriptor.Reset();
            PdOutDescriptor.Reset();
            IsIsduSupported.Reset();

            // Accumulators are cleared together with their flags. Otherwise bytes from an earlier
            // link session could combine with new ones into a mixed identifier.
            _vendorId = 0;
            _isVendorIdLsbSet = false;
            _isVendorIdMsbSet = false;
            VendorId.Reset();
            _deviceId = 0;
            _isDeviceId1Set = false;
            _isDeviceId2Set = false;
            _isDeviceId3Set = false;

            DeviceId.Reset();
            // These go through the property setters, so listeners are notified of the reset
            // values.
            DeviceIdMaster = 0;
            IsDeviceIdMaster1Set = false;
            IsDeviceIdMaster2Set = false;
            IsDeviceIdMaster3Set = false;

            FunctionId = 0;
            IsFunctionId1Set = false;
            IsFunctionId2Set = false;

            VendorName.Reset();
            VendorText.Reset();
            ProductName.Reset();
            ProductId.Reset();
            ProductText.Reset();
            SerialNumber.Reset();
            HardwareRevision.Reset();
            FirmwareRevision.Reset();
            ApplicationSpecificTag.Reset();
        }

        /// <summary>
        /// Event for indicating changes in properties
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Indicate that a property has changed
        /// </summary>
        /// <param name="propertyName">Name of the property that has changed</param>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
