namespace Lucent.Editor.Dsp;

/// <summary>
/// The true peak as BS.1770 reads it: the signal oversampled four times by a windowed-sinc
/// polyphase filter, the largest magnitude of the samples and of every point between them kept.
/// Linear, not dB.
/// </summary>
public sealed class TruePeakDetector
{
    private const int Phases = 4, TapsPerPhase = 12;
    private static readonly float[][] Taps = Design();

    // The history is stored twice in a row, so the newest twelve samples always read as one run.
    private readonly float[] _history = new float[TapsPerPhase * 2];
    private int _at;

    /// <summary>The highest true peak over a range of one channel.</summary>
    public static double Measure(float[] samples, int start, int length)
    {
        var detector = new TruePeakDetector();
        double peak = 0;
        for (var i = start; i < start + length; i++) peak = Math.Max(peak, detector.Next(samples[i]));
        // The filter's delay holds the last samples back, so silence flushes them through.
        for (var i = 0; i < TapsPerPhase; i++) peak = Math.Max(peak, detector.Next(0));
        return peak;
    }

    /// <summary>Takes the next sample and gives the highest magnitude from the last one to it.</summary>
    public double Next(float sample)
    {
        _history[_at] = _history[_at + TapsPerPhase] = sample;
        _at = (_at + 1) % TapsPerPhase;
        double peak = Math.Abs(sample);
        foreach (var taps in Taps)
        {
            double value = 0;
            for (var n = 0; n < TapsPerPhase; n++) value += taps[n] * _history[_at + TapsPerPhase - 1 - n];
            peak = Math.Max(peak, Math.Abs(value));
        }
        return peak;
    }

    private static float[][] Design()
    {
        const int fir = TapsPerPhase * Phases;
        const double center = (fir - 1) / 2.0;
        var phases = new float[Phases][];
        for (var phase = 0; phase < Phases; phase++)
        {
            var taps = new double[TapsPerPhase];
            for (var n = 0; n < TapsPerPhase; n++)
            {
                var at = n * Phases + phase;
                var position = (at - center) / Phases;
                var sinc = Math.Abs(position) < 1e-9 ? 1.0 : Math.Sin(Math.PI * position) / (Math.PI * position);
                var window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * (at + 0.5) / fir) + 0.08 * Math.Cos(4 * Math.PI * (at + 0.5) / fir);
                taps[n] = sinc * window;
            }
            // Each phase passes a steady level unchanged.
            var gain = taps.Sum();
            phases[phase] = taps.Select(t => (float)(t / gain)).ToArray();
        }
        return phases;
    }
}
