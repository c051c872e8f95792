/*
 * Holds a precomputed Kaiser-windowed sinc low-pass filter sampled at 513 fractional phases.
 * Sample evaluates a point by taking dot products with the two neighbouring phase rows and
 * blending them linearly. Rows are padded to the SIMD vector width so Dot can reinterpret spans as
 * Vector<float>.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Lucent.Editor.Dsp;

public sealed class SincKernel
{
    public SincKernel(double step)
    {
        // Downsampling lowers the cutoff and widens the kernel. Step 2 gives cutoff 0.5, span 128
        // and HalfTaps 128; any step of 1 or less gives HalfTaps 64.
        double cutoff = Math.Min(1, 1 / step);
        // Gain is cutoff × 0.96. It scales both the sinc argument and the amplitude, which puts
        // the passband edge at 96% of the cutoff and keeps DC gain near 1.
        double gain = 2 * cutoff * (Bandwidth / 2);
        double span = ZeroCrossings / cutoff;
        HalfTaps = (int)Math.Ceiling(span);
        int taps = 2 * HalfTaps;
        // Rounds up to a multiple of the vector width; with 8 lanes, 130 taps becomes 136. The
        // padding entries stay zero.
        RowLength = (taps + Vector<float>.Count - 1) / Vector<float>.Count * Vector<float>.Count;
        // The extra row holds phase 1.0, so interpolating from phase 511 has a row 512 to read.
        _table = new float[(Phases + 1) * RowLength];
        double i0Beta = BesselI0(Beta);

        for (int p = 0; p <= Phases; p++)
        {
            double phase = (double)p / Phases;
            for (int n = 0; n < taps; n++)
            {
                // Tap n lies at first − HalfTaps + 1 + n, and the sample time lies at first +
                // phase, so u is their signed distance.
                double u = n - HalfTaps + 1 - phase;
                double t = u / span;
                // Entries outside the window's support stay zero.
                if (Math.Abs(t) >= 1)
                    continue;
                double window = BesselI0(Beta * Math.Sqrt(1 - t * t)) / i0Beta;
                double x = gain * u;
                // Uses the limit of 1 at zero to avoid dividing by zero.
                double sinc = Math.Abs(x) < 1e-12 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
                _table[p * RowLength + n] = (float)(gain * sinc * window);
            }
        }
    }

    private const int ZeroCrossings = 64;
    private const int Phases = 512;
    private const double Beta = 10;
    private const double Bandwidth = 0.96;
    private readonly float[] _table;

    public int HalfTaps { get; }
    private int RowLength { get; }

    public float Sample(float[] input, long offset, int length, double time)
    {
        // Example: time 10.3 gives first 10, a product of about 153.6, row 153 and weight about
        // 0.6. The window then starts at 10 − HalfTaps + 1 minus the offset.
        long first = (long)Math.Floor(time);
        double fractional = time - first;
        int phaseF = (int)(fractional * Phases);
        float interpolation = (float)(fractional * Phases - phaseF);
        long start = first - HalfTaps + 1 - offset;

        ReadOnlySpan<float> window;
        // The fast path borrows the input directly. Any padding beyond the taps reads real
        // samples, but their coefficients are zero.
        if (start >= 0 && start + RowLength <= length)
        {
            window = input.AsSpan((int)start, RowLength);
        }
        else
        {
            // Near either edge of the input, taps outside [0, length) read as zero. This path
            // allocates on every call.
            float[] buffer = new float[RowLength];
            for (int n = 0; n < 2 * HalfTaps; n++)
            {
                long index = start + n;
                if (index >= 0 && index < length)
                    buffer[n] = input[index];
            }
            window = buffer;
        }

        float a = Dot(window, _table.AsSpan(phaseF * RowLength, RowLength));
        // When the time falls exactly on a phase row, the second dot product is skipped.
        float b = interpolation == 0 ? a : Dot(window, _table.AsSpan((phaseF + 1) * RowLength, RowLength));
        return a + (b - a) * interpolation;
    }

    private static float Dot(ReadOnlySpan<float> x, ReadOnlySpan<float> h)
    {
        // Both spans are RowLength long, which is a whole number of vectors, so the casts lose no
        // elements.
        var xv = MemoryMarshal.Cast<float, Vector<float>>(x);
        var hv = MemoryMarshal.Cast<float, Vector<float>>(h);
        Vector<float> accumulator = Vector<float>.Zero;
        for (int i = 0; i < xv.Length; i++)
            accumulator += xv[i] * hv[i];
        return Vector.Dot(accumulator, Vector<float>.One);
    }

    /// <summary>
    /// Computes the power series for the modified Bessel function I0. It stops once a term falls
    /// below 1e-17 of the sum, and is capped at 63 terms by reusing ZeroCrossings as the bound.
    /// </summary>
    private static double BesselI0(double x)
    {
        double sum = 1, term = 1;
        for (int k = 1; k < ZeroCrossings; k++)
        {
            term *= x * x / (4.0 * k * k);
            sum += term;
            if (term < sum * 1e-17)
                break;
        }
        return sum;
    }
}
