namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Decodes a cycle-time byte: the top two bits select the time base and the low six bits are
    /// the multiplier.
    /// </summary>
    public class CycleTime
    {
        // These are not supposed to be changed after construction
        private int timeBase;
        private int multiplier;

        public int CycleTimeUs
        {
            get
            {
                return calcTimeUs();
            }
            set
            {
                // This is not supposed to be changed after construction
            }
        }

        public float CycleTimeMs
        {
            get
            {
                // 3 digits ms
                return calcTimeUs() / 1000.0f;
            }
            set
            {
                // This is not supposed to be changed after construction
            }
        }

        public CycleTime(byte value)
        {
            // Example: 0x52 gives time base 0b01 and multiplier 18, so 6400 + 400 * 18 = 13600 us,
            // or 13.6 ms.
            timeBase = (value & 0xc0) >> 6;
            multiplier = value & 0x3f;
        }

        private int calcTimeUs()
        {
            if (timeBase == 0b00)
            {
                return 100 * multiplier;
            }
            else if (timeBase == 0b01)
            {
                return 6400 + 400 * multiplier;
            }
            else if (timeBase == 0b10)
            {
                return 32000 + 1600 * multiplier;
            }
            else
            {
                // Time base 0b11 has no mapping here and reads as 0 us.
                return 0;
            }
        }
    }
}
