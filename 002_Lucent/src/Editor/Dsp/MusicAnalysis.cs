using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lucent.Editor.Dsp;

/// <summary>
/// What the music in a sound is doing over time: where its beat falls, and what key it is in.
/// Kept separate because the two want different eyes on the same track -- bars and half bars don't
/// flicker from frame to frame, but whether it is in D minor or in F does, between verses
/// especially, so the key is answered for an extent of the track instead of for every bar.
/// </summary>
public sealed record MusicAnalysis(BeatGrid? Grid, MusicalKey? Key, SpectralFrames Frames)
{
    /// <summary>
    /// Everything at once, for callers that can wait for all of it.
    /// </summary>
    public static MusicAnalysis Analyze(AudioBuffer audio, CancellationToken cancel = default, int cores = -1)
    {
        // The frames are measured once and the key is read from all of them, while the beat grid
        // reads the audio itself.
        var frames = SpectralFrames.Measure(audio, cancel, cores);
        var key = KeyDetector.Analyze(frames, 0, int.MaxValue);
        // Key detection takes no token, so a cancel that arrives during it is caught here, before
        // the beat analysis starts.
        cancel.ThrowIfCancellationRequested();
        return new MusicAnalysis(BeatGrid.Analyze(audio, cancel), key, frames);
    }

    /// <summary>What the track reads as, in a sentence.</summary>
    public string? Summary
    {
        get
        {
            var parts = new List<string>();
            if (Grid is { } grid) parts.Add(grid.TempoText);
            if (Key is { } key) parts.Add(key.IsSure ? key.ToString() : $"probably {key}");
            // Null rather than an empty string when neither a grid nor a key was found.
            return parts.Count == 0 ? null : string.Join("  ·  ", parts);
        }
    }

    /// <summary>Nothing found: no beat and no key, over the spectrum of silence.</summary>
    public static MusicAnalysis Nothing { get; } = new(null, null, SpectralFrames.Measure(AudioBuffer.Silent(1, 0, 44_100)));
}
