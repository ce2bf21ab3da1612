/*
 * Decodes an IO-Link cycle-time byte into milliseconds. The top two bits pick a base and a step,
 * and the low six bits give the multiplier: 0x45 yields 6.4 + 0.4 × 5 = 8.4, and base 3 always
 * yields 0.
 */
namespace Ellenex.Iodd.Utils
{
    public static class IoddCalculations
    {
        public static double CalcCycleTime(byte b)
        {
            double ret;
            byte factor_val = (byte)((b & 0b1100_0000) >> 6);
            int multiplier_val = (b & 0b0011_1111);

            if (factor_val == 0)
            {
                ret = 0.1 * multiplier_val;
            }
            else if (factor_val == 1)
            {
                ret = +6.4 + 0.4 * multiplier_val;
            }
            else if (factor_val == 2)
            {
                ret = 32 + 1.6 * multiplier_val;
            }
            else
            {
                ret = 0;
            }

            return ret;
        }
    }
}
