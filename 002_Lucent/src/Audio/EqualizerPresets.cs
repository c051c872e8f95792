/*
 * Defines the built-in equalizer presets as named curves given by a few frequency and gain points.
 * Each preset wraps an EqualizerCurve, which drops points at zero or negative frequency, sorts the
 * rest, and interpolates smoothly between them, so one preset can be sampled at any band layout's
 * centres. Find looks a preset up by name, ignoring case, and returns null when nothing matches.
 */
namespace Lucent.Audio;

/// <summary>A named equalizer curve.</summary>
public sealed record EqualizerPreset(string Name, EqualizerCurve Curve)
{
    /// <summary>
    /// Lets a preset be written as plain (Hertz, GainDb) tuples, each turned into an
    /// EqualizerPoint. With no tuples at all, the curve has no points and GainAt returns 0 dB
    /// everywhere.
    /// </summary>
    public EqualizerPreset(string name, params (double Hertz, double GainDb)[] points)
        : this(name, new EqualizerCurve(points.Select(point => new EqualizerPoint(point.Hertz, point.GainDb)))) { }
}

/// <summary>
/// The presets, as the points a listener designs them by. Each is a mild curve that any
/// band layout samples at its own centres.
/// </summary>
/// <remarks>
/// Points are kept a third of an octave or more apart.
/// </remarks>
public static class EqualizerPresets
{
    /// <summary>
    /// Flat is one point, 1000 Hz at 0 dB. GainAt holds a one-point curve at that point's gain, so
    /// it is 0 dB at every frequency.
    /// </summary>
    public const string FlatName = "Flat";

    /// <summary>
    /// Gains here stay within ±8 dB, and Sample later rounds them to half a decibel and clamps them
    /// to Equalizer.MaxGainDb. Find returns the first name that matches, so names must stay
    /// distinct when case is ignored.
    /// </summary>
    public static readonly IReadOnlyList<EqualizerPreset> BuiltIn =
    [
        new EqualizerPreset(FlatName, (1000, 0)),
        new EqualizerPreset("Bass Boost",
            (30, 7), (80, 6.5), (200, 3.5), (500, 0.5), (1000, 0)),
        new EqualizerPreset("Bass & Treble",
            (30, 6), (100, 5), (300, 1), (1000, -1), (3000, 1), (8000, 5), (16000, 6)),
        new EqualizerPreset("Treble Boost",
            (1000, 0), (3000, 2), (6000, 5), (12000, 7), (16000, 7.5)),
        new EqualizerPreset("Vocal",
            (30, -3), (100, -2), (300, 0), (1000, 2.5), (2500, 4), (5000, 3), (10000, 0), (16000, -1)),
        new EqualizerPreset("Rock",
            (30, 5), (80, 4), (250, -1), (800, -2), (2000, 1), (5000, 4), (12000, 5), (16000, 5)),
        new EqualizerPreset("Pop",
            (30, -1), (80, 1), (250, 3), (1000, 4), (3000, 2), (8000, 0), (16000, -1)),
        new EqualizerPreset("Dance/Electronic",
            (30, 7), (60, 6), (150, 2), (500, -1), (1500, 0), (5000, 3), (10000, 5), (16000, 4)),
        new EqualizerPreset("Hip-Hop",
            (30, 7), (70, 6), (150, 3), (400, -1), (1000, 0), (3000, 1), (8000, 2), (16000, 1)),
        new EqualizerPreset("Jazz",
            (30, 3), (100, 2), (300, 0.5), (1000, -1), (3000, 1), (8000, 3), (16000, 3.5)),
        new EqualizerPreset("Classical",
            (30, 2.5), (150, 1), (500, 0), (3000, 0), (8000, 2), (16000, 3)),
        new EqualizerPreset("Acoustic",
            (30, 2), (120, 3), (400, 1), (1000, 0), (3000, 2), (8000, 3), (16000, 2)),
        new EqualizerPreset("Loudness",
            (30, 7), (80, 5), (250, 1), (1000, 0), (4000, 1), (10000, 4), (16000, 5)),
        new EqualizerPreset("Late Night (soft)",
            (30, -6), (100, -4), (300, -1), (1000, 1), (3000, 1.5), (8000, -2), (16000, -4)),
        new EqualizerPreset("Small Speakers",
            (30, -8), (60, -5), (120, 3), (250, 4), (600, 1), (2000, 0), (5000, 2), (12000, 3), (16000, 2)),
    ];

    /// <summary>Finds a preset by name, ignoring case.</summary>
    public static EqualizerPreset? Find(string name) =>
        BuiltIn.FirstOrDefault(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));
}
