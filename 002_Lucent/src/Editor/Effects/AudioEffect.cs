using System.Globalization;

namespace Lucent.Editor.Effects;

/// <summary>
/// An operation Lucent can perform on a range of audio.
///
/// Effects take an <see cref="AudioBuffer"/> and return one: the clip tool cuts the selection out,
/// hands it here, and puts the result back. <see cref="AudioBuffer.Frames"/> may differ from the input.
/// </summary>
public interface IAudioEffect
{
    /// <summary>What the operation did, as it appears in Edit → History.</summary>
    string Description { get; }

    /// <summary>
    /// Effects may change the input's samples in place and return it, or return a new buffer;
    /// callers should use the returned buffer.
    /// </summary>
    AudioBuffer Process(AudioBuffer input, EffectContext context);

    /// <summary>How the finished effect sounds, for the menus and tool labels that show more than its
    /// plain name. Effects with no extra settings leave it unchanged.</summary>
    public string? Details => null;
}

/// <summary>Gives an effect a progress reporter and a way to be cancelled.</summary>
public sealed class EffectContext(IProgress<double>? progress, CancellationToken cancellation)
{
    /// <summary>Fraction in [0, 1]. Throws if the user cancelled, so effects can call Report in loops and stop.</summary>
    public void Report(double fraction)
    {
        // The check runs before reporting, so an effect that reports progress in its loops is
        // stopped at its next report.
        Cancellation.ThrowIfCancellationRequested();
        // Values outside [0, 1] are clamped rather than rejected, so small overshoots from
        // rounding are harmless.
        progress?.Report(Math.Clamp(fraction, 0, 1));
    }

    public CancellationToken Cancellation { get; } = cancellation;

    /// <summary>Something an effect wants to show once it has finished, e.g. how much it reduced the gain.</summary>
    public string? Note { get; set; }
}

/// <summary>
/// Scales the selection to reach a target level.
///
/// The target is an integrated loudness in LUFS or a plain peak level in dB. The gain is one
/// constant applied to the whole selection, so it changes neither the dynamics nor the balance
/// between one sound and the next. For loudness it stops early when a louder spot would clip.
/// </summary>
public sealed class NormalizeEffect(NormalizeTarget target, double level) : IAudioEffect
{
    /// <summary>The loudest peak a loudness normalize leaves, a dB below clipping.</summary>
    public const double LoudnessPeakCeilingDb = -1.0;

    public NormalizeTarget Target { get; } = target;
    public double Level { get; } = level;

    public string Description => Target == NormalizeTarget.Peak
        ? "Normalize to " + Format(Level) + " dB"
        : "Normalize to " + Format(Level) + " LUFS";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        float peak = input.Peak(0, input.Frames);
        // Silence is checked first because the log of a zero peak is negative infinity, which
        // would make the gain undefined.
        if (peak <= 0)
        {
            context.Note = "That part is silent, so there was nothing to normalize.";
            return input;
        }

        double gainDb;
        if (Target == NormalizeTarget.Peak)
        {
            // For example, a peak of 0.5 (about -6 dB) and a target of -1 dB give a gain of about
            // +5 dB.
            gainDb = Level - ToDb(peak);
        }
        else
        {
            // Loudness measurement reports the first half of the progress, and Scale reports up to
            // 1 afterwards.
            var loudness = Dsp.LoudnessMeter.IntegratedLoudness(input, f => context.Report(f * 0.5));
            if (loudness == null)
            {
                context.Note = "That part is too short or too quiet to measure its loudness. Select at least half a second of music.";
                return input;
            }
            gainDb = Level - loudness.Value;

            // Headroom: raising the loudness raises the peaks just as much, so the gain stops
            // where the loudest peak would reach the ceiling.
            double peakCeiling = LoudnessPeakCeilingDb - ToDb(peak);
            // Only a boost is capped. When the gain already leaves the peak below the ceiling it
            // is kept, so turning a sound down is never limited.
            if (gainDb > peakCeiling)
            {
                gainDb = peakCeiling;
                context.Note = "Reached " + Format(loudness.Value + gainDb) + " LUFS: any louder and the peaks would clip.";
            }
        }

