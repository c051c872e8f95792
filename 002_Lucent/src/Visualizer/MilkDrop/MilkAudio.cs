using System;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// What a MilkDrop preset knows about the music that played this frame: the two
/// stereo channels as they were captured, the spectrum, and the smoothed loudness bands.
/// The bands come from the same EMA scheme the original uses and ride on top of the
/// analyzer's log scaled magnitudes rather than a separate decibel FFT.
/// </summary>
public sealed class MilkAudio
{
    /// <summary>Samples the engine asks for per channel, which is the catalog's buffer patch size.</summary>
    public const int WaveformSamples = 576;

    /// <summary>Spectrum bins exposed as <c>spec</c>, matching <see cref="AudioAnalyzer.TextureData"/>.</summary>
    public const int SpectrumSamples = 512;

    /// <summary>The latest energy per band, before smoothing.</summary>
    private readonly double[] _immediate = new double[3];
    /// <summary>
    /// The averages start at one rather than zero so the first frames compare against a neutral
    /// baseline instead of dividing by nothing.
    /// </summary>
    private readonly double[] _average = [1, 1, 1];
    private readonly double[] _longAverage = [1, 1, 1];
    private int _updates;

    /// <summary>The left stereo channel, in time order, as the range <c>[-1, 1]</c>.</summary>
    public float[] WaveLeft { get; } = new float[WaveformSamples];

    /// <summary>The right stereo channel, in time order, as the range <c>[-1, 1]</c>.</summary>
    public float[] WaveRight { get; } = new float[WaveformSamples];

    /// <summary>Log scaled magnitudes interpolated to <see cref="SpectrumSamples"/> uniformly spaced bins.</summary>
    public float[] Spectrum { get; } = new float[SpectrumSamples];

    /// <summary>Smoothed overall loudness, above one while the band is loud for its own recent history.</summary>
    public double Vol => (Bass + Mid + Treb) / 3;

    /// <summary>The attenuated counterpart of <see cref="Vol"/>, the value presets normally use.</summary>
    public double VolAtt => (BassAtt + MidAtt + TrebAtt) / 3;

    /// <summary>The bass band against its recent baseline; one means the recent loudness baseline.</summary>
    public double Bass { get; private set; } = 1;

    /// <summary>The mid-range band.</summary>
    public double Mid { get; private set; } = 1;

    /// <summary>The treble band.</summary>
    public double Treb { get; private set; } = 1;

    /// <summary>The bass value smoothed a little more, for effects that should not flicker.</summary>
    public double BassAtt { get; private set; } = 1;

    /// <summary>The mid-range value with the extra smoothing applied.</summary>
    public double MidAtt { get; private set; } = 1;

    /// <summary>The treble value with the extra smoothing applied.</summary>
    public double TrebAtt { get; private set; } = 1;

    /// <summary>
    /// Fills the PCM arrays and recomputes the smoothed bands, once per frame.
    /// The spectrum is the analyzer's first 256 bins interpolated to 512.
    /// </summary>
    public void Update(AudioAnalyzer analyzer, double deltaTime)
    {
        analyzer.ReadStereoWaveform(WaveLeft, WaveRight);

        var source = analyzer.TextureData;
        // Only the first 256 analyzer bins are read, and each one is spread across about two of
        // the 512 output bins.
        var sourceBins = 256;
        for (var i = 0; i < SpectrumSamples; i++)
        {
            // i = 511 maps exactly to position 255, so high is clamped to the last bin and the
            // interpolation never reads past it.
            var position = (float)i / (SpectrumSamples - 1) * (sourceBins - 1);
            var low = (int)position;
            var high = Math.Min(low + 1, sourceBins - 1);
            Spectrum[i] = source[low] + (source[high] - source[low]) * (position - low);
        }

        Update(analyzer.Bass, analyzer.Mid, analyzer.Treble, deltaTime);
    }

    /// <summary>Runs the exponential moving averages for one frame of log scaled energy.</summary>
    public void Update(float bass, float mid, float treble, double deltaTime)
    {
        // The rates are tuned per frame at 30 fps and scaled by the frame's length.
        var scale = Math.Clamp(deltaTime * 30, 0.01, 10);
        _immediate[0] = Energy(bass);
        _immediate[1] = Energy(mid);
        _immediate[2] = Energy(treble);

        for (var band = 0; band < 3; band++)
        {
            var value = _immediate[band];
            // The average follows rises faster (0.2 keeps 20% of the old value) than falls (0.5),
            // so beats register quickly and decay gently.
            var rate = Math.Pow(value > _average[band] ? 0.2 : 0.5, scale);
            _average[band] = _average[band] * rate + value * (1 - rate);

            // For the first 50 updates the long average adapts fast (0.9) so it can settle from
            // its starting value of one, then slows to 0.992 as a stable baseline.
            var slow = Math.Pow(_updates < 50 ? 0.9 : 0.992, scale);
            _longAverage[band] = _longAverage[band] * slow + value * (1 - slow);
        }

        // Bass, Mid and Treb use the raw energy while the Att values use the short average, and
        // both are measured against the same long baseline.
        _updates++;
        Bass = Relative(_immediate[0], 0);
        Mid = Relative(_immediate[1], 1);
        Treb = Relative(_immediate[2], 2);
        BassAtt = Relative(_average[0], 0);
        MidAtt = Relative(_average[1], 1);
        TrebAtt = Relative(_average[2], 2);
    }

    /// <summary>The frequency's log scaled energy, <c>10 ^ (3 clamp(level) - 3)</c>, the scale the presets are tuned to.</summary>
    private static double Energy(float level) =>
        Math.Pow(10, (Math.Clamp(level, 0f, 1f) - 1.0) * 3);

    /// <summary>The recent value against its own smoothed baseline, clamped to absorb silence and clipping.</summary>
    private double Relative(double value, int band) =>
        _longAverage[band] < 1e-4 ? 1 : Math.Clamp(value / _longAverage[band], 0, 10);
}
