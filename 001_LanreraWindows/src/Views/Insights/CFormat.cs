/*
 * Formats doubles in the invariant culture with a fixed number of decimals, keeping the standard
 * "F" output unless the value is exactly halfway between two results, which then goes to the even
 * neighbour. Signed reuses Fixed with zero decimals and adds a sign. IsExactTie reads the IEEE 754
 * bits and uses BigInteger, so the test has no floating-point error.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 불변 문화권 숫자 서식. 정확히 절반인 값은 짝수 쪽으로 반올림한다.
/// </summary>
internal static class CFormat
{
    /// <summary>소수점 아래 digits 자리 고정 서식. NaN·무한대는 그대로 문자열로 바꾼다.</summary>
    public static string Fixed(double v, int digits)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }
        string text = v.ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);
        if (!IsExactTie(v, digits))
        {
            return text;
        }
        double scale = Math.Pow(10d, digits);
        double floored = Math.Floor(Math.Abs(v) * scale);
        // For digits 0, 2.5 floors to 2 and stays 2, while 3.5 floors to 3 and becomes 4.
        double even = floored % 2d == 0d ? floored : floored + 1d;
        return (Math.Sign(v) * even / scale).ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);
    }

    /// <summary>부호를 붙인 정수 서식 — 0 이상은 "+", 음수와 -0은 "-".</summary>
    public static string Signed(double v)
    {
        string magnitude = Fixed(Math.Abs(v), 0);
        // double.IsNegative reads the sign bit, so -0 gets "-" even though it equals 0.
        return (v < 0d || (v == 0d && double.IsNegative(v)) ? "-" : "+") + magnitude;
    }

    /// <summary>v × 10^digits의 소수 부분이 정확히 0.5인지 이진 표현으로 판정한다.</summary>
    private static bool IsExactTie(double v, int digits)
    {
        long bits = BitConverter.DoubleToInt64Bits(Math.Abs(v));
        int exponent = (int)((bits >> 52) & 0x7FFL);
        long mantissa = bits & 0xFFFFFFFFFFFFFL;
        if (exponent == 0)
        {
            // Subnormals have no implicit leading bit and use the smallest exponent.
            exponent = 1;
        }
        else
        {
            mantissa |= 1L << 52;
        }
        // 1075 is the bias 1023 plus 52 mantissa bits, so |v| = mantissa × 2^exponent.
        exponent -= 1075;
        if (mantissa == 0L)
        {
            return false;
        }
        BigInteger scaled = new BigInteger(mantissa) * BigInteger.Pow(10, digits);
        int shift = exponent + 1;
        // A non-negative exponent makes the scaled value an integer with no fraction.
        if (shift > 0)
        {
            return false;
        }
        if (shift == 0)
        {
            return !scaled.IsEven;
        }
        BigInteger divisor = BigInteger.One << -shift;
        if (scaled % divisor == 0)
        {
            // It is a tie when scaled/2^(-exponent-1) is an exact odd integer.
            return !(scaled / divisor).IsEven;
        }
        return false;
    }
}
