using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Editor.Effects;
using Xunit;

namespace Lucent.Tests.Editor;

/// <summary>Each effect, applied through the edit session as the editor applies it.</summary>
public class EffectTests
{
    private static readonly IProgress<double> Quiet = new Progress<double>();

    /// <summary>
    /// An empty range applies the effect to the whole audio; the note is what the effect reports.
    /// </summary>
    private static (EditSession Session, string Note) Apply(AudioBuffer audio, IAudioEffect effect, FrameRange? range = null)
    {
        var session = new EditSession(audio);
        var (_, note) = session.Apply(effect, range ?? new FrameRange(0, 0), Quiet, CancellationToken.None);
        return (session, note);
    }

    /// <summary>The frequency of a steady tone, from its upward zero crossings over the middle half.</summary>
    private static double Frequency(float[] samples, int rate)
    {
        // Only the middle half is read, away from any edge effects; periods are counted between
        // the first and last upward crossings.
        int from = samples.Length / 4, to = samples.Length * 3 / 4, first = -1, last = -1, crossings = 0;
        for (var i = from + 1; i < to; i++)
            if (samples[i - 1] < 0 && samples[i] >= 0)
            {
                if (first < 0) first = i; else crossings++;
                last = i;
            }
        // Example: 220 periods over 22050 frames at 44100 gives 440 Hz; fewer than two crossings
        // gives 0 / 0, which is NaN.
        return crossings * (double)rate / (last - first);
    }

    [Fact]
    public void NormalizeToAPeakLevel()
    {
        var (session, _) = Apply(Made.Tone(440, 0.5, amplitude: 0.25), new NormalizeEffect(NormalizeTarget.Peak, -1));
        // A -1 dB peak is 10^(-1/20), about 0.891.
        Assert.Equal(Math.Pow(10, -1 / 20.0), Made.Peak(session.Audio.Channels[0]), 3);
    }

    [Fact]
    public void NormalizeToALoudnessReadsThatLoudnessAfter()
    {
        // Three seconds is long enough to measure; the 0.2-second test below is not.
        var (session, _) = Apply(Made.Tone(1000, 3, amplitude: 0.05), new NormalizeEffect(NormalizeTarget.Loudness, -23));
        Assert.Equal(-23, LoudnessMeter.IntegratedLoudness(session.Audio)!.Value, 1);
    }

    [Fact]
    public void NormalizeToALoudnessStopsBeforeThePeaksClip()
    {
        // 0 LUFS cannot be reached from this tone without clipping, so the gain stops at the peak
        // ceiling.
        var (session, note) = Apply(Made.Tone(1000, 3, amplitude: 0.05), new NormalizeEffect(NormalizeTarget.Loudness, 0));
        Assert.Equal(Math.Pow(10, NormalizeEffect.LoudnessPeakCeilingDb / 20), Made.Peak(session.Audio.Channels[0]), 3);
        Assert.StartsWith("Reached", note);
    }

    [Fact]
    public void NormalizeToALoudnessLeavesTooShortAPieceAsItIsAndSaysWhy()
    {
        // Too short to measure, so the audio keeps its 0.1 peak.
        var (session, note) = Apply(Made.Tone(1000, 0.2, amplitude: 0.1), new NormalizeEffect(NormalizeTarget.Loudness, -14));
        Assert.Contains("too short or too quiet", note);
        Assert.Equal(0.1f, Made.Peak(session.Audio.Channels[0]), 3);
    }

    [Fact]
    public void GainScalesAndWarnsOfClipping()
    {
        // +6 dB is about ×1.995, taking 0.6 to about 1.2, over full scale.
        var (session, note) = Apply(Made.Tone(440, 0.2, amplitude: 0.6), new GainEffect(6));
        Assert.Equal(0.6 * Math.Pow(10, 6 / 20.0), Made.Peak(session.Audio.Channels[1]), 2);
        Assert.Contains("above 0 dB", note);
    }

    [Fact]
    public void FadesRunFromSilenceAndToSilence()
    {
        // Over frames 0 to 99 the gain runs 0 to 1: frame 50 gets half, and frame 100 onward is
        // untouched.
        var fadeIn = Apply(Made.Ramp(1000), new FadeEffect(FadeDirection.In), new FrameRange(0, 100)).Session.Audio.Channels[0];
        Assert.Equal(0f, fadeIn[0]);
        Assert.Equal(99 / 1000f, fadeIn[99], 6);
        Assert.Equal(0.5f * 50 / 1000f, fadeIn[50], 3);
        Assert.Equal(500 / 1000f, fadeIn[500]);

        // A fade out keeps its first frame whole and ends at zero.
        var fadeOut = Apply(Made.Ramp(1000), new FadeEffect(FadeDirection.Out), new FrameRange(900, 100)).Session.Audio.Channels[0];
        Assert.Equal(900 / 1000f, fadeOut[900], 6);
        Assert.Equal(0f, fadeOut[999]);
    }

