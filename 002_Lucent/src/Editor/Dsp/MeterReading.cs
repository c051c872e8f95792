namespace Lucent.Editor.Dsp;

/// <summary>What the level meters show for the moment you ask about.</summary>
public sealed record MeterReading(double[] Peaks, double TruePeak, double? Momentary, double? ShortTerm, double? Integrated);
