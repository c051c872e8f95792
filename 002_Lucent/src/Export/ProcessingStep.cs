using System.Globalization;
using System.Text.Json.Serialization;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Editor.Effects;

namespace Lucent.Export;

/// <summary>
/// One step of an export's own processing chain: one of the editor's effects with
/// the one value that effect asks for, so a recipe is a list of kind-and-value
/// steps, such as "Fade in over 3 s" or "Normalize to -14 LUFS".
/// </summary>
public sealed class ProcessingStep
{
    /// <summary> The step's effect family. </summary>
    public ProcessingKind Kind { get; set; }

    /// <summary>
    /// The family's one value: the target (dBFS for the peak one, LUFS for the
    /// loudness one), the limiter's ceiling in dBTP, the gain in dB, the hum's
    /// frequency in Hz (0 finds it), the fade's length in seconds, ignored by the rest.
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// The equalizer's bands, for the family that has them. Null uses the
    /// equalizer's default bands.
    /// </summary>
    public List<EqBand>? Bands { get; set; } = null;

    /// <summary>
    /// The compressor's settings, for the family that has them. Null uses the
    /// compressor's default settings.
    /// </summary>
    public CompressorSettings? Compressor { get; set; } = null;

    /// <summary> The step as one line of text. </summary>
    [JsonIgnore]
    public string Description => Kind switch
    {
        ProcessingKind.NormalizePeak => "Normalize peaks to " + Number(Value) + " dB",
        ProcessingKind.NormalizeLoudness => "Normalize loudness to " + Number(Value) + " LUFS",
        ProcessingKind.Limit => "Limit to " + Number(Value) + " dBTP",
        ProcessingKind.Volume => "Volume " + Value.ToString("+0.#;-0.#;0", CultureInfo.CurrentCulture) + " dB",
        ProcessingKind.Equalizer => "Equalizer (the editor's settings)",
        ProcessingKind.Compress => Compressor is { } c ? $"Compress {Number(c.Ratio)}:1 at {Number(c.ThresholdDb)} dB" : "Compress",
        ProcessingKind.RemoveDcOffset => "Remove DC offset",
        ProcessingKind.RemoveHum => Value > 0 ? $"Remove {Value:0} Hz hum" : "Remove hum (find 50 or 60 Hz)",
        ProcessingKind.RemoveClicks => "Remove clicks",
        ProcessingKind.TrimSilence => "Trim silence from the start and end",
        ProcessingKind.FadeIn => "Fade in over " + Number(Value) + " s",
        ProcessingKind.FadeOut => "Fade out over " + Number(Value) + " s",
        _ => "Mix to mono",
    };

    /// <summary>
    /// This step as one effect instance, with the region it touches: an empty
    /// range for the whole of the audio, and for a fade its region at the start
    /// or the end.
    /// </summary>
    public (IAudioEffect Effect, FrameRange Region) ToEffect(int frames, int sampleRate)
    {
        // An empty range means the whole audio.
        FrameRange All() => new(0, 0);

        // A fade's length is turned into frames and kept within 0..frames. For example, 3 s at
        // 48000 Hz is 144000, which is cut down to the clip length if the clip is shorter.
        int Seconds() => (int)Math.Min(frames, Math.Max(0.0, Value) * sampleRate);

        return Kind switch
        {
            ProcessingKind.NormalizePeak => (new NormalizeEffect(NormalizeTarget.Peak, Value), All()),
            ProcessingKind.NormalizeLoudness => (new NormalizeEffect(NormalizeTarget.Loudness, Value), All()),
            ProcessingKind.Limit => (new LimiterEffect(new LimiterSettings { CeilingDb = Value }), All()),
            ProcessingKind.Volume => (new GainEffect(Value), All()),
            ProcessingKind.Equalizer => (new EqualizerEffect(Bands ?? EqBand.Defaults()), All()),
            ProcessingKind.Compress => (new CompressorEffect(Compressor ?? new CompressorSettings()), All()),
            ProcessingKind.RemoveDcOffset => (new DcOffsetEffect(), All()),
            ProcessingKind.RemoveHum => (new HumRemovalEffect(Value > 0 ? Value : null), All()),
            ProcessingKind.RemoveClicks => (new ClickRemovalEffect(5.0), All()),
            ProcessingKind.TrimSilence => (new TrimSilenceEffect(-60.0), All()),
            ProcessingKind.FadeIn => (new FadeEffect(FadeDirection.In), new(0, Seconds())),
            ProcessingKind.FadeOut => (new FadeEffect(FadeDirection.Out), new(frames - Seconds(), Seconds())),
            _ => (new MonoMixEffect(), All()),
        };
    }

    /// <summary>
    /// The defaults match Description's units: -1 dB peak, -14 LUFS, a -1 dBTP ceiling, -3 dB of
    /// volume, and fades of 2 s and 3 s. Other families store 0.
    /// </summary>
    public static ProcessingStep Create(ProcessingKind kind) => new()
    {
        Kind = kind,
        Value = kind switch
        {
            ProcessingKind.NormalizePeak => -1,
            ProcessingKind.NormalizeLoudness => -14,
            ProcessingKind.Limit => -1,
            ProcessingKind.Volume => -3,
            ProcessingKind.FadeIn => 2,
            ProcessingKind.FadeOut => 3,
            _ => 0
        }
    };

    public ProcessingStep Clone() => new()
    {
        Kind = Kind,
        Value = Value,
        // Its own copies: a preset is applied and re-edited, and sharing the
        // editor's, the saved presets', or one preset's stored step object across
        // those would let an edit bleed into the others.
        Bands = Bands is null ? null : EqBand.CloneAll(Bands),
        Compressor = Compressor?.Clone(),
    };

    private static string Number(double value)
        => value.ToString("0.#", CultureInfo.CurrentCulture);
}