    [Fact]
    public void SilenceReverseInvertAndSwap()
    {
        var silenced = Apply(Made.Ramp(1000), new SilenceEffect(), new FrameRange(100, 100)).Session.Audio;
        Assert.Equal(0f, Made.Peak(silenced.Channels[0], 100, 100));
        // Silence keeps the length.
        Assert.Equal(1000, silenced.Frames);

        var reversed = Apply(Made.Ramp(1000), new ReverseEffect()).Session.Audio;
        // Reversed, frame 0 holds the original last frame, 999 / 1000.
        Assert.Equal(999 / 1000f, reversed.Channels[0][0]);

        var inverted = Apply(Made.Ramp(1000), new InvertEffect()).Session.Audio;
        Assert.Equal(-0.5f, inverted.Channels[1][500]);

        var stereo = new AudioBuffer([new float[] { 1, 1 }, new float[] { -1, -1 }], Made.Rate);
        var swapped = Apply(stereo, new SwapChannelsEffect()).Session.Audio;
        Assert.Equal(-1f, swapped.Channels[0][0]);
        Assert.Equal(1f, swapped.Channels[1][0]);

        // With three channels only the first two trade places.
        var surround = new AudioBuffer([new float[] { 1 }, new float[] { -1 }, new float[] { 0.5f }], Made.Rate);
        Assert.Equal([-1f, 1f, 0.5f], Apply(surround, new SwapChannelsEffect()).Session.Audio.Channels.Select(c => c[0]));
    }

    [Fact]
    public void MonoMixAndStereoWidthWorkOnTheSide()
    {
        var mixed = Apply(new AudioBuffer([new float[] { 1 }, new float[] { 0 }], Made.Rate), new MonoMixEffect()).Session.Audio;
        // Mono mix is the average: (1 + 0) / 2.
        Assert.Equal([0.5f, 0.5f], mixed.Channels.Select(c => c[0]));

        var (wide, note) = Apply(new AudioBuffer([new float[] { 1 }, new float[] { 0 }], Made.Rate), new StereoWidthEffect(2));
        // Mid 0.5 and side 0.5; doubling the side gives 0.5 + 1 and 0.5 - 1.
        Assert.Equal([1.5f, -0.5f], wide.Audio.Channels.Select(c => c[0]));
        Assert.Contains("Widening", note);

        var narrow = Apply(new AudioBuffer([new float[] { 1 }, new float[] { 0 }], Made.Rate), new StereoWidthEffect(0)).Session.Audio;
        // Width 0 drops the side, leaving the mid on both channels.
        Assert.Equal([0.5f, 0.5f], narrow.Channels.Select(c => c[0]));
    }

    [Fact]
    public void DcOffsetIsTakenOut()
    {
        var audio = Made.Tone(440, 0.5, amplitude: 0.3);
        // An offset of 0.2 is the 20% of full scale the note names.
        foreach (var channel in audio.Channels) for (var i = 0; i < channel.Length; i++) channel[i] += 0.2f;
        var (session, note) = Apply(audio, new DcOffsetEffect());
        Assert.Equal(0, session.Audio.Channels[0].Average(x => (double)x), 3);
        Assert.Contains("20% of full scale", note);
    }

    [Fact]
    public void TrimSilenceCutsBothEndsLeavingTenMilliseconds()
    {
        var samples = new float[Made.Rate];
        for (var i = 10_000; i < 20_000; i++) samples[i] = 0.5f;
        var trimmed = Apply(new AudioBuffer([samples], Made.Rate), new TrimSilenceEffect()).Session.Audio;
        // 10 ms at 44.1 kHz is 441 frames a side: 10000 + 882 frames remain.
        Assert.Equal(10_000 + 2 * Made.Rate / 100, trimmed.Frames);
        // The first sounding frame lands 441 frames in.
        Assert.Equal(0.5f, trimmed.Channels[0][Made.Rate / 100]);

        // An all-silent piece is left whole, with a note saying why.
        var (silent, note) = Apply(new AudioBuffer([new float[Made.Rate]], Made.Rate), new TrimSilenceEffect());
        Assert.Equal(Made.Rate, silent.Audio.Frames);
        Assert.Contains("all silence", note);
    }

