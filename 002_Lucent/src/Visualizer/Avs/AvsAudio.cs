using System;
using System.Runtime.CompilerServices;

namespace Lucent.Visualizer.Avs;

/// <summary>
/// Winamp's view of the audio, for the semantics that AVS controls on.
///
/// The spectrum and the waveform are each two channels of 576 values, rebuilt every frame from
/// the buffers handed in here.
/// </summary>
public sealed class AvsAudio
{
    public const int Samples = 576;

    private const double LowestFrequency = 30;
    private const double HighestFrequency = 16000;

    /// <summary>The frequency at the top of the 576-bin spectrum.</summary>
    private const double WinampTopFrequency = 11025;

    /// <summary>Whether a beat fell in the latest frame.</summary>
    public bool IsBeat { get; private set; }

    /// <summary>
    /// Each array is laid out as channel * 576 + index, left channel first.
    /// </summary>
    private readonly byte[] _spectrum = new byte[Samples * 2];   // bytes, because the spectrum channels are unsigned
    private readonly sbyte[] _waveform = new sbyte[Samples * 2]; // and the waveform channels are signed; each holds the left channel, then the right
    private readonly float[] _left = new float[Samples];
    private readonly float[] _right = new float[Samples];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Spectrum(int channel, int index) => _spectrum[channel * Samples + index];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Waveform(int channel, int index) => _waveform[channel * Samples + index];

    /// <summary>
    /// For type 0, the spectrum byte is reinterpreted as signed, so 200 reads as -56. In Unsigned,
    /// a waveform of -1 reads as 255.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Signed(int type, int channel, int index) =>
        type == 0 ? (sbyte)_spectrum[channel * Samples + index] : _waveform[channel * Samples + index];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Unsigned(int type, int channel, int index) =>
        type == 0 ? _spectrum[channel * Samples + index] : (byte)_waveform[channel * Samples + index];

    private int _lucentBeats = -1;

    public void Update(AudioAnalyzer analyzer)
    {
        analyzer.ReadStereoWaveform(_left, _right);

        // 576 bins read off the analyzer's log-spaced magnitudes.
        var bands = analyzer.TextureData;
        Update(_left, _right, frequency =>
        {
            // Frequency maps logarithmically from 30 Hz to 16000 Hz onto positions 0 to 255,
            // clamped at both ends. For example, about 693 Hz, the geometric mean of the two,
            // lands at 127.5.
            double position = Math.Clamp(Math.Log(Math.Max(frequency, LowestFrequency) / LowestFrequency)
                / Math.Log(HighestFrequency / LowestFrequency), 0, 1) * 255;
            int low = (int)position;
            int high = Math.Min(low + 1, 255);
            // This interpolates linearly between neighbouring bands. It reads band indices 0 to
            // 255 only.
            return bands[low] + (bands[high] - bands[low]) * (float)(position - low);
        },
        lucentBeat: _lucentBeats >= 0 && analyzer.BeatCount != _lucentBeats);
        _lucentBeats = analyzer.BeatCount;
    }

    /// <summary>
    /// Fill from any stereo frame and level function.
    /// </summary>
    public void Update(float[] left, float[] right, Func<double, float> levelAt, bool lucentBeat = false)
    {
        for (int i = 0; i < Samples; i++)
        {
            // A sample of 1.0 becomes 127 and -1.0 becomes -127. Values beyond that range are
            // clamped.
            _waveform[i] = (sbyte)Math.Clamp((int)MathF.Round(left[i] * 127), -128, 127);
            _waveform[Samples + i] = (sbyte)Math.Clamp((int)MathF.Round(right[i] * 127), -128, 127);

            // Bin i is sampled at its centre frequency, (i + 0.5) * 11025 / 576. Bin 0 is about
            // 9.6 Hz and bin 575 is about 11016 Hz. Both channels receive the same level.
            byte value = (byte)Math.Clamp((int)(levelAt((i + 0.5) * WinampTopFrequency / Samples) * 255), 0, 255);
            _spectrum[i] = value;
            _spectrum[Samples + i] = value;
        }

        IsBeat = DetectBeat() || lucentBeat;
    }

    /// <summary>
    /// A beat detector over the waveform's energy: each frame's sum is compared against a slowly
    /// decaying peak, and a frame well above it counts as a beat.
    /// </summary>
    private int _beatPeak1, _beatPeak2, _beatPeak1Peak, _beatCount;

    private bool DetectBeat()
    {
        int amount = 0;
        for (int channel = 0; channel < 2; channel++)
        {
            int sum = 0;
            // The maximum is 576 * 128 = 73728 per channel, which fits easily in an int.
            for (int i = 0; i < Samples; i++) sum += Math.Abs(_waveform[channel * Samples + i]);
            amount = Math.Max(amount, sum);
        }

        bool crossed = false;
        // The running peak moves 3/128 of the way toward _beatPeak2 every frame.
        _beatPeak1 = (_beatPeak1 * 125 + _beatPeak2 * 3) / 128;
        _beatCount++;
        // A beat needs energy at least 34/32 (6.25% above) of the running peak and an absolute
        // floor of 9216.
        if (amount >= _beatPeak1 * 34 / 32 && amount > 1024 * 9)
        {
            if (_beatCount > 0)
            {
                _beatCount = 0;
                crossed = true;
            }

            // After a beat, the peak becomes the mean of this amount and the previous beat's
            // amount.
            _beatPeak1 = (amount + _beatPeak1Peak) / 2;
            _beatPeak1Peak = amount;
        }
        else if (amount > _beatPeak2)
        {
            _beatPeak2 = amount;
        }
        else
        {
            // When energy neither beats nor rises, the secondary peak decays by 14/16 per frame.
            _beatPeak2 = _beatPeak2 * 14 / 16;
        }

        return crossed;
    }

    /// <summary>
    /// The mean of a window of whichever buffer is being read, with the band and width given as
    /// fractions of 576.
    /// </summary>
    public double Get(bool waveform, double band, double width, double channel)
    {
        // band and width are fractions of 576, and the window is centred on band. For example,
        // band 0.5 with width 0.1 gives 57 values starting at 260.
        int start = (int)(band * Samples);
        int length = (int)(width * Samples);
        // channel is rounded to the nearest integer: 0 is both channels, 1 is left, 2 is right,
        // and anything else yields 0.
        int component = (int)(channel + 0.5);
        if (component < 0 || component > 2) return 0;

        if (length < 1) length = 1;
        start -= length / 2;
        // A window that runs past the start is shortened rather than shifted.
        if (start < 0)
        {
            length += start;
            start = 0;
        }
        if (start > 575) start = 575;
        if (start + length > Samples) length = Samples - start;
        if (length <= 0) return 0;

        double sum = 0;
        if (component == 0)
        {
            for (int i = 0; i < length; i++) sum += Value(waveform, 0, start + i) + Value(waveform, 1, start + i);
            // Two channels are summed here, so the divisor is doubled. This keeps the mean on the
            // same scale as a single channel divided by 127.5.
            sum /= length * 255.0;
        }
        else
        {
            for (int i = 0; i < length; i++) sum += Value(waveform, component - 1, start + i);
            sum /= length * 127.5;
        }

        // Spectrum values are unsigned, so halving brings them into the waveform's range.
        return waveform ? sum : sum * 0.5;
    }

    private int Value(bool waveform, int channel, int index) =>
        waveform ? _waveform[channel * Samples + index] : _spectrum[channel * Samples + index];
}
