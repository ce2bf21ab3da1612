/*
 * Splits the output and input process data of a frame into the safety PDU and the plain data
 * behind it, then decodes the safety PDU. Each direction is read as FS data, then a port number
 * byte, then a control byte, then a big-endian CRC of 2 bytes (CRC16) or 4 bytes (CRC32). The CRC
 * is recomputed over every byte before it. The PDU lengths and mode come from the caller. A
 * direction shorter than the mode's overhead is left with empty FS data and a zero control byte.
 */
using System;
using System.Buffers.Binary;

namespace Ellenex.IolinkAnalyzer
{
    internal class IolinkSafetyParser
    {
        /// <summary>
        /// Lengths count bytes from the start of each process data array, and a length of 0 means
        /// that direction has no safety part. A mode other than CRC16 or CRC32 decodes no safety
        /// fields but still copies the plain data after the given lengths.
        /// </summary>
        internal static IolinkSafetyFrame ParseSafetyFrame(Frame frame, FspProtMode protMode, int safetyPDUOutLen, int safetyPDUInLen)
        {
            IolinkSafetyFrame result = new IolinkSafetyFrame();
            result.ProtMode = protMode;
            result.Frame = frame;

            byte codeByteOut;
            byte codeByteIn;

            byte[] outDataArray = frame.ProcessDataOut;
            byte[] inDataArray = frame.ProcessDataIn;

            if (protMode == FspProtMode.CRC16)
            {
                // Example with safetyPDUOutLen 6: FS data is bytes 0-1, MPortNr is byte 2, the
                // control byte is byte 3, and the CRC is bytes 4-5, checked against CalcCrc16 over
                // bytes 0-3. The minimum of 4 leaves the FS data empty.
                if (safetyPDUOutLen >= 4)
                {
                    // out part
                    result.OutCrc = BinaryPrimitives.ReadUInt16BigEndian(outDataArray.AsSpan(safetyPDUOutLen - 2));
                    result.OutCrcCalc = IolinkSafetyCheksum.CalcCrc16(outDataArray, safetyPDUOutLen - 2);
                    result.FsPDOut = outDataArray.AsSpan(0, safetyPDUOutLen - 4).ToArray();

                    codeByteOut = outDataArray[safetyPDUOutLen - 3];
                    result.MPortNr = outDataArray[safetyPDUOutLen - 4];
                }
                else
                {
                    codeByteOut = 0;
                }

                if (safetyPDUInLen >= 4)
                {
                    // in part
                    result.InCrc = BinaryPrimitives.ReadUInt16BigEndian(inDataArray.AsSpan(safetyPDUInLen - 2));
                    result.InCrcCalc = IolinkSafetyCheksum.CalcCrc16(inDataArray, safetyPDUInLen - 2);
                    result.FsPDIn = inDataArray.AsSpan(0, safetyPDUInLen - 4).ToArray();

                    codeByteIn = inDataArray[safetyPDUInLen - 3];
                    result.IPortNr = inDataArray[safetyPDUInLen - 4];
                }
                else
                {
                    codeByteIn = 0;
                }
            }
            else if (protMode == FspProtMode.CRC32)
            {
                // Same layout with a 4-byte CRC, so 6 bytes is the smallest PDU: the port number
                // is at len-6 and the control byte at len-5.
                if (safetyPDUOutLen >= 6)
                {
                    // out part
                    result.OutCrc = BinaryPrimitives.ReadUInt32BigEndian(outDataArray.AsSpan(safetyPDUOutLen - 4));
                    result.OutCrcCalc = IolinkSafetyCheksum.CalcCrc32(outDataArray, safetyPDUOutLen - 4);
                    result.FsPDOut = outDataArray.AsSpan(0, safetyPDUOutLen - 6).ToArray();

                    codeByteOut = outDataArray[safetyPDUOutLen - 5];
                    result.MPortNr = outDataArray[safetyPDUOutLen - 6];
                }
                else
                {
                    codeByteOut = 0;
                }

                if (safetyPDUInLen >= 6)
                {
                    // in part
                    result.InCrc = BinaryPrimitives.ReadUInt32BigEndian(inDataArray.AsSpan(safetyPDUInLen - 4));
                    result.InCrcCalc = IolinkSafetyCheksum.CalcCrc32(inDataArray, safetyPDUInLen - 4);
                    result.FsPDIn = inDataArray.AsSpan(0, safetyPDUInLen - 6).ToArray();

                    codeByteIn = inDataArray[safetyPDUInLen - 5];
                    result.IPortNr = inDataArray[safetyPDUInLen - 6];
                }
                else
                {
                    codeByteIn = 0;
                }
            }
            else
            {
                codeByteOut = 0;
                codeByteIn = 0;
            }

            // Bytes after the safety PDU, up to the frame's declared length, are ordinary process
            // data. With a safety length of 0, PDOut stays empty rather than taking the whole
            // array.
            if (safetyPDUOutLen > 0 &&
                frame.ProcessDataOutLen > safetyPDUOutLen)
            {
                result.PDOut = outDataArray.AsSpan(safetyPDUOutLen, (int)frame.ProcessDataOutLen - safetyPDUOutLen).ToArray();
            }

            if (safetyPDUInLen > 0 &&
                frame.ProcessDataInLen > safetyPDUInLen)
            {
                result.PDIn = inDataArray.AsSpan(safetyPDUInLen, (int)frame.ProcessDataInLen - safetyPDUInLen).ToArray();
            }

            // Master control byte: bits 7-5 are a counter from 0 to 7, bit 1 is SetSD and bit 0 is
            // ChFAckReq. A zero control byte from a missing PDU yields counter 0 and all flags
            // false.
            result.MCount = (byte)((codeByteOut >> 5) & 0x07);
            result.SetSD = (codeByteOut & 0x02) != 0;
            result.ChFAckReq = (codeByteOut & 0x01) != 0;

            // Device control byte: bits 7-5 are the counter, bit 2 is SDSet, bit 1 is DCommErr and
            // bit 0 is DTimeout.
            result.DCount = (byte)((codeByteIn >> 5) & 0x07);
            result.SDSet = (codeByteIn & 0x04) != 0;
            result.DCommErr = (codeByteIn & 0x02) != 0;
            result.DTimeout = (codeByteIn & 0x01) != 0;

            return result;
        }
    }
}
