using Lucent.Audio;
using NAudio.Dsp;

namespace Lucent.Visualizer;

/// <summary>
/// Turns captured audio into frequency bands, levels and beats for the looks,
/// and into a texture for the shaders.
/// </summary>
public sealed class AudioAnalyzer
{
    /// <summary>
    /// Texture layout: 256 points interpolated across the log-spaced frequency
    /// bands, then 256 waveform samples spanning the whole window. Shared with shaders.
    /// </summary>
    public const int TextureWidth = 256;
    /// <summary>Samples in each analysis window.</summary>
    public const int WindowSamples = 2048;
    /// <summary>
    /// 2^11 = 2048 points; must agree with FftSize, WindowSamples and the three buffers sized from
    /// it.
    /// </summary>
    private const int FftExponent = 11;
    private const int FftSize = 2048;
    private const int BandCount = 64;
    private const float LowestFrequency = 30f;
    private const float HighestFrequency = 16000f;
    /// <summary><see cref="PunchNow"/> averages the bands from the end of the bass up to this one.</summary>
    private const int PunchBands = 44;

    private readonly AudioCapture? _capture;
    private readonly float[] _samples = new float[1 << FftExponent];
    private readonly Complex[] _fft = new Complex[1 << FftExponent];
    private readonly float[] _window = new float[1 << FftExponent];
    private readonly float[] _bands = new float[BandCount];
    private readonly int[] _bandStart = new int[BandCount];
    private readonly int[] _bandEnd = new int[BandCount];
    /// <summary>
    /// Per-band pitch emphasis in dB per octave: music's energy concentrates in
    /// the bass, and without this weighting that leaves the top bands nearly
    /// dark on most songs.
    /// </summary>
    private readonly float[] _bandTilt = new float[BandCount];
    /// <summary>
    /// Starts well past the detector's 0.28 s gap so the very first bass rise can count as a beat.
    /// </summary>
    private double _sinceBeat = 10;
    private int _bandSampleRate;
    // A slow average of the bass, so a beat stands out from a loud stretch.
    private float _bassAverage;
    private float _glideFirst;
    private float _swellFirst;
    private float _swellSecond;

    public AudioAnalyzer(AudioCapture capture) : this() => _capture = capture;

    public float[] TextureData { get; } = new float[TextureWidth * 2];

    public AudioAnalyzer()
    {
        for (var i = 0; i < _window.Length; i++)
            _window[i] = (float)FastFourierTransform.HannWindow(i, _window.Length);
    }

    public float Bass { get; private set; }
    public float Mid { get; private set; }
    public float Treble { get; private set; }
    public float Beat { get; private set; }
    public float Level { get; private set; }

    /// <summary>Beats so far this session, for looks that count in strict time.</summary>
    public int BeatCount { get; private set; }

    /// <summary>
    /// The beat count and the beat pulse, each eased through two smoothing
    /// stages instead of arriving as steps.
    /// </summary>
    public float BeatGlide { get; private set; }
    public float BeatSwell { get; private set; }

    // This frame's levels, without the easing the bands get.
    public float BassNow { get; private set; }
    public float PunchNow { get; private set; }
    public float LoudnessNow { get; private set; }

    /// <summary>
    /// While set, beats come only from <see cref="MarkBeat"/>; the spectrum's
    /// own detector stays quiet.
    /// </summary>
    public bool FollowsSong { get; set; }

    /// <summary>
    /// A beat the song knows about, from its records rather than from the
    /// spectrum.
    /// </summary>
    public void MarkBeat(float strength)
    {
        Beat = strength;
        BeatCount++;
        _sinceBeat = 0;
    }

    public void Update(float deltaTime)
    {
        // Silence or no capture analyzes zeros, so levels and bands ease down rather than freezing
        // on stale audio.
        if (_capture is null || _capture.IsSilent)
        {
            Array.Clear(_samples);
        }
        else
        {
            // Looks render a window length behind the audio, so pair each frame
            // with the audio it will be heard over rather than with the newest.
            _capture.ReadLatest(_samples, _capture.DelaySamples);
        }

        // Without a capture the band layout assumes 44.1 kHz.
        Analyze(deltaTime, _capture?.SampleRate ?? 44100);
    }