        // 10^(dB/20) converts decibels to an amplitude factor; for example, -6 dB gives about 0.5.
        GainEffect.Scale(input, (float)Math.Pow(10, gainDb / 20), context);
        return input;
    }

    private static double ToDb(double amplitude) => 20 * Math.Log10(amplitude);
    private static string Format(double value) => value.ToString("0.#", CultureInfo.CurrentCulture);
}

/// <summary>
/// Shifts pitch in semitones. When the speed is kept, the length comes back to what it was, so a
/// clip stays aligned with the audio beside it; otherwise pitch and speed change together.
/// </summary>
public sealed class PitchEffect : IAudioEffect
{
    public const double MaxSemitones = 12;

    public PitchEffect(double semitones, bool keepSpeed)
    {
        // Values outside ±12 are clamped without an error, and Description shows the clamped
        // value.
        Semitones = Math.Clamp(semitones, -MaxSemitones, MaxSemitones);
        KeepSpeed = keepSpeed;
    }

    public double Semitones { get; }
    public bool KeepSpeed { get; }

    public string Description => KeepSpeed
        ? "Pitch " + Signed(Semitones) + " semitones"
        : "Pitch and speed " + Signed(Semitones) + " semitones";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        // Near-zero shifts return the input untouched, with no resampling cost or rounding.
        if (Math.Abs(Semitones) < 0.001) return input;

        if (!KeepSpeed)
        {
            // Read the source at a different rate: frequency and speed move together.
            double ratio = Math.Pow(2, Semitones / 12.0);
            return Dsp.Resampler.Resample(input, ratio, input.SampleRate, null, context.Report, context.Cancellation);
        }
        return Dsp.PitchShifter.Shift(input, Semitones, context.Report, context.Cancellation);
    }

    private static string Signed(double semitones) => semitones.ToString("+0.#;-0.#;0", CultureInfo.CurrentCulture);
}

/// <summary>
/// Multiplies the selection by a fixed gain. Peaks pushed past 0 dB are not clamped here; the
/// effect leaves a note instead, so the user can undo and pick a smaller boost.
/// </summary>
public sealed class GainEffect(double decibels) : IAudioEffect
{
    public double Decibels { get; } = decibels;

    public string Description => "Volume " + Decibels.ToString("+0.#;-0.#;0", CultureInfo.CurrentCulture) + " dB";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        float factor = (float)Math.Pow(10, Decibels / 20.0);
        Scale(input, factor, context);
        // The peak is measured after scaling, so the note refers to the result the user hears.
        if (input.Peak(0, input.Frames) > 1f)
            context.Note = "Some peaks are now above 0 dB and will be clipped when saved. Undo and pick a smaller boost to avoid that.";
        return input;
    }

    internal static void Scale(AudioBuffer audio, float factor, EffectContext context)
    {
        for (int c = 0; c < audio.ChannelCount; c++)
        {
            var channel = audio.Channels[c];
            for (int i = 0; i < channel.Length; i++) channel[i] *= factor;
            // Progress moves only after a whole channel, in steps of 1/ChannelCount.
            context.Report((c + 1.0) / audio.ChannelCount);
        }
    }
}

/// <summary>Ramps the selection from silence to full level, or from full level to silence.</summary>
public sealed class FadeEffect(FadeDirection direction) : IAudioEffect
{
    public FadeDirection Direction { get; } = direction;

    public string Description => Direction == FadeDirection.In ? "Fade in" : "Fade out";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        int n = input.Frames;
        // The ramp divides by n - 1, so fewer than two frames would divide by zero; those buffers
        // come back unchanged.
        if (n < 2) return input;

        var ramp = new float[n];
        for (int i = 0; i < n; i++)
        {
            // A raised cosine: 0 at one end, 1 at the other, and without the slope change a
            // straight line would leave at its corner.
            double t = (double)i / (n - 1);
            double up = 0.5 - 0.5 * Math.Cos(Math.PI * t);
            ramp[i] = (float)(Direction == FadeDirection.In ? up : 1 - up);
        }

        for (int c = 0; c < input.ChannelCount; c++)
        {
            var channel = input.Channels[c];
            for (int i = 0; i < n; i++) channel[i] *= ramp[i];
            context.Report((c + 1.0) / input.ChannelCount);
        }
        return input;
    }
}

/// <summary>Replaces the selection with silence of the same length.</summary>
public sealed class SilenceEffect : IAudioEffect
{
    public string Description => "Silence";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        // This clears the buffer in place, so the length and channel count stay the same.
        foreach (var channel in input.Channels) Array.Clear(channel);
        return input;
    }
}

