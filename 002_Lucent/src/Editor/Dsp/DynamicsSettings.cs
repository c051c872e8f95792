namespace Lucent.Editor.Dsp;

/// <summary>A compressor's controls.</summary>
public sealed class CompressorSettings
{
    public double ThresholdDb { get; set; } = -18;
    public double Ratio { get; set; } = 3;
    public double AttackMs { get; set; } = 10;
    public double ReleaseMs { get; set; } = 150;
    public double KneeDb { get; set; } = 6;
    public double MakeupDb { get; set; }

    /// <summary>
    /// A shallow copy is a full copy here, since every field is a value type.
    /// </summary>
    public CompressorSettings Clone() => (CompressorSettings)MemberwiseClone();
}

/// <summary>A limiter's controls: a ceiling, a release, an input gain and whether true peaks count.</summary>
public sealed class LimiterSettings
{
    public double CeilingDb { get; set; } = -1;
    public double ReleaseMs { get; set; } = 80;
    public double InputGainDb { get; set; }
    public bool TruePeak { get; set; } = true;

    /// <summary>
    /// Shallow copy; every field is a value type.
    /// </summary>
    public LimiterSettings Clone() => (LimiterSettings)MemberwiseClone();
}
