/*
 * Designs a second-order filter from a shape, frequency, Q and gain, and keeps its coefficients
 * divided through by a0 so that Process can run a two-state recursion sample by sample. Design may
 * be called again to retune without clearing state, and Reset clears it. ResponseDb reads the
 * stored coefficients for a curve. ZeroPhase asks a factory for two fresh filters and runs them
 * forward and then backward over a padded copy.
 */
namespace Lucent.Editor.Dsp;

/// <summary>
/// A second order section, after the cookbook coefficients. Transposed direct form II, with
/// double state regardless of the sample format being filtered.
/// </summary>
public sealed class Biquad
{
    /// <summary>
    /// Already divided by a0, so the recursion treats a0 as 1.
    /// </summary>
    private double _b0, _b1, _b2, _a1, _a2;
    /// <summary>
    /// State carried between calls; Design leaves it untouched.
    /// </summary>
    private double _z1, _z2;

    public Biquad(FilterShape shape, double frequency, double q, double gainDb, int sampleRate)
    {
        Design(shape, frequency, q, gainDb, sampleRate);
    }

    public void Design(FilterShape shape, double frequency, double q, double gainDb, int sampleRate)
    {
        // The clamp keeps omega between zero and just under pi, and the Q floor keeps alpha
        // finite.
        frequency = Math.Clamp(frequency, 1, sampleRate * 0.49);
        q = Math.Max(q, 0.05);
        double omega = 2 * Math.PI * frequency / sampleRate;
        double cos = Math.Cos(omega);
        double alpha = Math.Sin(omega) / (2 * q);
        // The 40 rather than 20 gives the square root of the linear gain; +6 dB gives a of about
        // 1.41.
        double a = Math.Pow(10, gainDb / 40);

        double b0, b1, b2, a0, a1, a2;
        switch (shape)
        {
            case FilterShape.Peak:
                b0 = 1 + alpha * a; b1 = -2 * cos; b2 = 1 - alpha * a;
                a0 = 1 + alpha / a; a1 = -2 * cos; a2 = 1 - alpha / a;
                break;
            case FilterShape.LowShelf:
                double s = 2 * Math.Sqrt(a) * alpha;
                b0 = a * ((a + 1) - (a - 1) * cos + s); b1 = 2 * a * ((a - 1) - (a + 1) * cos);
                b2 = a * ((a + 1) - (a - 1) * cos - s);
                a0 = (a + 1) + (a - 1) * cos + s; a1 = -2 * ((a - 1) + (a + 1) * cos);
                a2 = (a + 1) + (a - 1) * cos - s;
                break;
            case FilterShape.HighShelf:
                double t = 2 * Math.Sqrt(a) * alpha;
                b0 = a * ((a + 1) + (a - 1) * cos + t); b1 = -2 * a * ((a - 1) + (a + 1) * cos);
                b2 = a * ((a + 1) + (a - 1) * cos - t);
                a0 = (a + 1) - (a - 1) * cos + t; a1 = 2 * ((a - 1) - (a + 1) * cos);
                a2 = (a + 1) - (a - 1) * cos - t;
                break;
            case FilterShape.HighPass:
                b0 = (1 + cos) / 2; b1 = -(1 + cos); b2 = (1 + cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case FilterShape.LowPass:
                b0 = (1 - cos) / 2; b1 = 1 - cos; b2 = (1 - cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            // Any other shape gets notch coefficients, with zeros on the unit circle at the
            // frequency.
            default:
                b0 = 1; b1 = -2 * cos; b2 = 1;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
        }

        _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
    }

    public double Process(double x)
    {
        // Order matters: y reads the old _z1 before it is overwritten, and _z1 reads the old _z2
        // before that changes.
        double y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;
        return y;
    }

    public void Process(Span<float> samples)
    {
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (float)Process(samples[i]);
    }

    public void Reset() => _z1 = _z2 = 0;

    /// <summary>Magnitude response in dB at a frequency, for drawing the curve.</summary>
    public double ResponseDb(double frequency, int sampleRate)
    {
        double omega = 2 * Math.PI * frequency / sampleRate;
        double cosw = Math.Cos(omega), cos2w = Math.Cos(2 * omega);
        double sinw = Math.Sin(omega), sin2w = Math.Sin(2 * omega);
        // Evaluates the transfer function at e^(jω), splitting numerator and denominator into real
        // and imaginary parts.
        double nr = _b0 + _b1 * cosw + _b2 * cos2w;
        double ni = -(_b1 * sinw + _b2 * sin2w);
        double dr = 1 + _a1 * cosw + _a2 * cos2w;
        double di = -(_a1 * sinw + _a2 * sin2w);
        double mag = Math.Sqrt((nr * nr + ni * ni) / (dr * dr + di * di));
        // The floor turns an exact zero into -240 dB rather than negative infinity.
        return 20 * Math.Log10(Math.Max(mag, 1e-12));
    }

    /// <summary>Filter forwards then backwards, so the result carries no phase shift.</summary>
    public static void ZeroPhase(float[] samples, Func<Biquad> design, int settleFrames)
    {
        // Pad with reflected copies so the filter has run-in by the time it meets the signal.
        int pad = Math.Min(settleFrames, Math.Max(0, samples.Length - 1));
        var buffer = new double[samples.Length + 2 * pad];
        for (int i = 0; i < pad; i++)
        {
            // Reflects the signal about its end sample, so level and slope run on; samples 1, 2, 4
            // with pad 2 give a lead-in of -2, 0. The pad is capped at length minus one so
            // samples[i + 1] exists, and a single sample gets no pad.
            buffer[pad - 1 - i] = 2 * samples[0] - samples[i + 1];
            buffer[pad + samples.Length + i] = 2 * samples[^1] - samples[^(2 + i)];
        }
        for (int i = 0; i < samples.Length; i++) buffer[pad + i] = samples[i];

        // Each pass gets its own filter from the factory, so the backward pass starts from zero
        // state.
        var forward = design();
        for (int i = 0; i < buffer.Length; i++) buffer[i] = forward.Process(buffer[i]);

        var backward = design();
        for (int i = buffer.Length - 1; i >= 0; i--) buffer[i] = backward.Process(buffer[i]);

        // Only the middle is copied back, and the padding is dropped.
        for (int i = 0; i < samples.Length; i++) samples[i] = (float)buffer[pad + i];
    }
}