    /// <summary>
    /// Analyzes the end of a window of audio that's already aligned with the
    /// frame. A window shorter than the analyzer's is zero-padded at the front.
    /// </summary>
    public void Update(float deltaTime, ReadOnlySpan<float> latest, int sampleRate)
    {
        // A longer span keeps only its newest samples; a shorter one leaves the front of the
        // window zeroed.
        var gathered = Math.Min(latest.Length, _samples.Length);
        Array.Clear(_samples, 0, _samples.Length - gathered);
        latest[(latest.Length - gathered)..].CopyTo(_samples.AsSpan(_samples.Length - gathered));
        Analyze(deltaTime, sampleRate);
    }

    private void Analyze(float deltaTime, int sampleRate)
    {
        EnsureBands(sampleRate);

        var power = 0.0f;
        for (var i = 0; i < _samples.Length; i++)
        {
            // Power is summed before windowing, so loudness reflects the raw signal rather than
            // the Hann-tapered one.
            power += _samples[i] * _samples[i];
            _fft[i].X = _samples[i] * _window[i];
            _fft[i].Y = 0;
        }

        // In-place forward transform; only bins below FftSize / 2 are read afterwards, the rest
        // mirror them.
        FastFourierTransform.FFT(true, FftExponent, _fft);

        // Snap up, ease down: peaks are what rhythm is made of.
        var rise = 1 - MathF.Exp(-deltaTime * 35f);
        // Rates are per second, so easing behaves the same at any frame rate; at 60 fps rise is
        // about 0.44 and fall about 0.11 per frame.
        var fall = 1 - MathF.Exp(-deltaTime * 7f);
        var bass = 0.0f;
        var punch = 0.0f;

        for (var band = 0; band < BandCount; band++)
        {
            var peak = 0.0f;
            // EnsureBands guarantees at least one bin per band, so peak is always measured.
            for (var bin = _bandStart[band]; bin < _bandEnd[band]; bin++)
            {
                var magnitude = MathF.Sqrt(_fft[bin].X * _fft[bin].X + _fft[bin].Y * _fft[bin].Y);
                peak = MathF.Max(peak, magnitude);
            }

            // A 60 dB window above -72 dB, mapped to the 0.0-1.0 range the
            // shaders expect.
            var decibels = 20f * MathF.Log10(peak + 1e-9f) + _bandTilt[band];
            // For example -42 dB maps to 0.5; -72 dB and below is 0, -12 dB and above is 1.
            var target = Math.Clamp((decibels + 72f) / 60f, 0f, 1f);
            var value = _bands[band];
            _bands[band] = value + (target - value) * (target > value ? rise : fall);

            // The unsmoothed targets feed the "Now" values: bands 0-7 average into bass, bands
            // 8-43 (36 of them) into punch.
            if (band < 8) bass += target / 8;
            else if (band < PunchBands) punch += target / 36;
        }

        // These ranges overlap the raw sums' split: bands 0-9, 10-35 and 36-63.
        Bass = Average(0, 10);
        Mid = Average(10, 36);
        Treble = Average(36, BandCount);

        var loudness = MathF.Sqrt(power / _samples.Length);

        BassNow = bass;
        PunchNow = punch;
        // Loudness as dB of RMS with -60 dB at 0 and 0 dB at 1.
        LoudnessNow = Math.Clamp((20f * MathF.Log10(loudness + 1e-9f) + 60f) / 60f, 0f, 1f);

        // Linear RMS scaled so about 0.33 RMS already reads full.
        Level += (Math.Clamp(loudness * 3f, 0f, 1f) - Level) * fall;

        DetectBeat(bass, deltaTime);
        FillTexture();
    }

    public void ReadStereoWaveform(float[] left, float[] right)
    {
        if (_capture is null)
        {
            // No capture (replay): use delayed mono samples for both channels
            var count = Math.Min(left.Length, _samples.Length);
            Array.Clear(left);
            Array.Clear(right);
            // The newest samples are copied; a longer destination keeps zeros past them.
            _samples.AsSpan(_samples.Length - count).CopyTo(left);
            _samples.AsSpan(_samples.Length - count).CopyTo(right);
        }
        else if (_capture.IsSilent)
        {
            Array.Clear(left);
            Array.Clear(right);
        }
        else
        {
            _capture.ReadLatestStereo(left, right, _capture.DelaySamples);
        }
    }