/// <summary>Plays the selection backwards. The selection's length is unchanged.</summary>
public sealed class ReverseEffect : IAudioEffect
{
    public string Description => "Reverse";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        foreach (var channel in input.Channels) Array.Reverse(channel);
        return input;
    }
}

/// <summary>
/// Lucent's parametric equalizer: any number of bands, each a bell, shelf or cut of its own.
/// The chain runs every band, so several can work the same frequency at the same time.
/// <para/>
/// Offline, <see cref="Process"/> streams the selection through the same equalizer the live
/// effects use.
/// </summary>
public sealed class EqualizerEffect : IAudioEffect
{
    /// <summary>
    /// The bands are cloned, so later edits to the caller's list don't change an effect already in
    /// the history.
    /// </summary>
    public EqualizerEffect(IReadOnlyList<Dsp.EqBand> bands) => Bands = Dsp.EqBand.CloneAll(bands);

    public IReadOnlyList<Dsp.EqBand> Bands { get; }

    public string Description => "Equalizer";

    public AudioBuffer Process(AudioBuffer input, EffectContext context) =>
        Dsp.StreamRender.Run(input, new Dsp.ParametricEq(Bands, input.ChannelCount, input.SampleRate),
            context.Report, context.Cancellation);
}

/// <summary>
/// A compressor, run offline over the selection with a copy of the given settings.
/// </summary>
public sealed class CompressorEffect : IAudioEffect
{
    /// <summary>
    /// Copying the settings keeps the history entry as it was if the settings are changed later.
    /// </summary>
    public CompressorEffect(Dsp.CompressorSettings settings) => Settings = settings.Clone();

    public Dsp.CompressorSettings Settings { get; }

    public string Description =>
        "Compress " + Settings.Ratio.ToString("0.#", CultureInfo.CurrentCulture) + ":1 at " +
        Settings.ThresholdDb.ToString("0", CultureInfo.CurrentCulture) + " dB";

    public AudioBuffer Process(AudioBuffer input, EffectContext context) =>
        Dsp.StreamRender.Run(input, new Dsp.Compressor(Settings, input.SampleRate),
            context.Report, context.Cancellation);
}

/// <summary>
/// A brickwall limiter, run offline over the selection with a copy of the given settings.
/// </summary>
public sealed class LimiterEffect : IAudioEffect
{
    public LimiterEffect(Dsp.LimiterSettings settings) => Settings = settings.Clone();

    public Dsp.LimiterSettings Settings { get; }

    public string Description
    {
        get
        {
            string label = Settings.CeilingDb.ToString("0.0", CultureInfo.CurrentCulture)
                + (Settings.TruePeak ? " dBTP" : " dB");
            return Settings.InputGainDb > 0.05
                ? "Limit to " + label + ", +" + Settings.InputGainDb.ToString("0.0", CultureInfo.CurrentCulture) + " dB louder"
                : "Limit to " + label;
        }
    }

    public AudioBuffer Process(AudioBuffer input, EffectContext context) =>
        Dsp.StreamRender.Run(input, new Dsp.Limiter(Settings, input.ChannelCount, input.SampleRate),
            context.Report, context.Cancellation);
}

/// <summary>
/// Cuts mains hum out by notching the mains frequency and its harmonics.
///
/// Done zero-phase (<see cref="Dsp.Biquad.ZeroPhase"/>), so the notches don't smear the sound in
/// time. With the frequency left on auto, the hum is looked for first; if it isn't found, nothing
/// is touched.
/// </summary>
public sealed class HumRemovalEffect(double? frequency) : IAudioEffect
{
    /// <summary>The mains frequency, or null to look for it.</summary>
    public double? Frequency { get; } = frequency;

    /// <summary>How many harmonics to notch. Mains hum's energy is almost all within the first few.</summary>
    public const int Harmonics = 8;

    public string Description => Frequency is { } f ? $"Remove {f:0} Hz hum" : "Remove hum";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        double? baseHz = Frequency ?? Dsp.AudioAnalysis.DetectHum(input, new FrameRange(0, input.Frames));
        if (baseHz is not { } f0)
        {
            context.Note = "No mains hum stood out, so nothing was changed. If you can hear hum, choose 50 Hz or 60 Hz yourself.";
            return input;
        }

