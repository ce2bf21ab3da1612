/*
 * Builds outgoing analyzer command frames and decodes the payloads of some incoming replies. Each
 * command subclass overrides CompileMessage to fill a fresh byte list in a fixed order: STX raw, a
 * zero byte, the command ID, any parameters, the checksum byte, then ETX raw. Every byte between
 * STX and ETX goes through the escaping helper, so inside the frame each STX, ETX, ESC or CR value
 * is preceded by an ESC byte. Reply classes instead take a received payload whose first byte is
 * the message ID and read their fields from byte 1 onward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellenex.Util;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    /// <summary>
    /// Base for both directions: the Send helpers append to a list owned by the caller and share
    /// the protected Checksum field of this instance. CompileMessage returns null unless a subclass
    /// overrides it, and reply-only classes such as ErrorMessage do not override it.
    /// </summary>
    internal class AnalyzerProtocolMessage
    {
        /// <summary>
        /// Framing byte values; any frame content byte equal to one of these four gets an ESC
        /// prefix on the wire.
        /// </summary>
        private byte u8_STX = 2;
        private byte u8_ETX = 3;
        private byte u8_ESC = 0x1B;
        private byte u8_CR = 0x0D;

        /// <summary>
        /// Set only by the constructors of some subclasses; the download, reset, bootloader,
        /// logical-block and write-license commands write their ID constant straight into the frame
        /// and leave this field at its default.
        /// </summary>
        public MsgId MsgId;

        /// <summary>
        /// Shared by every Send call on this instance; SendChecksum writes its current value just
        /// before ETX.
        /// </summary>
        protected byte Checksum;

        public virtual byte[] CompileMessage()
        {
            return null;
        }

        /// <summary>
        /// Emits the value least significant byte first, each byte escaped and checksummed; e.g.
        /// 0x12345678 yields 78 56 34 12.
        /// </summary>
        protected void SendUint32(List<byte> buffer, uint u32_Value)
        {
            this.SendByteEscapedWithChecksum(buffer, (byte)((u32_Value & 0x000000FFu) >> 0));
            this.SendByteEscapedWithChecksum(buffer, (byte)((u32_Value & 0x0000FF00u) >> 8));
            this.SendByteEscapedWithChecksum(buffer, (byte)((u32_Value & 0x00FF0000u) >> 16));
            this.SendByteEscapedWithChecksum(buffer, (byte)((u32_Value & 0xFF000000u) >> 24));
        }

        /// <summary>
        /// Same little-endian order over two bytes: 0x0102 yields 02 then 01, and because 02 equals
        /// STX the wire carries 1B 02 01.
        /// </summary>
        protected void SendUint16(List<byte> buffer, ushort u16_Value)
        {
            this.SendByteEscapedWithChecksum(buffer, (byte)((u16_Value & 0x00FF) >> 0));
            this.SendByteEscapedWithChecksum(buffer, (byte)((u16_Value & 0xFF00) >> 8));
        }

        /// <summary>
        /// STX and ETX go out raw, unlike every other frame byte, so they stay distinguishable from
        /// escaped content.
        /// </summary>
        protected void SendStartMessage(List<byte> buffer)
        {
            this.SendByteRaw(buffer, u8_STX);
        }

        protected void SendEndMessage(List<byte> buffer)
        {
            this.SendByteRaw(buffer, u8_ETX);
        }

        /// <summary>
        /// Prefixes ESC only for the four framing values; e.g. 0x1B becomes 1B 1B while 0x41 stays
        /// 41.
        /// </summary>
        protected void SendByteEscaped(List<byte> buffer, byte u8_Byte)
        {
            if ((u8_Byte == u8_STX) || (u8_Byte == u8_ETX) || (u8_Byte == u8_ESC) || (u8_Byte == u8_CR))
            {
                this.SendByteRaw(buffer, u8_ESC);
            }

            this.SendByteRaw(buffer, u8_Byte);
        }

        protected void SendByteRaw(List<byte> buffer, byte u8_Byte)
        {
            buffer.Add(u8_Byte);
        }
        /// <summary>
        /// The checksum update sees the byte before escaping, so an ESC prefix never enters it.
        /// </summary>
        protected void SendByteEscapedWithChecksum(List<byte> buffer, byte u8_Byte)
        {
            this.ChecksumAdd(u8_Byte);
            this.SendByteEscaped(buffer, u8_Byte);
        }

        protected void SendByteArrayEscapedWithChecksum(List<byte> buffer, Byte[] bytes)
        {
            foreach (var b in bytes)
            {
                this.SendByteEscapedWithChecksum(buffer, b);
            }
        }

        /// <summary>
        /// The checksum byte is escaped like data, so a checksum equal to a framing value cannot be
        /// read as ETX.
        /// </summary>
        protected void SendChecksum(List<byte> buffer)
        {
            this.SendByteEscapedWithChecksum(buffer, Checksum);
        }

        protected void ChecksumStart(byte u8_Byte)
        {
            Checksum = 0;
        }

        protected void ChecksumAdd(byte u8_Byte)
        {
        }

    }

    internal class ErrorMessage : AnalyzerProtocolMessage
    {

        /// <summary>
        /// Holds the single error code byte from the payload, widened to int, so it lies between 0
        /// and 255.
        /// </summary>
        public int Error { get; private set; }

        public ErrorMessage(byte error)
        {
            MsgId = MsgId.ERROR;
            Error = error;
        }
    }

    /// <summary>
    /// The parameterless constructor leaves every field at its default, so FirmwareVersionInt is 0,
    /// CanDownloadFirmware is false and the string fields are null.
    /// </summary>
    internal class DeviceInfoMessage : AnalyzerProtocolMessage
    {

        public int DeviceInfoVersion { get; set; }

        public long Features { get; set; }

        public int ProtocolVersion { get; set; }

        public int FirmwareMajor { get; set; }

        public int FirmwareMinor { get; set; }

        public int FirmwareBuild { get; set; }

        public int FirmwareVersionInt
        {
            get
            {
                // One byte each for minor and build, e.g. 1.17.1 gives 0x011101.
                return FirmwareMajor * 65536 + FirmwareMinor * 256 + FirmwareBuild;
            }
        }

        public UInt32 UniqueBuildNr { get; set; }

        public string FirmwareLabel { get; set; }

        public int HardwareVersion { get; set; }

        public int ProductionSite { get; set; }

        public long PostResult { get; set; }

        public UInt64 SerialNumber { get; set; }

        public string PCode { get; set; }
        
        /// <summary>
        /// Bit 0 of the Features word; e.g. Features 0x5 gives true and 0x4 gives false.
        /// </summary>
        public bool CanDownloadFirmware
        {
            get
            {
                return ((Features & 0x01) != 0);
            }
        }

        /// <summary>
        /// Uses only the low 48 bits, as three upper-case hex groups of 16 bits; e.g.
        /// 0x0000123456789ABC gives 1234-5678-9ABC, and bits above 47 are dropped.
        /// </summary>
        public string SerialNumberString
        {
            get
            {
                return String.Format("{0:X04}-{1:X04}-{2:X04}", ((SerialNumber & 0xFFFF00000000)>> 32), ((SerialNumber & 0x0000FFFF0000) >> 16), (SerialNumber & 0x00000000FFFF));
            }
        }

        /// <summary>
        /// Same three groups without separators, e.g. 123456789ABC.
        /// </summary>
        public string SerialNumberShortString
        {
            get
            {
                return String.Format("{0:X04}{1:X04}{2:X04}", ((SerialNumber & 0xFFFF00000000) >> 32), ((SerialNumber & 0x0000FFFF0000) >> 16), (SerialNumber & 0x00000000FFFF));
            }
        }

        /// <summary>
        /// Decimal parts joined by dashes, e.g. 1-17-1, unlike the packed FirmwareVersionInt.
        /// </summary>
        public string FirmwareVersionString
        {
            get
            {
                return String.Format("{0}-{1}-{2}", FirmwareMajor, FirmwareMinor, FirmwareBuild);
            }
        }

        public DeviceInfoMessage()
        {
        }

        /// <summary>
        /// Walks a cursor through the payload, where byte 0 is the message ID. Multi-byte numbers
        /// go through BitConverter and so follow host byte order. A payload shorter than the fields
        /// require makes an index or BitConverter call throw.
        /// </summary>
        public DeviceInfoMessage(byte[] payload)
        {
            int i = 0;
            MsgId = MsgId.DEVICE_INFO;
            i++;

            // With an empty label the offsets are: version 1, features 2 to 5, protocol 6,
            // firmware 7 to 9, build number 10 to 13, label length 14.
            DeviceInfoVersion = payload[i]; ++i;
            Features = BitConverter.ToUInt32(payload, i); i += 4;
            ProtocolVersion = payload[i]; ++i;

            FirmwareMajor = payload[i++];
            FirmwareMinor = payload[i++];
            FirmwareBuild = payload[i++];

            UniqueBuildNr = BitConverter.ToUInt32(payload, i); i += 4;

            int labelLength = payload[i]; ++i;
            // A zero length leaves FirmwareLabel null; otherwise labelLength - 1 bytes are decoded
            // while the cursor skips the full length, so a length of 6 converts 5 bytes and moves
            // past 6.
            if (labelLength > 0)
            {
                FirmwareLabel = ByteArrayConverter.ByteArrayToString(payload, i, labelLength - 1);
            }
            i += labelLength;

            HardwareVersion = payload[i]; ++i;

            ProductionSite = payload[i]; ++i;

            PostResult = BitConverter.ToUInt32(payload, i); i += 4;

            // BitConverter reads eight bytes here whatever the length byte says, and the cursor
            // then advances by the declared length.
            int serialNrLength = payload[i]; i++;
            SerialNumber = BitConverter.ToUInt64(payload, i);
            i += serialNrLength;

            // PCode is decoded over its full length, unlike FirmwareLabel.
            int pcodeLength = payload[i]; ++i;
            PCode = ByteArrayConverter.ByteArrayToString(payload, i, pcodeLength);
            i += pcodeLength;
        }

        /// <summary>
        /// A null FirmwareLabel just leaves an empty slot between the spaces, because string
        /// concatenation treats null as empty.
        /// </summary>
        public override string ToString()
        {
            String r = SerialNumberString;
            r += " " + FirmwareLabel + " " + FirmwareVersionString + " " + PostResult.ToString() + " " + HardwareVersion.ToString();
            return r;
        }
    }

    internal class DeviceInfoRequestMessage : AnalyzerProtocolMessage
    {
        public DeviceInfoRequestMessage()
        {
            this.MsgId = MsgId.DEVICE_INFO_REQUEST;
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)this.MsgId);
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }
    internal class DownloadStartMessage : AnalyzerProtocolMessage
    {
        public DownloadStartMessage(int blockNr)
        {
            BlockNr = blockNr;
        }

        public int BlockNr;

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.DOWNLOAD_START); //Command entry
            // The cast keeps only the low 8 bits, so block 300 is sent as 44.
            this.SendByteEscapedWithChecksum(buffer, (byte)BlockNr);
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }

    internal class DownloadFinishedMessage : AnalyzerProtocolMessage
    {
        public DownloadFinishedMessage()
        {
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.DOWNLOAD_FINISHED); //Command entry
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }

    internal class ResetMessage : AnalyzerProtocolMessage
    {
        public ResetMessage()
        {
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.RESET); //Command entry
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }

    internal class StartBootloaderMessage : AnalyzerProtocolMessage
    {
        public StartBootloaderMessage()
        {
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.START_BOOTLOADER); //Command entry
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }

    internal class StartLogicalBlockMessage : AnalyzerProtocolMessage
    {
        private int _blockNr;

        public StartLogicalBlockMessage(int blockNr)
        {
            _blockNr = blockNr;
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.BOOT_LOGICAL_BLOCK); //Command entry
            // Masks to the low byte explicitly, which gives the same result as the cast in
            // DownloadStartMessage.
            this.SendByteEscapedWithChecksum(buffer, (byte)(_blockNr & 0xFF));
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }

    internal class DownloadPackageMessage : AnalyzerProtocolMessage
    {
        public DownloadPackageMessage(int address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public int Address;
        public byte[] Data;

        /// <summary>
        /// The address goes out as four little-endian bytes, followed by the data; no length field
        /// is sent, so the end of the data is marked only by the checksum and ETX. A null Data
        /// throws in the foreach.
        /// </summary>
        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.DOWNLOAD_PACKET); //Command entry
            this.SendUint32(buffer, (uint)Address);
            foreach (var b in Data)
            {
                this.SendByteEscapedWithChecksum(buffer, b);
            }
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }

    internal class LicenseReadRequestMessage : AnalyzerProtocolMessage
    {
        public LicenseReadRequestMessage()
        {
            this.MsgId = MsgId.READ_LICENSE_REQUEST;
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)this.MsgId);
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }

    internal class LicenseDataMessage : AnalyzerProtocolMessage
    {
        public byte[] License { get; private set; }

        /// <summary>
        /// Skips the ID byte and keeps the next payloadLen - 1 bytes; e.g. payloadLen 33 gives a
        /// 32-byte license, and payloadLen 0 or 1 gives an empty array because Take with a count of
        /// zero or less returns nothing.
        /// </summary>
        public LicenseDataMessage(byte[] payload, int payloadLen)
        {
            License = payload.Skip(1).Take(payloadLen - 1).ToArray();
        }
    }

    internal class WriteLicenseMessage : AnalyzerProtocolMessage
    {
        /// <summary>
        /// The constructor always replaces the empty default; a null argument makes CompileMessage
        /// throw in its foreach.
        /// </summary>
        public byte[] License { get; private set; } = new byte[0];

        public WriteLicenseMessage(byte[] license)
        {
            License = license;
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.WRITE_LICENSE_REQUEST);
            foreach (var b in License)
            {
                this.SendByteEscapedWithChecksum(buffer, b);
            }
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }
}