    private void DetectBeat(float bassNow, float deltaTime)
    {
        // Advances even while following a song, so MarkBeat's reset and this gap share one clock.
        _sinceBeat += deltaTime;

        // A song with its own moments declares these; the spectrum's guesses
        // are only there to decorate songs that don't.
        if (!FollowsSong && bassNow > _bassAverage * 1.3f + 0.05f && _sinceBeat > 0.28)
        {
            Beat = 1f;
            BeatCount++;
            _sinceBeat = 0f;
        }

        // Updated after the test so the beat's own bass doesn't raise the bar it had to clear.
        _bassAverage += (bassNow - _bassAverage) * (1 - MathF.Exp(-deltaTime * 1.5f));

        Beat *= MathF.Exp(-deltaTime * 5f);
        EaseBeat(deltaTime);
    }

    private void EaseBeat(float deltaTime)
    {
        // Two stages each, so the eased values start gently instead of jumping.
        var glide = 1 - MathF.Exp(-deltaTime * 9f);
        _glideFirst += (BeatCount - _glideFirst) * glide;
        BeatGlide += (_glideFirst - BeatGlide) * glide;

        var swell = 1 - MathF.Exp(-deltaTime * 12f);
        _swellFirst += (Beat - _swellFirst) * swell;
        _swellSecond += (_swellFirst - _swellSecond) * swell;
        // Scaled so a lone beat's twice-smoothed pulse still reaches near full; capped at 1.
        BeatSwell = Math.Min(_swellSecond * 1.9f, 1f);
    }

    private void FillTexture()
    {
        for (var x = 0; x < TextureWidth; x++)
        {
            // Texture column 0 lands on band 0 and column 255 on band 63, blending neighbours
            // between.
            var position = x / (TextureWidth - 1f) * (BandCount - 1);
            var low = (int)position;
            var high = Math.Min(low + 1, BandCount - 1);
            var blend = position - low;
            TextureData[x] = _bands[low] + (_bands[high] - _bands[low]) * blend;
        }

        // Every eighth sample so the oscilloscope fills the whole width, not
        // just the latest 256 samples (11.6ms at 44.1kHz).
        for (var x = 0; x < TextureWidth; x++)
            TextureData[TextureWidth + x] = Math.Clamp(_samples[x * 8], -1, 1);
    }

    private float Average(int from, int to)
    {
        var sum = 0.0f;
        for (var i = from; i < to; i++) sum += _bands[i];
        return sum / (to - from);
    }

    /// <summary>
    /// Groups the bins logarithmically from 30 Hz to 16 kHz, so the bass gets
    /// as many bands as the treble instead of a handful of bins.
    /// </summary>
    private void EnsureBands(int sampleRate)
    {
        // Recomputed only when the rate changes; a zero or negative rate keeps the previous
        // layout.
        if (sampleRate == _bandSampleRate || sampleRate <= 0) return;
        _bandSampleRate = sampleRate;

        // At 44.1 kHz each bin is about 21.5 Hz wide.
        var binWidth = sampleRate / 2f / (FftSize / 2);
        var span = HighestFrequency / LowestFrequency;

        for (var band = 0; band < BandCount; band++)
        {
            var from = LowestFrequency * MathF.Pow(span, band / (float)BandCount);
            var to = LowestFrequency * MathF.Pow(span, (band + 1) / (float)BandCount);

            // Bin 0 (DC) is skipped, and every band holds at least one bin, so low bands may
            // repeat the same bin.
            _bandStart[band] = Math.Clamp((int)(from / binWidth), 1, FftSize / 2 - 1);
            _bandEnd[band] = Math.Clamp((int)(to / binWidth), _bandStart[band] + 1, FftSize / 2);

            // +3 dB per octave, centred on 1 kHz.
            var centre = MathF.Sqrt(from * to);
            // For example a band centred at 4 kHz gets +6 dB, one at 250 Hz gets -6 dB.
            _bandTilt[band] = 3f * MathF.Log2(centre / 1000f);
        }
    }
}
