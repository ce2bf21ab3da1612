/*
 * Static helpers convert between byte arrays and text: space-separated hex, ASCII, UTF-16 through
 * UnicodeEncoding, and UTF-8. The hex overloads all lead into the offset-and-length version, and
 * HexStringToByteArray reads that same spaced format back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ellenex.Util
{
    internal static class ByteArrayConverter
    {
        public static string ByteArrayToHexString(byte[] arr)
        {
            return ByteArrayToHexString(arr, arr.Length);
        }

        public static string ByteArrayToHexString(byte[] arr, int len)
        {
            return ByteArrayToHexString(arr, 0, len);
        }

        public static string ByteArrayToHexString(byte[] arr, uint len)
        {
            return ByteArrayToHexString(arr, 0, (int)len);
        }

        public static string ByteArrayToHexString(byte[] arr, int offset, int len)
        {
            int i;
            string hexString = String.Empty;
            for (i = 0; i < len; i++)
            {
                // Each byte becomes two uppercase hex digits and a space, so {0x0A, 0xFF} gives
                // "0A FF ", trailing space included.
                hexString += String.Format("{0:X2} ", arr[offset + i]);
            }

            return hexString;
        }

        public static string ByteArrayToString(byte[] arr, int index, int count)
        {
            return new ASCIIEncoding().GetString(arr, index, count);
        }

        public static string ByteArrayToString(byte[] arr)
        {
            // A null array gives an empty string instead of an exception.
            if(arr != null)
                return new ASCIIEncoding().GetString(arr);
            return "";
        }

        public static string UnicodeByteArrayToString(byte[] arr)
        {
            if (arr != null)
                return new UnicodeEncoding().GetString(arr);
            return "";
        }

        public static byte[] StringToUnicodeByteArray(string s)
        {
            if(s != null)
                return (new UnicodeEncoding().GetBytes(s));
            return (new byte[] { });
        }

        public static byte[] StringToByteArray(string str)
        {
            UTF8Encoding enc = new UTF8Encoding();
            return enc.GetBytes(str);
        }

        public static byte[] HexStringToByteArray(string str)
        {
            List<byte> bytes = new List<byte>();

            // Null separators split on any whitespace and drop empty pieces, so the trailing space
            // from ByteArrayToHexString does no harm; a piece that isn't hex up to FF makes
            // byte.Parse throw.
            foreach(var s in str.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                byte r = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                bytes.Add(r);
            }

            return bytes.ToArray();
        }

    }
}
