using System;
using System.Globalization;
using System.Numerics;

namespace Assets
{
    /// <summary>
    /// A number stored as Mantissa × 10^Exponent. Below 10^15 Exponent stays 0 and Mantissa holds
    /// the plain value, so whole amounts stay exact; from 10^15 on Mantissa is kept in [1e14, 1e15).
    /// </summary>
    public struct HugeNumber
    {
        public double Mantissa;
        public ulong Exponent;

        public static explicit operator HugeNumber(double value)
        {
            var result = new HugeNumber { Mantissa = value };
            result.Reduce();
            return result;
        }

        public static HugeNumber operator +(HugeNumber a, HugeNumber b)
        {
            a.Reduce();
            b.Reduce();
            if (a.Exponent < b.Exponent)
                (a, b) = (b, a);
            ulong gap = a.Exponent - b.Exponent;
            // Past 20 digits apart the smaller value cannot change the larger one.
            if (gap > 20)
                return a;
            // Adding at the smaller exponent keeps cancellation exact (10^15 - 999,999,999,999,999 = 1).
            var result = new HugeNumber { Mantissa = a.Mantissa * Math.Pow(10, gap) + b.Mantissa, Exponent = b.Exponent };
            result.Reduce();
            return result;
        }

        public static HugeNumber operator -(HugeNumber a, HugeNumber b)
        {
            b.Mantissa = -b.Mantissa;
            return a + b;
        }

        public static HugeNumber operator *(HugeNumber a, HugeNumber b)
        {
            a.Reduce();
            b.Reduce();
            var result = new HugeNumber { Mantissa = a.Mantissa * b.Mantissa, Exponent = a.Exponent + b.Exponent };
            result.Reduce();
            return result;
        }

        public static bool operator <(HugeNumber a, HugeNumber b)
        {
            return (a - b).Mantissa < 0;
        }

        public static bool operator >(HugeNumber a, HugeNumber b)
        {
            return (a - b).Mantissa > 0;
        }

        public static bool operator <=(HugeNumber a, HugeNumber b)
        {
            return (a - b).Mantissa <= 0;
        }

        public static bool operator >=(HugeNumber a, HugeNumber b)
        {
            return (a - b).Mantissa >= 0;
        }

        public void Set(double value, ulong exponent)
        {
            Mantissa = value;
            Exponent = exponent;
        }

        public void Reduce()
        {
            if (Mantissa == 0)
            {
                Exponent = 0;
                return;
            }
            double abs = Math.Abs(Mantissa);
            if (abs >= 1e15)
            {
                // One division rather than a loop, so precision is lost only once.
                int shift = (int)Math.Log10(abs) - 14;
                Mantissa /= Math.Pow(10, shift);
                Exponent += (ulong)shift;
                // Log10 can be one off near a power of ten.
                if (Math.Abs(Mantissa) >= 1e15)
                {
                    Mantissa /= 10;
                    Exponent++;
                }
            }
            while (Exponent > 0 && Math.Abs(Mantissa) < 1e14)
            {
                Mantissa *= 10;
                Exponent--;
            }
        }

        public void Round()
        {
            Reduce();
            // From 10^15 on (Exponent > 0) the value is whole to the precision kept.
            if (Exponent == 0)
                Mantissa = Math.Round(Mantissa, MidpointRounding.AwayFromZero);
            Reduce();
        }

        public double Ratio(HugeNumber other)
        {
            var a = this;
            a.Reduce();
            other.Reduce();
            return a.Mantissa / other.Mantissa * Math.Pow(10, (double)a.Exponent - other.Exponent);
        }

        public override string ToString()
        {
            var n = this;
            n.Reduce();
            if (n.Exponent == 0 && Math.Abs(n.Mantissa) < 1000)
                return ((long)n.Mantissa).ToString(CultureInfo.InvariantCulture);
            // Three significant digits, truncated so the display never shows more than there is.
            string digits = ((long)Math.Abs(n.Mantissa)).ToString(CultureInfo.InvariantCulture);
            ulong power = (ulong)digits.Length - 1 + n.Exponent;
            int point = (int)(power % 3) + 1;
            string lead = point == 3 ? digits.Substring(0, 3) : digits.Substring(0, point) + "." + digits.Substring(point, 3 - point);
            ulong group = power / 3;
            // K, M, B, T, then aa (10^15), ab (10^18) … az, ba …
            string suffix = group < 5 ? "KMBT".Substring((int)group - 1, 1) : "" + (char)('a' + (group - 5) / 26) + (char)('a' + (group - 5) % 26);
            return (n.Mantissa < 0 ? "-" : "") + lead + suffix;
        }

        public string ToLongString()
        {
            var n = this;
            n.Reduce();
            var whole = new BigInteger(Math.Truncate(n.Mantissa)) * BigInteger.Pow(10, (int)n.Exponent);
            return whole.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