        var notches = Enumerable.Range(1, Harmonics)
            .Select(k => f0 * k)
            .Where(f => f < input.SampleRate * 0.45)   // a notch near Nyquist pulls in real content
            .ToList();

        int rate = input.SampleRate;
        for (int c = 0; c < input.ChannelCount; c++)
        {
            foreach (double f in notches)
                Dsp.Biquad.ZeroPhase(input.Channels[c],
                    () => new Dsp.Biquad(Dsp.FilterShape.Notch, f, f / 2, 0, input.SampleRate), rate);
            context.Report((c + 1.0) / input.ChannelCount);
        }
        if (Frequency is null)
            context.Note = $"Found {f0:0} Hz hum and took it out, with {notches.Count - 1} of its harmonics.";
        return input;
    }
}

/// <summary>Detects clicks and crackle and interpolates across them.</summary>
public sealed class ClickRemovalEffect(double sensitivity) : IAudioEffect
{
    public double Sensitivity { get; } = sensitivity;

    public string Description => "Remove clicks";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        int total = 0;
        for (int c = 0; c < input.ChannelCount; c++)
        {
            // A copy of the loop variable is kept for the progress callback.
            int channel = c;
            total += Dsp.ClickRepair.Repair(input.Channels[c], input.SampleRate, Sensitivity,
                f => context.Report((channel + f) / input.ChannelCount), context.Cancellation);
        }
        context.Note = total == 0
            ? "No clicks were found. A higher sensitivity finds quieter ones."
            : $"Repaired {total} click{(total == 1 ? "" : "s")}. Ctrl+Z undoes it if it touched the music.";
        return input;
    }
}

/// <summary>
/// Removes the DC offset - a constant lean off zero.
///
/// An offset eats headroom on every loud passage and makes peak normalisation less useful.
/// It's one subtraction per sample, so there's never a reason to keep it.
/// </summary>
public sealed class DcOffsetEffect : IAudioEffect
{
    public string Description => "Remove DC offset";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        double worst = 0;
        foreach (var channel in input.Channels)
        {
            double sum = 0;
            foreach (var x in channel) sum += x;
            // Math.Max avoids dividing by zero on an empty channel, which gives an offset of 0.
            float offset = (float)(sum / Math.Max(1, channel.Length));
            worst = Math.Max(worst, Math.Abs(offset));
            for (int i = 0; i < channel.Length; i++) channel[i] -= offset;
        }
        // The note reports the largest offset among the channels, as a percentage of full scale.
        context.Note = $"The offset was {worst * 100:0.###}% of full scale; it's now centred.";
        return input;
    }
}

/// <summary>
/// Reduces a fixed kind of background noise, using the fingerprint of the hiss or hum learnt from
/// a part of the recording that was only that. <see cref="Profile"/> is the fingerprint.
/// </summary>
public sealed class NoiseReductionEffect(Dsp.NoiseProfile profile, double reductionDb, double sensitivityDb) : IAudioEffect
{
    public Dsp.NoiseProfile Profile { get; } = profile;
    public double ReductionDb { get; } = reductionDb;
    public double SensitivityDb { get; } = sensitivityDb;

    public string Description => $"Reduce noise by {ReductionDb:0} dB";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        // The profile's magnitudes only match audio at the rate they were learned at; an empty
        // profile is rejected by the same check.
        if (Profile.SampleRate != input.SampleRate || Profile.Magnitudes.Length == 0)
            throw new EditException("The noise was learned from audio with a different sample rate. Learn it again from this sound.");
        return Dsp.NoiseReducer.Process(input, Profile, ReductionDb, SensitivityDb,
            context.Report, context.Cancellation);
    }
}

/// <summary>Swaps the left and right channels, leaving the sound otherwise identical.</summary>
public sealed class SwapChannelsEffect : IAudioEffect
{
    public string Description => "Swap left and right";

    public AudioBuffer Process(AudioBuffer input, EffectContext context) =>
        input.ChannelCount < 2 ? input : new AudioBuffer([input.Channels[1], input.Channels[0], .. input.Channels.Skip(2)], input.SampleRate);
}

/// <summary>Turns a stereo take into mono by averaging the two channels into both. With fewer than two channels, nothing changes.</summary>
public sealed class MonoMixEffect : IAudioEffect
{
    public string Description => "Mix to mono";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        if (input.ChannelCount < 2) return input;

