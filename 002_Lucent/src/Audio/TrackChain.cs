using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Lucent.Audio;

/// <summary>
/// One track ready to be read: its reader and where that reader's samples come
/// from, set up once when the track is opened rather than every time something
/// plays it. Disposing it disposes the reader.
/// </summary>
public sealed class ChainedTrack : IDisposable
{
    private ChainedTrack(string path, WaveStream reader, ISampleProvider audio)
    {
        Path = path;
        Reader = reader;
        Audio = audio;
    }

    public string Path { get; }
    public WaveStream Reader { get; }
    internal ISampleProvider Audio { get; }

    /// <summary>Sets up a track to be read at <paramref name="format"/>.</summary>
    /// <returns>
    /// Null when the track's channels don't fit, or its sample rate doesn't and
    /// resampling isn't allowed.
    /// </returns>
    public static ChainedTrack? Create(string path, WaveStream reader, WaveFormat format, bool allowResampling)
    {
        ISampleProvider audio = reader.ToSampleProvider();

        // Channels are never converted; a track with a different channel count is refused.
        if (audio.WaveFormat.Channels != format.Channels)
            return null;

        if (audio.WaveFormat.SampleRate != format.SampleRate)
        {
            if (!allowResampling)
                return null;

            // Resampling changes only the rate; the reader still belongs to the track and is the
            // one disposed.
            audio = new WdlResamplingSampleProvider(audio, format.SampleRate);
        }

        return new ChainedTrack(path, reader, audio);
    }

    public void Dispose() => Reader.Dispose();
}

/// <summary>
/// Reads one track on into the next, and can blend the two as it goes. The
/// track currently being heard is always <see cref="Current"/>; one queued
/// behind it is <see cref="Next"/>. Whichever has just run out is replaced by
/// the queued one the instant it is asked for, so the handover has no silence:
/// the mixer above it keeps being asked for samples the whole time, looping or
/// fading them or leaving them out exactly as it always has.
/// </summary>
/// <remarks>
/// A track fades into the next while it nears its end: the tail of the one
/// ending is played out while the next one's start is mixed under it,
/// equal-power both ways so the level stays steady across the boundary.
/// <see cref="EndCrossfade"/> finishes a fade early.
/// </remarks>
public sealed class TrackChain : ISampleProvider
{
    private volatile ChainedTrack _current;
    private ChainedTrack? _next;

    private ChainedTrack? _fading;
    private long _fadeSamples;
    private long _fadePosition;
    private volatile bool _dropFade;
    private readonly object _gate = new();

    private float[] _fadeBuffer = [];

    public TrackChain(ChainedTrack first, WaveFormat format)
    {
        _current = first;
        WaveFormat = format;
    }

    /// <summary>
    /// Raised when the queued track takes over as <see cref="Current"/>, whether
    /// it follows on from one that ran out or starts fading in over it.
    /// </summary>
    public event Action? Advanced;

    /// <summary>
    /// Raised when a track is done with: read to its very end, or, for a
    /// crossfade's outgoing track, once it has faded fully under or the fade was
    /// ended early.
    /// </summary>
    public event Action<ChainedTrack>? Finished;

    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// How long to fade into the next track; zero plays them back to back.
    /// </summary>
    public double CrossfadeSeconds { get; set; }

    /// <summary>The track playing now; may be fading in over <see cref="Fading"/>.</summary>
    public ChainedTrack Current => _current;

    /// <summary>
    /// The track fading away while <see cref="Current"/> fades in over it, or
    /// null when nothing's fading.
    /// </summary>
    public ChainedTrack? Fading => _fading;

    /// <summary>
    /// The track waiting behind <see cref="Current"/>, or null if nothing's been
    /// queued (or the queued one was since replaced or cleared).
    /// </summary>
    public ChainedTrack? Next
    {
        get
        {
            lock (_gate)
                return _next;
        }
    }

    /// <summary>
    /// Puts <paramref name="next"/> up to follow <see cref="Current"/>, replacing
    /// anything already queued; null clears the queue.
    /// </summary>
    /// <returns>The track that was queued before, if any.</returns>
    public ChainedTrack? SetNext(ChainedTrack? next)
    {
        lock (_gate)
        {
            ChainedTrack? replaced = _next;
            _next = next;
            return replaced;
        }
    }

    /// <summary>
    /// Finishes a crossfade now, dropping the fading-out track's tail rather than
    /// the reads staying split until it ends. A no-op when not mid-fade.
    /// </summary>
    public void EndCrossfade() => _dropFade = true;

    public int Read(float[] buffer, int offset, int count)
    {
        StartCrossfadeIfDue();

        int filled = ReadOn(buffer, offset, count);

        return _fading is null ? filled : MixFading(buffer, offset, count, filled);
    }

