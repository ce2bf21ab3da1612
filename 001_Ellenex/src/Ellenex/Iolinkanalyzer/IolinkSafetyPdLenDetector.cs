/*
 * Finds how long the safety PDU at the start of a process data array is. It runs a CRC over the
 * array one byte at a time and stops where the running value equals the big-endian CRC stored
 * right after those bytes. GetFsPDLen then removes the port number, control byte and CRC to leave
 * the FS data length. A result of 0 means nothing matched, and the tracker retries on later frames
 * while it stays 0.
 */
using System;
using System.Buffers.Binary;

namespace Ellenex.IolinkAnalyzer
{
    internal static class IolinkSafetyPdLenDetector
    {
        /// <summary>
        /// Only CRC16 and CRC32 are searched; every other mode returns 0.
        /// </summary>
        internal static int DetectSafetyPDULen(FspProtMode protMode, byte[] pd, int pdLen)
        {
            if (protMode == FspProtMode.CRC16)
            {
                return DetectSafetyPDULen16Bit(pd, pdLen);
            }
            else if (protMode == FspProtMode.CRC32)
            {
                return DetectSafetyPDULen32Bit(pd, pdLen);
            }
            return 0;
        }

        internal static int GetFsPDLen(FspProtMode protMode, int safetyPduLen)
        {
            if (protMode == FspProtMode.CRC16)
            {
                // 2 SafetyControlByte, 2 Byte CRC16
                return safetyPduLen >= 4 ? safetyPduLen - 4 : 0;
            }
            else if (protMode == FspProtMode.CRC32)
            {
                // 2 SafetyControlByte, 4 Byte CRC32
                return safetyPduLen >= 5 ? safetyPduLen - 6 : 0;
            }
            return 0;
        }

        /// <summary>
        /// Example with pdLen 8: at index 3 the running CRC covers bytes 0-3 and is compared with
        /// bytes 4-5; on a match the length is 4 + 2 = 6. The index &gt;= 1 check needs at least
        /// two covered bytes, so the smallest result is 4, and the first match wins.
        /// </summary>
        internal static int DetectSafetyPDULen16Bit(byte[] pd, int pdLen)
        {
            // The running CRC starts at 1, and CalcCrc16 extends it by one byte per step instead
            // of recomputing from the start.
            ushort crc = 0x0001;
            int detectedLen = 0;

            if (pdLen >= 3)
            {
                for (int index = 0; index < pdLen; index++)
                {
                    // Stops once fewer than two bytes follow index, so the read stays inside
                    // pdLen.
                    if (index <= (pdLen - 3))        // prevent index out of range exception
                    {
                        ushort receviedCrc = BinaryPrimitives.ReadUInt16BigEndian(pd.AsSpan(index + 1));
                        crc = IolinkSafetyCheksum.CalcCrc16(crc, pd[index]);
                        if (crc == receviedCrc && index >= 1)
                        {
                            detectedLen = (index + 1) + 2;
                            break;
                        }
                    }
                }
            }

            return detectedLen;
        }

        /// <summary>
        /// Same search with a 4-byte CRC. The index stops at pdLen-5 so that bytes index+1 to
        /// index+4 stay in range, and a match at index i gives i + 5, which is at least 6. Inputs
        /// of 6 bytes or fewer return 0.
        /// </summary>
        internal static int DetectSafetyPDULen32Bit(byte[] pd, int pdLen)
        {
            uint crc = 0x00000001;
            int detectedLen = 0;

            if (pdLen > 6)
            {
                for (int index = 0; index < pdLen; index++)
                {
                    if (index <= (pdLen - 5))        // prevent index out of range exception
                    {
                        uint receviedCrc = BinaryPrimitives.ReadUInt32BigEndian(pd.AsSpan(index + 1));
                        crc = IolinkSafetyCheksum.CalcCrc32(crc, pd[index]);
                        if (crc == receviedCrc && index >= 1)
                        {
                            detectedLen = (index + 1) + 4;
                            break;
                        }
                    }
                }
            }

            return detectedLen;
        }
    }
}
