/*
 * Checks HugeNumber, a double mantissa with an unsigned power-of-ten exponent, and the two
 * sequence types built on it. N builds a value through Set so each case can give mantissa and
 * exponent separately. The theories cover comparison, addition and subtraction across exponents,
 * and exact repeated small additions. They also cover the short and long text forms, midpoint
 * rounding, Ratio, JSON round-tripping, and geometric and polynomial sequences.
 */
using Assets;
using Newtonsoft.Json;
using Xunit;

public class HugeNumberTests
{
    static HugeNumber N(double mantissa, ulong exponent = 0)
    {
        var n = new HugeNumber();
        n.Set(mantissa, exponent);
        return n;
    }

    /// <summary>
    /// The sign argument is the expected sign of a minus b. For example, 1×10^60 equals 10×10^59,
    /// and a 15-digit mantissa at exponent 0 stays below 1×10^15.
    /// </summary>
    [Theory]
    [InlineData(1, 60, 5, 0, 1)]
    [InlineData(5, 0, 1, 60, -1)]
    [InlineData(1, 60, 10, 59, 0)]
    [InlineData(-1, 60, 1, 0, -1)]
    [InlineData(1, 15, 999_999_999_999_999, 0, 1)]
    public void ComparesAcrossExponents(double m1, ulong e1, double m2, ulong e2, int sign)
    {
        HugeNumber a = N(m1, e1), b = N(m2, e2);
        Assert.Equal(sign < 0, a < b);
        Assert.Equal(sign > 0, a > b);
        Assert.Equal(sign <= 0, a <= b);
        Assert.Equal(sign >= 0, a >= b);
    }

    /// <summary>
    /// 999,999,999,999,999 + 1 carries into a new digit, 5e15 + 5e15 gives 1e16, 1e20 + 1e16 keeps
    /// the smaller term, and 1e15 minus 999,999,999,999,999 leaves exactly 1.
    /// </summary>
    [Theory]
    [InlineData(999_999_999_999_999, 0, 1, 0, "1,000,000,000,000,000")]
    [InlineData(5, 15, 5, 15, "10,000,000,000,000,000")]
    [InlineData(1, 20, 1, 16, "100,010,000,000,000,000,000")]
    [InlineData(1, 15, -999_999_999_999_999, 0, "1")]
    public void AddsAcrossExponents(double m1, ulong e1, double m2, ulong e2, string expected)
    {
        Assert.Equal(expected, (N(m1, e1) + N(m2, e2)).ToLongString());
    }

    [Fact]
    public void SubtractionGoesNegative()
    {
        var gap = (HugeNumber)1000d - N(1, 16);
        Assert.True(gap < (HugeNumber)0d);
        // 1e16 − 1000 is 9,999,999,999,999,000, and the short form truncates it to 9.99aa.
        Assert.Equal("-9.99aa", gap.ToString());
    }

    /// <summary>
    /// A million single additions, and 999,999 of them just below 10^15, must not drift.
    /// </summary>
    [Theory]
    [InlineData(0, 1_000_000, "1,000,000")]
    [InlineData(999_999_999_000_000, 999_999, "999,999,999,999,999")]
    public void AddingOneAtATimeStaysExact(double start, int count, string expected)
    {
        var sum = (HugeNumber)start;
        var one = (HugeNumber)1d;
        for (int i = 0; i < count; i++)
            sum += one;
        Assert.Equal(expected, sum.ToLongString());
    }

    /// <summary>
    /// The short form truncates to three digits with a suffix per thousand. 1e15 starts the
    /// two-letter suffixes at aa, and 26 steps later 1e93 reaches ba.
    /// </summary>
    [Theory]
    [InlineData(999.7, 0, "999")]
    [InlineData(1000, 0, "1.00K")]
    [InlineData(999_999, 0, "999K")]
    [InlineData(1, 12, "1.00T")]
    [InlineData(999_999_999_999_999, 0, "999T")]
    [InlineData(1, 15, "1.00aa")]
    [InlineData(1, 93, "1.00ba")]
    [InlineData(-1234, 0, "-1.23K")]
    public void ShortForm(double mantissa, ulong exponent, string expected)
    {
        Assert.Equal(expected, N(mantissa, exponent).ToString());
    }

    [Theory]
    [InlineData(999.9, 0, "999")]
    [InlineData(1_234_567, 0, "1,234,567")]
    [InlineData(1.5, 20, "150,000,000,000,000,000,000")]
    public void LongForm(double mantissa, ulong exponent, string expected)
    {
        Assert.Equal(expected, N(mantissa, exponent).ToLongString());
    }

    /// <summary>
    /// 2.5 goes to 3 and −2.5 to −3, not to the even neighbour.
    /// </summary>
    [Theory]
    [InlineData(2.5, 3)]
    [InlineData(-2.5, -3)]
    [InlineData(2.4, 2)]
    public void RoundsMidpointAwayFromZero(double value, double expected)
    {
        var n = (HugeNumber)value;
        n.Round();
        Assert.Equal(expected, n.Mantissa);
    }

    /// <summary>
    /// Ratio divides into a double, so 3e60 / 1.5e60 gives 2 and 5 / 1000 gives 0.005.
    /// </summary>
    [Theory]
    [InlineData(3, 60, 1.5, 60, 2)]
    [InlineData(5, 0, 1, 3, 0.005)]
    public void Ratio(double m1, ulong e1, double m2, ulong e2, double expected)
    {
        Assert.Equal(expected, N(m1, e1).Ratio(N(m2, e2)), 1e-15);
    }

    [Theory]
    [InlineData(1, 60)]
    [InlineData(1_234_567, 0)]
    public void JsonRoundTrip(double mantissa, ulong exponent)
    {
        // Multiplying by one makes the round-trip value a computed one, compared both by equality
        // and by long text.
        var n = N(mantissa, exponent) * (HugeNumber)1d;
        var back = JsonConvert.DeserializeObject<HugeNumber>(JsonConvert.SerializeObject(n));
        Assert.Equal(n, back);
        Assert.Equal(n.ToLongString(), back.ToLongString());
    }

    [Fact]
    public void SequenceIsGeometric()
    {
        // Each Next multiplies by 1000 starting from 2, so the i-th value is 2×10^(3i). After 20
        // steps that is 2e60, which is 2.00ap, fifteen suffix steps past aa.
        var seq = new HugeSequence((HugeNumber)2d, (HugeNumber)1000d, (HugeNumber)0d, (HugeNumber)0d);
        for (ulong i = 1; i <= 20; i++)
            Assert.Equal(1, seq.Next().Ratio(N(2, 3 * i)), 1e-12);
        Assert.Equal("2.00ap", seq.CurrentValue.ToString());
    }

    [Fact]
    public void PolynomialValue()
    {
        // The values fit 2x² + 3x + 4: at 5 that is 50 + 15 + 4 = 69, and at 0 it is 4.
        var poly = new HugeSequencePolynomial((HugeNumber)2d, (HugeNumber)3d, (HugeNumber)4d);
        Assert.Equal("69", poly.GetValue(5).ToLongString());
        Assert.Equal("4", poly.GetValue(0).ToLongString());
    }
}
