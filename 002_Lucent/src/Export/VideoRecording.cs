using Lucent.Audio;
using Lucent.Visualizer;

namespace Lucent.Export;

public sealed record VideoRecordingOptions
{
    public required string TrackPath { get; init; }
    public required string OutputPath { get; init; }
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int FrameRate { get; init; } = 60;
    public VideoQuality Quality { get; init; } = VideoQuality.High;

    /// <summary>Export only this segment of the track instead of all of it.</summary>
    public TimeSpan From { get; init; }

    /// <summary>Where the segment ends; null means the end of the track.</summary>
    public TimeSpan? To { get; init; }

    public required IReadOnlyList<PresetSource> Presets { get; init; }
    public int PresetIndex { get; init; }
    public bool Auto { get; init; }
    public IReadOnlyCollection<int> AutoChoices { get; init; }
        = Array.Empty<int>();
    public float AutoCycleSeconds { get; init; } = 25f;
    public float TransitionSeconds { get; init; } = 3f;
    public bool MorphTransitionsOnly { get; init; }
    public float Detail { get; init; } = 1f;
    public float BloomStrength { get; init; } = 1f;
    public int TargetPixels { get; init; }
    public BeatMap? Beats { get; init; }

    /// <summary>
    /// Bits per second from a bits-per-pixel-per-frame budget, clamped to
    /// 4–160 Mbit/s. These are real-time-player settings rather than archival
    /// ceilings: 4K60 at the High setting is about 100 Mbit/s.
    /// </summary>
    public int VideoBitrate
    {
        get
        {
            // Any quality other than Good or High, including Best, uses 0.30.
            double bitsPerPixel = Quality switch
            {
                VideoQuality.Good => 0.12,
                VideoQuality.High => 0.20,
                _ => 0.30
            };
            // Example: 1920×1080×60×0.20 ≈ 24.9 Mbit/s; 3840×2160×60×0.20 ≈ 99.5 Mbit/s. The
            // multiplication is done in double so large sizes cannot overflow int before the
            // clamp.
            return (int)Math.Clamp((double)Width * Height * FrameRate * bitsPerPixel,
                4_000_000, 160_000_000);
        }
    }

    public int AudioBitrate => 192_000;
}

/// <summary>
/// Fraction is presumably 0–1, but the code does not check it.
/// </summary>
public sealed record VideoRecordingProgress(string Stage, double Fraction, double Speed);

public sealed record VideoRecordingResult(
    string? Path,
    TimeSpan Length,
    TimeSpan TimeTaken,
    string? Note);
