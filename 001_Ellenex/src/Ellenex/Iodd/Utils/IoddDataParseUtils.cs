using System;
using System.Collections.Generic;
using System.Linq;

//Documentation: https://www.io-link.com/share/Downloads/Package-2017/IOL-Interface-Spec_10002_V122_Jun19.pdf

namespace Ellenex.Iodd.Utils
{
    /// <summary>
    /// Simple class of the process data parameters
    /// </summary>
    public class ProcessDataParameter
    {
        public int Length { get; set; }
        public bool IsInBytes { get; set; }
        public bool IsSioSupported { get; set; }
    }
    /// <summary>
    /// Interpretation feature: utilities to parse data on the iolink bus
    /// </summary>
    public static class IoddDataParseUtils
    {
        /// <summary>
        /// Iodd Parsing, bool
        /// </summary>
        /// <param name="bytes">Bytes to parse</param>
        /// <returns>Parsed data type</returns>
        public static bool ParseBool(byte[] bytes)
        {
            return bytes[0] != 0;
        }

        /// <summary>
        /// Iodd Parsing, single float
        /// </summary>
        /// <param name="bytes">Bytes to parse</param>
        /// <param name="offset">Start of parsing</param>
        /// <returns>Parsed float variable</returns>
        public static float ParseSingleBigEndian(byte[] bytes, int offset)
        {
            // Copies 4 bytes and reverses them, since BitConverter reads in machine order
            // (little-endian on the target platform); this needs offset + 4 <= length.
            byte[] reordered = new byte[4];
            Array.Copy(bytes,offset,reordered,0,4);

            Array.Reverse(reordered);
            return BitConverter.ToSingle(reordered, 0);
        }

        /// <summary>
        /// Iodd Parsing, unsigned integer
        /// </summary>
        /// <param name="bitLength">Bit length of the data type</param>
        /// <param name="bytes">Bytes to parse</param>
        /// <returns>Parsed uint</returns>
        public static uint ParseUInteger(int bitLength, byte[] bytes)
        {
            uint ret;
            // The copy is padded with leading zeros to at least 4 bytes, so a 3-byte value can be
            // read as 4 bytes.
            byte[] convBytes = new byte[Math.Max(bytes.Length, 4)];
            Array.Copy(bytes, 0, convBytes, convBytes.Length - bytes.Length, bytes.Length);
            Array.Reverse(convBytes);
            // Width is ceil(bitLength / 8): up to 1 byte uses the first byte, up to 2 and 4 use
            // the reversed copy, more than 32 bits throws.
            if (Math.Ceiling((double)bitLength/8) <= 1)
            {
                ret = bytes[0];
            }
            else if(Math.Ceiling((double)bitLength / 8) <= 2)
            {
                // Data must be at least as long as the width; a longer array puts its trailing
                // bytes first after reversal, so the result comes from the wrong bytes.
                ret = BitConverter.ToUInt16(convBytes, 0);
            }
            else if(Math.Ceiling((double)bitLength / 8) <= 4)
            {
                ret = BitConverter.ToUInt32(convBytes, 0);
            }
            else
            {
                throw new NotSupportedException(String.Format("Bit length {0} is not supported in ParseUintDatatype", bitLength));
            }

            return ret;
        }
       
        public static uint ParseUInteger(UIntegerT dataType, byte[] bytes)
        {
            return ParseUInteger(dataType.bitLength, bytes);
        }

        /// <summary>
        /// Iodd Parsing, signed integer
        /// </summary>
        /// <param name="dataType">Datatype in the Iodd</param>
        /// <param name="bytes">Bytes to parse</param>
        /// <returns>Parsed int</returns>
        public static int ParseInteger(IntegerT dataType, byte[] bytes)
        {
            int ret;
            byte[] convBytes = new byte[Math.Max(bytes.Length, 4)];
            Array.Copy(bytes, 0, convBytes, convBytes.Length - bytes.Length, bytes.Length);
            Array.Reverse(convBytes);
            if (Math.Ceiling(dataType.bitLength / 8.0) <= 1)
            {
                // A single byte is cast to sbyte so values of 0x80 and up are negative; widths that
                // are not whole bytes are sign extended below.
                ret = (sbyte)bytes[0];
            }
            else if (Math.Ceiling(dataType.bitLength / 8.0) <= 2)
            {
                ret = BitConverter.ToInt16(convBytes, 0);
            }
            else if (Math.Ceiling(dataType.bitLength / 8.0) <= 4)
            {
                ret = BitConverter.ToInt32(convBytes, 0);
            }
            else
            {
                throw new NotSupportedException(String.Format("Bit length {0} is not supported in ParseIntDatatype", dataType.bitLength));
            }

            // The top bit of the bitLength-bit value is the sign, e.g. 0x800000 of 24 bits is -8388608.
            ret = (ret << (32 - dataType.bitLength)) >> (32 - dataType.bitLength);
            return ret;
        }

        /// <summary>
        /// Convert a byte into a parameter object
        /// </summary>
        /// <param name="b">Byte number</param>
        /// <returns>Converted parameters</returns>
        public static ProcessDataParameter ParseProcessDataParameter(byte b)
        {
            // Bit 7 selects bytes or bits, bit 6 is SIO support, bits 4 to 0 the length; bit 5 is
            // ignored.
            return new ProcessDataParameter()
            {
                IsInBytes = ((b & 0b1000_0000) != 0),
                IsSioSupported = ((b & 0b0100_0000) != 0),
                Length = (b & 0b0001_1111)
            };
        }

        /// <summary>
        /// Parse an uinteger16 array in the data field.
        /// </summary>
        /// <param name="data">Data to convert</param>
        /// <returns>Converted uint16 objects</returns>
        public static int[] ParseUintegerT16Array(byte[] data)
        {
            List<int> ret = new List<int>();
            for (int i = 0; i < data.Length; i += 2)
            {
                // Only complete pairs are read, so for a 5-byte input the last byte is ignored.
                if (data.Length > i + 1)
                {
                    ret.Add(BitConverter.ToUInt16(new byte[] { data[i + 1], data[i] }, 0));
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Parse the data in a DS index list object
        /// </summary>
        /// <param name="data">Data to convert</param>
        /// <returns>Array of 2 integers. Item 1 is the DSIndexNumber, Item2 is the DS Version</returns>
        public static Tuple<int, int>[] ParseDSIndexList(byte[] data)
        {
            List<Tuple<int,int>> ret = new List<Tuple<int, int>>();
            for (int i = 0; i < data.Length; i += 3)
            {
                // Only complete triples are read, so for a 7-byte input the last byte is ignored.
                if (data.Length > i + 2)
                {
                    int indexNumber = BitConverter.ToUInt16(new byte[] { data[i + 1], data[i] }, 0);
                    int dsVersion = data[i + 2];
                    ret.Add(new Tuple<int, int>(indexNumber, dsVersion));
                }
            }

            return ret.ToArray();
        }
    }
}