        // The average of two equal signals is the signal itself, so a take that's already
        // mono comes through unchanged - only a true stereo recording loses anything.
        var left = input.Channels[0];
        var right = input.Channels[1];
        // Channels after the first two are left as they are.
        for (int i = 0; i < left.Length; i++)
        {
            float mid = (left[i] + right[i]) * 0.5f;
            left[i] = mid;
            right[i] = mid;
        }
        return input;
    }
}

/// <summary>Flips the sign of every sample. Inaudible on its own - it only matters against another track (phase alignment) - but it's the right tool when one channel was recorded upside down.</summary>
public sealed class InvertEffect : IAudioEffect
{
    public string Description => "Invert polarity";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        foreach (var channel in input.Channels)
            for (int i = 0; i < channel.Length; i++) channel[i] = -channel[i];
        return input;
    }
}

/// <summary>
/// Scales the difference between the two channels: 0% is mono (both channels become the average of the pair), 100% is unchanged, and above 100% widens - pushing the left and right each
/// away from that average, which can clip if done too far. Anything with fewer than two channels is returned unchanged.
/// </summary>
public sealed class StereoWidthEffect : IAudioEffect
{
    public StereoWidthEffect(double width) => Width = Math.Clamp(width, 0.0, 2.0);

    /// <summary>0..2: 0 = mono, 1 = as recorded, 2 = pushed wide.</summary>
    public double Width { get; }

    public string Description => $"Stereo width {Width * 100:0}%";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        if (input.ChannelCount < 2) return input;

        // Keeping the middle and scaling the side by the width is the same arithmetic a
        // mid/side encoder uses.
        var left = input.Channels[0];
        var right = input.Channels[1];
        float w = (float)Width;
        for (int i = 0; i < left.Length; i++)
        {
            float mid = (left[i] + right[i]) * 0.5f;
            // Width 0 zeroes the side (mono), 1 leaves L and R exactly, and 2 doubles the side.
            // For example, L 1 and R 0 at width 2 give L 1.5 and R -0.5.
            float side = (left[i] - right[i]) * 0.5f * w;
            left[i] = mid + side;
            right[i] = mid - side;
        }

        // Going wider is the only setting that can clip from its own work, so say so when it does.
        if (Width > 1 && input.Peak(0, input.Frames) > 1f)
            context.Note = "Widening pushed some peaks above 0 dB. Normalize or the limiter will bring them back.";
        return input;
    }
}

/// <summary>
/// Speeds the audio up or slows it down by a factor. <see cref="KeepPitch"/> chooses between keeping
/// the sound's pitch while the duration changes (see <see cref="Dsp.PitchShifter.TimeStretch"/>)
/// and the plain tape-speed change, which costs little but changes the pitch in proportion.
/// </summary>
public sealed class TempoEffect : IAudioEffect
{
    public const double MinSpeed = 0.5;
    public const double MaxSpeed = 2.0;

    public TempoEffect(double speed, bool keepPitch)
    {
        // Speeds outside 0.5 to 2 are clamped, not rejected, and Description shows the clamped
        // speed.
        Speed = Math.Clamp(speed, MinSpeed, MaxSpeed);
        KeepPitch = keepPitch;
    }

    /// <summary>1.0 = unchanged, 2.0 = twice as fast (half as long).</summary>
    public double Speed { get; }

    /// <summary>True: keep the pitch, change only the duration. False: change both, by the same amount.</summary>
    public bool KeepPitch { get; }

    public string Description => KeepPitch
        ? $"Tempo {Speed * 100:0}%"
        : $"Speed {Speed * 100:0}%";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        // Speeds within 0.05% of normal are left alone; the description still shows the value the
        // user chose.
        if (Math.Abs(Speed - 1) < 0.0005) return input;
        if (!KeepPitch)
        {
            // Reading the same samples out faster or slower is what a higher or lower tape speed
            // does: the pitch shifts by the same factor as the duration.
            return Dsp.Resampler.Resample(input, Speed, input.SampleRate, null, context.Report, context.Cancellation);
        }
        // Time-stretched by 1/Speed, so the output is 1/Speed as long at the same pitch.
        return Dsp.PitchShifter.TimeStretch(input, 1.0 / Speed, context.Report, context.Cancellation);
    }
}
