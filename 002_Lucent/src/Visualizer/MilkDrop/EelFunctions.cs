using System;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// NS-EEL's value semantics. Every value is a double, truth is "not (close to) zero",
/// and failed division resolves to zero rather than infinity, matching the original.
/// </summary>
public static class EelFunctions
{
    /// <summary>Rounding tolerance used by comparison and logic.</summary>
    private const double CloseEnough = 1e-5;

    /// <summary>Division that resolves to zero when the divisor is zero.</summary>
    public static double Divide(double a, double b) =>
        b != 0 ? a / b : 0;

    /// <summary>Integer modulo, where the divisor is truncated and zero resolves to zero.</summary>
    public static double Modulo(double a, double b)
    {
        // Both operands are truncated toward zero before the remainder, so 7.9 mod 2.5 is 7 % 2 =
        // 1, and the result takes the sign of the dividend.
        var divisor = (long)b;
        return divisor == 0 ? 0 : (long)a % divisor;
    }

    /// <summary>Floating point modulo with the same zero guard.</summary>
    public static double FloatModulo(double a, double b) =>
        b != 0 ? a % b : 0;

    /// <summary>Power, with NaN collapsed to zero.</summary>
    public static double Power(double a, double b)
    {
        // A negative base with a fractional exponent, such as Power(-8, 1/3), gives NaN here, and
        // NaN would otherwise spread through every register it touched.
        var result = Math.Pow(a, b);
        return double.IsNaN(result) ? 0 : result;
    }

    /// <summary>Bitwise or over the truncated integer parts.</summary>
    public static double BitOr(double a, double b) => (long)a | (long)b;

    /// <summary>Bitwise and over the truncated integer parts.</summary>
    public static double BitAnd(double a, double b) => (long)a & (long)b;

    /// <summary>Bitwise xor over the truncated integer parts.</summary>
    public static double BitXor(double a, double b) => (long)a ^ (long)b;

    /// <summary>The square of a value.</summary>
    public static double Square(double a) => a * a;

    /// <summary>The square root of the absolute value, so it is always defined.</summary>
    public static double SquareRoot(double a) => Math.Sqrt(Math.Abs(a));

    /// <summary>The inverse square root of the absolute value, zero for zero input.</summary>
    public static double InverseSquareRoot(double a) =>
        a != 0 ? 1 / Math.Sqrt(Math.Abs(a)) : 0;

    /// <summary>The natural logarithm, zero for non positive input.</summary>
    public static double Log(double a) => a <= 0 ? 0 : Math.Log(a);

    /// <summary>The base ten logarithm, zero for non positive input.</summary>
    public static double Log10(double a) => a <= 0 ? 0 : Math.Log10(a);

    /// <summary>-1, 0 or 1.</summary>
    public static double Sign(double a) => a > 0 ? 1 : a < 0 ? -1 : 0;

    /// <summary>A pseudo random value in [0, below), zero when below is not positive.</summary>
    public static double Random(double below)
    {
        // Clamping before the cast keeps a huge or infinite bound from overflowing the int; a
        // bound of 0.5 truncates to 0 and yields zero, and NaN fails both comparisons and may not
        // reach the guard.
        var high = (int)Math.Min(below, int.MaxValue);
        return high < 1 ? 0 : System.Random.Shared.Next(high);
    }

    /// <summary>A smooth step in [0, 1], zero when the denominator is negligible.</summary>
    public static double Sigmoid(double x, double constraint)
    {
        // For a large negative x times constraint, Exp overflows to infinity and 1 / infinity is
        // zero, so the result still stays in [0, 1].
        var denominator = 1 + Math.Exp(-x * constraint);
        return Math.Abs(denominator) > CloseEnough ? 1 / denominator : 0;
    }

    /// <summary>One when a is above b.</summary>
    public static double Above(double a, double b) => a > b ? 1 : 0;

    /// <summary>One when a is below b without the rounding tolerance.</summary>
    public static double Below(double a, double b) => a < b ? 1 : 0;

    /// <summary>One when a and b agree within the rounding tolerance.</summary>
    public static double Equal(double a, double b) => Math.Abs(a - b) < CloseEnough ? 1 : 0;

    /// <summary>Logical and on truth, where truth is any value the tolerance does not call zero.</summary>
    public static double LogicalAnd(double a, double b) =>
        Math.Abs(a) > CloseEnough && Math.Abs(b) > CloseEnough ? 1 : 0;

    /// <summary>Logical or on truth.</summary>
    public static double LogicalOr(double a, double b) =>
        Math.Abs(a) > CloseEnough || Math.Abs(b) > CloseEnough ? 1 : 0;

    /// <summary>One when a is not (close to) zero.</summary>
    public static double LogicalNot(double a) => Math.Abs(a) > CloseEnough ? 0 : 1;

    /// <summary>
    /// The number of iterations a loop runs: truncated count, never below zero and
    /// capped by the per preset limit. A count below one runs zero times.
    /// </summary>
    public static int LoopCount(double count, int limit) =>
        count < 1 ? 0 : (count > limit ? limit : (int)count);
}