    [Fact]
    public void TheEqualizerCutsItsBandAndLeavesTheRest()
    {
        var bands = new List<EqBand> { new() { Shape = FilterShape.Peak, Frequency = 1000, Q = 2, GainDb = -12 } };
        var atBand = Apply(Made.Tone(1000, 0.5), new EqualizerEffect(bands)).Session.Audio.Channels[0];
        var below = Apply(Made.Tone(100, 0.5), new EqualizerEffect(bands)).Session.Audio.Channels[0];
        // Measured from frame 5000 on; 0.5 / √2 is the RMS of a 0.5 sine, so the ratio is the gain
        // in dB.
        Assert.Equal(-12, 20 * Math.Log10(Made.Rms(atBand, 5000) / (0.5 / Math.Sqrt(2))), 0);
        // A tone at 100 Hz, well below the band, must round to 0 dB.
        Assert.Equal(0, 20 * Math.Log10(Made.Rms(below, 5000) / (0.5 / Math.Sqrt(2))), 0);
    }

    [Fact]
    public void TheCompressorTurnsLoudPartsDownByItsRatio()
    {
        var settings = new CompressorSettings { ThresholdDb = -20, Ratio = 4, KneeDb = 0, AttackMs = 1, ReleaseMs = 50 };
        // A full-scale sine peaks at 0 dB, 20 dB over, so comes out 15 dB down.
        var loud = Apply(Made.Tone(200, 1, amplitude: 1), new CompressorEffect(settings)).Session.Audio.Channels[0];
        // Only the second half is measured, once the attack has settled.
        Assert.Equal(-15, 20 * Math.Log10(Made.Peak(loud, Made.Rate / 2)), 0);
        var quiet = Apply(Made.Tone(200, 1, amplitude: 0.05), new CompressorEffect(settings)).Session.Audio.Channels[0];
        // At 0.05, about -26 dB, the tone is below the threshold and untouched.
        Assert.Equal(0.05, Made.Peak(quiet, Made.Rate / 2), 3);
    }

    [Fact]
    public void TheLimiterHoldsTheCeilingAndKeepsTheAudioInPlace()
    {
        // A -6 dB ceiling is about 0.501; the burst peaks at 0.8.
        var settings = new LimiterSettings { CeilingDb = -6, ReleaseMs = 10, TruePeak = true };
        var audio = Made.Tone(200, 1, amplitude: 0.2);
        // A burst in the middle, so there is a peak to hold down and quiet around it to leave.
        for (var i = 20_000; i < 22_000; i++) audio.Channels[0][i] *= 4;
        var limited = Apply(audio, new LimiterEffect(settings)).Session.Audio.Channels[0];
        Assert.True(Made.Peak(limited) <= Math.Pow(10, -6 / 20.0) + 1e-3);
        // Far from the burst, the sound is as it was and at the same place.
        Assert.Equal(Made.Tone(200, 1, amplitude: 0.2).Channels[0][10_000], limited[10_000], 4);
        Assert.Equal(Made.Tone(200, 1, amplitude: 0.2).Channels[0][40_000], limited[40_000], 4);
    }

    [Fact]
    public void HumRemovalFindsMainsHumAndNotchesIt()
    {
        var music = Made.Tone(1000, 2, amplitude: 0.3, channels: 1);
        var hum = Made.Tone(50, 2, amplitude: 0.1, channels: 1);
        for (var i = 0; i < music.Frames; i++) music.Channels[0][i] += hum.Channels[0][i];
        // With null, the effect finds the hum frequency itself, as its note shows.
        var (session, note) = Apply(music, new HumRemovalEffect(null));
        Assert.StartsWith("Found 50 Hz hum", note);
        var left = session.Audio.Channels[0];
        var difference = new float[left.Length];
        var tone = Made.Tone(1000, 2, amplitude: 0.3, channels: 1).Channels[0];
        for (var i = 0; i < left.Length; i++) difference[i] = left[i] - tone[i];
        // What is left over must be under a tenth of the hum's RMS: 0.1 / √2 / 10, about 0.007.
        Assert.True(Made.Rms(difference, 20_000, 40_000) < 0.1 / Math.Sqrt(2) / 10);

        // At 192 kHz the hum's lowest bins lie near the first bin of the spectrum; its harmonics tell it.
        var high = Made.Tone(1000, 2, amplitude: 0.3, channels: 1, rate: 192_000);
        foreach (var harmonic in new[] { 50, 100, 150, 200 })
        {
            var highHum = Made.Tone(harmonic, 2, amplitude: 0.05, channels: 1, rate: 192_000);
            for (var i = 0; i < high.Frames; i++) high.Channels[0][i] += highHum.Channels[0][i];
        }
        Assert.StartsWith("Found 50 Hz hum", Apply(high, new HumRemovalEffect(null)).Note);
    }

