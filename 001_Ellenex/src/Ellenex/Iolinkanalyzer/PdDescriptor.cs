/*
 * Decodes one process-data descriptor byte into size and mode fields. Bit 7 selects byte mode, bit
 * 6 is the SIO flag, and bits 0 to 4 give a size code; bit 5 is not read. A PdDescriptor created
 * directly has all fields zero or false.
 */
namespace Ellenex.IolinkAnalyzer
{
    public class PdDescriptor
    {
        public bool IsPdIn { get; set; }
        public bool IsByte { get; set; }
        public int Size { get; set; }
        public int ByteSize { get; set; }
        public int BitSize { get; set; }
        public bool IsSioSupported { get; set; }

        public static PdDescriptor ParseDescriptorByte(bool isPdInDescriptor, byte od)
        {
            var descriptor = new PdDescriptor();

            var sizeConstByte = (od & 0x80) != 0 ? true : false;
            var sioMode = (od & 0x40) != 0 ? true : false;
            int sizeInfo = od & 0x1F;

            int byteSize;
            int bitSize;
            int size;

            descriptor.IsPdIn = isPdInDescriptor;

            // A zero size code means no process data in either mode.
            if ((od & 0x1F) == 0b00000)
            {
                size = 0;
                byteSize = 0;
                bitSize = 0;
            }
            else if (sizeConstByte == false)
            {
                // In bit mode the code is the bit count; up to 8 bits fit in one byte and 9 or
                // more need two.
                if (sizeInfo <= 8)
                {
                    byteSize = 1;
                }
                else
                {
                    byteSize = 2;
                }

                bitSize = sizeInfo;
                size = sizeInfo;
            }
            else
            {
                // In byte mode, code 1 yields zero sizes. From 2 upward, the byte count is the
                // code plus one; for example, code 3 gives 4 bytes and 32 bits.
                if (sizeInfo < 2)
                {
                    byteSize = 0;
                    bitSize = 0;
                    size = 0;
                }
                else
                {
                    byteSize = sizeInfo + 1;
                    bitSize = byteSize * 8;
                    // Size keeps the raw code, not the byte count.
                    size = sizeInfo;
                }
            }

            descriptor.IsByte = sizeConstByte;
            descriptor.IsPdIn = isPdInDescriptor;
            descriptor.IsSioSupported = sioMode;
            descriptor.ByteSize = byteSize;
            descriptor.BitSize = bitSize;
            descriptor.Size = size;

            return descriptor;
        }

   }
}