    /// <summary>
    /// Reads <paramref name="count"/> samples off <see cref="Current"/> into
    /// <paramref name="buffer"/> at <paramref name="offset"/>, replacing it with
    /// <see cref="Next"/> mid-read whenever it runs out of samples and there is
    /// one queued. Returns the number of samples actually read across however
    /// many tracks that took — less than asked only when there's nothing left to
    /// play at all, just like the single track otherwise.
    /// </summary>
    private int ReadOn(float[] buffer, int offset, int count)
    {
        int filled = 0;

        while (filled < count)
        {
            // When a track runs out mid-buffer, the rest of the same buffer is filled from the
            // next one, so no read comes back short at the handover.
            int read = _current.Audio.Read(buffer, offset + filled, count - filled);

            if (read > 0)
            {
                filled += read;
                continue;
            }

            ChainedTrack finished;

            lock (_gate)
            {
                // With nothing queued, the short count is passed on as the end of playback.
                if (_next is null)
                    break;

                finished = _current;
                _current = _next;
                _next = null;
            }

            // Both events run outside the lock, so a handler may call SetNext without deadlocking.
            Advanced?.Invoke();
            Finished?.Invoke(finished);
        }

        return filled;
    }

    /// <summary>
    /// Begins the crossfade once <see cref="Current"/> is within
    /// <see cref="CrossfadeSeconds"/> of its end and something's queued: the
    /// ending track goes on fading out, and the queued one becomes
    /// <see cref="Current"/> from here on.
    /// </summary>
    private void StartCrossfadeIfDue()
    {
        double seconds = CrossfadeSeconds;

        // Only one fade at a time; a track queued during a fade waits until it is over.
        if (seconds <= 0 || _fading is not null)
            return;

        WaveStream reader = _current.Reader;
        TimeSpan total = reader.TotalTime;

        // A stream with no known length can't say how near its end it is, so it never crossfades.
        if (total <= TimeSpan.Zero)
            return;

        TimeSpan position = reader.CurrentTime;
        double remaining = (total - position).TotalSeconds;

        if (remaining > seconds)
            return;

        lock (_gate)
        {
            if (_next is null)
                return;

            _fading = _current;
            _current = _next;
            _next = null;
        }

        int channels = WaveFormat.Channels;

        // A window this long at least: a fade over a few samples is a click, not a
        // fade, however little of the outgoing track was left when it began.
        _fadeSamples = Math.Max(1, (long)(Math.Max(remaining, 0.05) * WaveFormat.SampleRate)) * channels;
        _fadePosition = 0;
        _dropFade = false;

        Advanced?.Invoke();
    }

    /// <summary>
    /// Mixes the fading-out track's samples with the ones just read from
    /// <see cref="Current"/>, equal-power over the rest of the fade, and lets the
    /// fading track go once the fade is over or was ended early.
    /// </summary>
    private int MixFading(float[] buffer, int offset, int count, int total)
    {
        ChainedTrack fading = _fading!;

        // Ending early drops the outgoing tail at once, leaving the incoming track at the level
        // already read.
        if (_dropFade)
        {
            _fading = null;
            Finished?.Invoke(fading);

            return total;
        }

        int channels = WaveFormat.Channels;
        // Only what is left of the fade window is read from the outgoing track; after that,
        // Current plays alone.
        int take = (int)Math.Min(count, _fadeSamples - _fadePosition);

        if (_fadeBuffer.Length < take)
            _fadeBuffer = new float[take];

        int gotten = fading.Audio.Read(_fadeBuffer, 0, take);
        Array.Clear(_fadeBuffer, gotten, take - gotten);

        // If the outgoing track supplied more than Current did, the gap is zeroed and the read
        // widened, so the tail still plays when the incoming track has run dry.
        if (gotten > total)
        {
            Array.Clear(buffer, offset + total, gotten - total);
            total = gotten;
        }

        int mixCount = Math.Min(take, total);

        // Indexed by frame, the same for both halves of a frame, so the mix stays
        // stereo rather than swinging one ear to the other song.
        for (var i = 0; i < mixCount; i++)
        {
            // Integer division gives the frame index, so both channels of one frame get the same
            // gain.
            double into = (double)((_fadePosition + i) / channels) / (_fadeSamples / channels);
            double angle = into * Math.PI / 2;

            // Sin rises and cos falls over a quarter turn; their squares add to 1, so power stays
            // steady across the fade.
            buffer[offset + i] = (float)(buffer[offset + i] * Math.Sin(angle) + _fadeBuffer[i] * Math.Cos(angle));
        }

        _fadePosition += take;

        if (_fadePosition >= _fadeSamples)
        {
            _fading = null;
            Finished?.Invoke(fading);
        }

        return total;
    }
}