    [Fact]
    public void ClickRemovalRepairsAClick()
    {
        var audio = Made.Tone(300, 1, amplitude: 0.3, channels: 1);
        var clean = (float[])audio.Channels[0].Clone();
        // A two-sample spike half a second in.
        audio.Channels[0][22_050] = 0.95f;
        audio.Channels[0][22_051] = -0.9f;
        var (session, note) = Apply(audio, new ClickRemovalEffect(5));
        Assert.StartsWith("Repaired", note);
        Assert.Equal(clean[22_050], session.Audio.Channels[0][22_050], 1);
    }

    [Fact]
    public void NoiseReductionTakesOutTheLearnedNoise()
    {
        // A fixed seed keeps the noise the same on every run.
        var random = new Random(3);
        var noisy = Made.Tone(440, 2, amplitude: 0.3, channels: 1);
        // The first half second is noise alone; the profile is learned from it.
        for (var i = 0; i < noisy.Frames; i++) noisy.Channels[0][i] = i < Made.Rate / 2 ? 0 : noisy.Channels[0][i];
        for (var i = 0; i < noisy.Frames; i++) noisy.Channels[0][i] += (float)(0.02 * (random.NextDouble() * 2 - 1));
        var profile = NoiseProfile.Learn(noisy, new FrameRange(0, Made.Rate / 2))!;

        var noiseBefore = Made.Rms(noisy.Channels[0], 2048, 15_000);

        var reduced = Apply(noisy, new NoiseReductionEffect(profile, 20, 6)).Session.Audio.Channels[0];

        // The noise-only stretch must fall by more than 4×, about 12 dB.
        Assert.True(Made.Rms(reduced, 2048, 15_000) < noiseBefore / 4);
        // From one second on, the tone keeps its RMS of 0.3 / √2, about 0.21.
        Assert.Equal(0.3 / Math.Sqrt(2), Made.Rms(reduced, Made.Rate, Made.Rate / 2), 1);
    }

    [Fact]
    public void NoiseLearnedAtAnotherRateIsRefused()
    {
        // The profile is learned at 48 kHz and the session runs at 44.1 kHz, so the effect is
        // refused.
        var profile = NoiseProfile.Learn(Made.Tone(100, 1, channels: 1, rate: 48_000), new FrameRange(0, 20_000))!;
        var session = new EditSession(Made.Tone(100, 1, channels: 1));
        Assert.Throws<EditException>(() => session.Apply(new NoiseReductionEffect(profile, 20, 6), new FrameRange(0, 0), Quiet, CancellationToken.None));
    }

    [Fact]
    public void TempoChangesTheLengthKeepingOrMovingThePitch()
    {
        // Keeping pitch, the length is about halved (within 200 frames) and 440 Hz stays.
        var kept = Apply(Made.Tone(440, 1, channels: 1), new TempoEffect(2, keepPitch: true)).Session.Audio;
        Assert.InRange(kept.Frames, Made.Rate / 2 - 200, Made.Rate / 2 + 200);
        Assert.Equal(440, Frequency(kept.Channels[0], Made.Rate), 0);

        // Without keeping pitch, the length is exactly halved and the pitch doubles.
        var tape = Apply(Made.Tone(440, 1, channels: 1), new TempoEffect(2, keepPitch: false)).Session.Audio;
        Assert.Equal(Made.Rate / 2, tape.Frames);
        Assert.Equal(880, Frequency(tape.Channels[0], Made.Rate), 0);
    }

    [Fact]
    public void PitchMovesByTheSemitonesKeepingTheLength()
    {
        // +12 semitones is an octave: 440 to 880, same length.
        var shifted = Apply(Made.Tone(440, 1, channels: 1), new PitchEffect(12, keepSpeed: true)).Session.Audio;
        Assert.Equal(Made.Rate, shifted.Frames);
        Assert.Equal(880, Frequency(shifted.Channels[0], Made.Rate), 0);

        // A tone in the second half keeps its place: its energy stays centred at 0.75 s.
        var late = Made.Tone(440, 1, channels: 1);
        Array.Clear(late.Channels[0], 0, Made.Rate / 2);
        var moved = Apply(late, new PitchEffect(12, keepSpeed: true)).Session.Audio.Channels[0];
        // The energy-weighted mean frame, over the rate, gives the centre in seconds.
        Assert.Equal(0.75, moved.Select((v, i) => (double)v * v * i).Sum() / moved.Sum(v => (double)v * v) / Made.Rate, 3);
    }
}
