/*
 * Decodes one raw BLOB channel message into a BlobChannelIndex and formats it as a one-line text
 * summary. ParseBytes splits the first byte into a high nibble that picks the message group and a
 * low nibble that picks the sub-type or carries a flow counter. It then checks the length for that
 * type and fills only the properties that type uses. Malformed or unknown input is reported
 * through Type rather than by throwing. ToString reads Type to choose which of those properties to
 * print.
 */
using Ellenex.Util;
using System;
using System.Linq;
using System.Text;

namespace Ellenex.Iodd
{
    /// <summary>
    /// One decoded BLOB message; which properties hold data depends on Type, and the rest keep
    /// their defaults.
    /// </summary>
    public class BlobChannelIndex
    {
        /// <summary>
        /// PARSE_ERROR marks a known code with a wrong length or no input. RESERVED marks an
        /// unknown high or low nibble, and RESERVED_FOR_CMDS marks an unknown sub-code under high
        /// nibble 0xF.
        /// </summary>
        public enum TransmissionType { RESERVED, RESERVED_FOR_CMDS, PARSE_ERROR,
            Info_Read, Info_Write, Segment, LastSegment, CRC, Abort, Start, Finish };

        public TransmissionType Type { get; set; }

        /// <summary>
        /// Nullable because only Segment and LastSegment set it; every other type leaves it null.
        /// </summary>
        public byte? Flow { get; set; }

        public UInt32 BlobLength { get; set; }
        public UInt32 MaxIsduSize { get; set; }
        public byte[] SegmentData { get; set; }
        public UInt32 CRC { get; set; }
        public UInt16 BlobId { get; set; }

        public BlobChannelIndex()
        { }

        public BlobChannelIndex(TransmissionType type)
        {
            Type = type;
        }

        /// <summary>
        /// Expects the whole message with the header byte first. The lengths checked below count
        /// that header byte.
        /// </summary>
        public static BlobChannelIndex ParseBytes(byte[] bytes)
        {
            if(bytes == null || bytes.Length == 0)
                return new BlobChannelIndex(TransmissionType.PARSE_ERROR);

            // For example, header 0x23 gives high nibble 2 (Segment) and low nibble 3, which is
            // stored as Flow.
            byte highNibble = (byte)(bytes[0] >> 4);
            byte lowNibble = (byte)(bytes[0] & 0x0F);
            switch(highNibble)
            {
                case 0x01:
                    switch(lowNibble)
                    {
                        case 0x00:
                            {
                                // Info-Read.rsp
                                if(bytes.Length != 5)
                                    return new BlobChannelIndex(TransmissionType.PARSE_ERROR);

                                var parser = new BlobChannelIndex(TransmissionType.Info_Read);

                                // Bytes 1 to 4 are reversed before BitConverter, so on a
                                // little-endian host they read as big-endian. For example, 10 00
                                // 00 01 00 gives BlobLength 256.
                                parser.BlobLength = BitConverter.ToUInt32(
                                    new byte[] { bytes[4], bytes[3], bytes[2], bytes[1] }, 0);

                                return parser;
                            }

                        case 0x01:
                            {
                                // Info-Write.req
                                if(bytes.Length != 6)
                                    return new BlobChannelIndex(TransmissionType.PARSE_ERROR);

                                var parser = new BlobChannelIndex(TransmissionType.Info_Write);

                                parser.BlobLength = BitConverter.ToUInt32(
                                    new byte[] { bytes[4], bytes[3], bytes[2], bytes[1] }, 0);
                                // Only one byte is read here, so MaxIsduSize ranges from 0 to 255
                                // even though the property is 32-bit.
                                parser.MaxIsduSize = bytes[5];

                                return parser;
                            }

                        default:
                            return new BlobChannelIndex(TransmissionType.RESERVED);
                    }

                case 0x02:
                    {
                        // Segment
                        var parser = new BlobChannelIndex(TransmissionType.Segment);
                        // The low nibble is used directly as the flow value, from 0 to 15.
                        parser.Flow = lowNibble;
                        if(bytes.Length >= 1)
                        {
                            if(bytes.Length > 1)
                                parser.SegmentData = bytes.Skip(1).ToArray();
                            else
                                parser.SegmentData = new byte[0];
                        }
                        return parser;
                    }

                case 0x03:
                    {
                        // Last segment
                        if(bytes.Length < 1)
                            return new BlobChannelIndex(TransmissionType.PARSE_ERROR);

                        var parser = new BlobChannelIndex(TransmissionType.LastSegment);
                        // Both segment kinds keep the header's low nibble as Flow and take the
                        // rest of the message as payload.
                        parser.Flow = lowNibble;
                        if(bytes.Length > 1)
                            parser.SegmentData = bytes.Skip(1).ToArray();
                        else
                            parser.SegmentData = new byte[0];

                        return parser;
                    }

                case 0x04:
                    {
                        // CRC
                        if(bytes.Length != 5)
                            return new BlobChannelIndex(TransmissionType.PARSE_ERROR);

                        var parser = new BlobChannelIndex(TransmissionType.CRC);

                        // Uses the same byte reversal as BlobLength, so a CRC message of 40 12 34
                        // 56 78 gives CRC 0x12345678.
                        parser.CRC = BitConverter.ToUInt32(new byte[] { bytes[4], bytes[3], bytes[2], bytes[1] }, 0);

                        return parser;
                    }

                case 0x0F:
                    {
                        switch(lowNibble)
                        {
                            // Abort and Finish ignore any bytes after the header.
                            case 0x00:
                                {
                                    // Abort
                                    return new BlobChannelIndex(TransmissionType.Abort);
                                }

                            case 0x01:
                                {
                                    // Start
                                    if(bytes.Length < 3)
                                        return new BlobChannelIndex(TransmissionType.PARSE_ERROR);

                                    var parser = new BlobChannelIndex(TransmissionType.Start);
                                    // The ID is read big-endian from bytes 1 and 2, so F1 12 34
                                    // gives BlobId 0x1234 (4660). Any bytes after index 2 are
                                    // ignored.
                                    parser.BlobId = BitConverter.ToUInt16(new byte[] { bytes[2], bytes[1] }, 0);
                                    return parser;
                                }

                            case 0x02:
                                {
                                    // Finish
                                    return new BlobChannelIndex(TransmissionType.Finish);
                                }

                            default:
                                // High nibble 0xF with a low nibble other than 0, 1 or 2 lands
                                // here.
                                return new BlobChannelIndex(TransmissionType.RESERVED_FOR_CMDS);
                        }
                    }

                default:
                    // Every other high nibble, including 0 and 5 to 14, is treated as reserved.
                    return new BlobChannelIndex(TransmissionType.RESERVED);
            }
        }

