namespace Lucent.Editor.Stems;

/// <summary>
/// A one-entry memory of the last split: applying "remove vocals" and then "remove drums" to
/// the same stretch of music would otherwise do the whole separation twice, and people try
/// both. Keyed on a hash of every sample together with the rate and sizes, not the selection —
/// the same bits split the same way wherever you are.
/// </summary>
public static class StemCache
{
    static readonly object Gate = new();
    /// <summary>
    /// A single entry: each new split replaces the last one, so only the most recent track is kept.
    /// </summary>
    static (ulong Fingerprint, int Frames, int Rate, int Channels, StemSet Stems)? _last;

    public static StemSet Split(AudioBuffer audio, Action<double>? progress, CancellationToken cancellation)
    {
        // Hashed outside the lock so a long track doesn't hold up other callers while every sample
        // is read.
        var fingerprint = Fingerprint(audio);

        lock (Gate)
        {
            // Frames, rate and channel count are compared as well, so silences of different
            // lengths, which hash alike, don't share an entry.
            if (_last is { } last &&
                last.Fingerprint == fingerprint && last.Frames == audio.Frames &&
                last.Rate == audio.SampleRate && last.Channels == audio.ChannelCount)
            {
                // A hit still reports completion so a progress display reaches its end.
                progress?.Invoke(1);
                return last.Stems;
            }
        }

        // The split runs outside the lock; two calls for the same audio at once may both split,
        // and the last to finish is kept.
        var stems = StemModel.Splitter.Split(audio, progress, cancellation);
        lock (Gate)
        {
            _last = (fingerprint, audio.Frames, audio.SampleRate, audio.ChannelCount, stems);
        }

        return stems;
    }

    /// <summary>Drops the cached split.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            _last = null;
        }
    }

    /// <summary>FNV-1a over the bit patterns — reads every sample once without converting or allocating.</summary>
    static ulong Fingerprint(AudioBuffer audio)
    {
        // FNV-1a's 64-bit offset basis; the multiplier below is its 64-bit prime.
        var hash = 14695981039346656037UL;
        foreach (var channel in audio.Channels)
        {
            // The raw bits are hashed, so 0.0 and -0.0, or two NaNs with different payloads, count
            // as different audio.
            foreach (var bits in System.Runtime.InteropServices.MemoryMarshal.Cast<float, uint>(channel.AsSpan()))
            {
                hash = (hash ^ bits) * 1099511628211UL;
            }
        }

        return hash;
    }
}
