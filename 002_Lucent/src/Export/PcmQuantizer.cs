namespace Lucent.Export;

/// <summary>
/// Turns float samples into the whole-number values a file stores at a bit depth:
/// each sample is scaled to the depth's full range, rounded and clamped. At 16 bits
/// and below, triangular dither covers the rounding error, so a reduced file does
/// not sound like the session truncated.
/// </summary>
public sealed class PcmQuantizer
{
    // _random drives the dither: a xorshift generator with a fixed seed, so the
    // same samples quantize the same way every time.
    private readonly int _bits;
    private readonly double _scale;
    private readonly long _max;
    private readonly long _min;
    private readonly bool _dither;
    private uint _random = 0x9E3779B9;

    public PcmQuantizer(int bitsPerSample)
    {
        _bits = bitsPerSample;
        // At 16 bits the range is -32768..32767 with a scale of 32768. A sample of 1.0 scales to
        // 32768 and is clamped to 32767.
        _max = (1L << (bitsPerSample - 1)) - 1;
        _min = -(1L << (bitsPerSample - 1));
        _scale = 1L << (bitsPerSample - 1);
        // Deeper files have rounding steps small enough to go undithered.
        _dither = bitsPerSample <= 16;
    }

    public int BitsPerSample => _bits;

    public int Quantize(float sample)
    {
        var scaled = sample * _scale;

        // TPDF dither: the difference of two uniform noises in [0, 1) of a step.
        // A sample that already sits on a whole step is left alone: there is no
        // rounding error to cover, and noise on it would only add hiss.
        if (_dither && Math.Abs(scaled - Math.Round(scaled)) > 1e-6)
        {
            // The sum of two uniform draws in [0,1) spans (-1, 1) step, with a triangular shape.
            scaled += NextUnit() - NextUnit();
        }

        // The value is rounded before the clamp, in long, so an out-of-range float saturates
        // instead of wrapping.
        return (int)Math.Clamp((long)Math.Round(scaled), _min, _max);
    }

    /// <summary>
    /// Quantizes a block of samples, interleaved frame by frame.
    /// </summary>
    public void Quantize(ReadOnlySpan<float> samples, Span<int> output)
    {
        // The output span must be at least as long as the samples. Dither state carries across
        // calls.
        for (var index = 0; index < samples.Length; index++)
        {
            output[index] = Quantize(samples[index]);
        }
    }

    private double NextUnit()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        // Dividing by 2^32 maps the generator's state into [0, 1).
        return _random / 4294967296.0;
    }
}