        /// <summary>
        /// Produces text such as "BLOB Start ID=4660". The extra fields appended depend on Type.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("BLOB ");
            // The enum name is printed except for PARSE_ERROR, which gets a marker text instead.
            if(Type != TransmissionType.PARSE_ERROR)
                builder.Append(Type.ToString());
            else
                builder.Append("!parsing error!");

            switch(Type)
            {
                case TransmissionType.Info_Read:
                    builder.Append(" Len=");
                    builder.Append(BlobLength);
                    break;
                case TransmissionType.Info_Write:
                    builder.Append(" MaxLen=");
                    builder.Append(BlobLength);
                    builder.Append(" MaxISDUsize=");
                    builder.Append(MaxIsduSize);
                    break;
                case TransmissionType.Segment:
                    builder.Append(" Flow=");
                    builder.Append(Flow);
                    builder.Append(" Bytes=[");
                    // Shows at most the first three payload bytes. A 5-byte payload prints three
                    // bytes and then "...", and a 2-byte payload prints both with no ellipsis.
                    int i = Math.Min(SegmentData.Length, 3);
                    builder.Append(ByteArrayConverter.ByteArrayToHexString(SegmentData, 0, i));
                    if(SegmentData.Length > i)
                        builder.Append(" ...");
                    builder.Append(']');
                    break;
                // The Flow value is not printed for this type, only the payload preview.
                case TransmissionType.LastSegment:
                    builder.Append(" Bytes=[");
                    int iDst = Math.Min(SegmentData.Length, 3);
                    builder.Append(ByteArrayConverter.ByteArrayToHexString(SegmentData, 0, iDst));
                    if(SegmentData.Length > iDst)
                        builder.Append("...");
                    builder.Append(']');
                    break;
                case TransmissionType.CRC:
                    // Prints the value in decimal and then as zero-padded 8-digit hex, for example
                    // "255(0x000000FF)".
                    builder.AppendFormat(" {0}(0x{0:X08})", CRC);
                    break;
                case TransmissionType.Start:
                    builder.AppendFormat(" ID={0}", BlobId);
                    break;
                // Abort, Finish, the reserved types and PARSE_ERROR carry no fields, so only the
                // name or marker is printed.
                default:
                    break;
            }

            return builder.ToString();
        }
    }
}
