using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Mac.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Lucent.Mac.Editor;

/// <summary>
/// Plays a float buffer — a slice of the open track, or a whole file being previewed — through the macOS output.
/// </summary>
public sealed class EditorPlayer : IDisposable
{
    /// <summary>
    /// Output buffer length in milliseconds; also the span the playhead may trail what is heard by,
    /// and the delay handed to the capture feed.
    /// </summary>
    const int LatencyMs = 120;
    /// <summary>
    /// The latency is split into this many buffers; LatencyFrames must split it the same way.
    /// </summary>
    const int Buffers = 3;

    readonly AudioCapture? _capture;
    AudioQueueOutput? _output;
    RangeSampleProvider? _provider;
    EditorFeed? _feed;
    PlayedCounter? _counter;
    int _startFrame;
    volatile float _volume = 1;
    /// <summary>
    /// Replaced whole on each set, never edited in place, so the output thread always reads one
    /// consistent array.
    /// </summary>
    volatile bool[] _heard = [true, true];

    /// <summary>The last seconds' sound, measured on the way to the output. Reset at the start of each play.</summary>
    public LiveMeter? Meter { get; private set; }

    public EditorPlayer(AudioCapture? capture = null) => _capture = capture;

    public event EventHandler<Exception?>? Stopped;

    /// <summary>The listen level, 0–1. May change while playing; takes effect on the next buffer, ramped across it.</summary>
    public float Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0, 1);
    }

    /// <summary>Which channels are heard; silenced ones still reach the meter and the capture feed.</summary>
    public IReadOnlyList<bool> HeardChannels
    {
        get => _heard;
        // Copied, so a caller changing its own list later does not change what is heard
        // mid-buffer.
        set => _heard = [.. value];
    }

    /// <summary>Whether a play is going.</summary>
    public bool IsPlaying => _output is { PlaybackState: PlaybackState.Playing };

    /// <summary>
    /// The sound going out, in file frames. Between 120 ms behind the output and level with it once the
    /// buffers are full; holds the start between plays, and the end once the window is played out.
    /// </summary>
    public int PositionFrame
    {
        get
        {
            // Taken once into locals, since Stop on the UI thread may null the fields between
            // checks.
            var (output, provider, counter) = (_output, _provider, _counter);
            if (output is null || provider is null || counter is null) return _startFrame;

            var played = counter.FramesPlayed;
            var window = provider.EndFrame - _startFrame;
            // Looping wraps the count into the window; a zero window would divide by zero, so it
            // falls to the clamp instead.
            return provider.Loop && window > 0
                ? (int)(_startFrame + played % window)
                : (int)Math.Min(_startFrame + played, provider.EndFrame);
        }
    }

    /// <param name="through">Builds a chain between the range and the output. Null to play straight.</param>
    public void Play(AudioBuffer audio, int from, int to, Func<ISampleProvider, ISampleProvider>? through = null, bool loop = false)
    {
        Stop();
        from = Math.Clamp(from, 0, audio.Frames);
        // Clamped against from, so a reversed range becomes empty rather than negative.
        to = Math.Clamp(to, from, audio.Frames);
        _startFrame = from;
        // A selection shorter than a meter period has nothing to wrap to.
        _provider = new RangeSampleProvider(audio, from, to) { Loop = loop && to - from > audio.SampleRate / 20 };
        Meter = new LiveMeter(audio.ChannelCount, audio.SampleRate);
        ISampleProvider output = _provider;
        if (through is not null) output = through(_provider);
        // The feed is put after the through chain, so capture gets what is processed, before
        // volume and muting.
        if (_capture is not null) output = _feed = new EditorFeed(output, _capture, LatencyMs);
        // Stopped is raised on the output's thread; sender identifies which output, so a late report
        // from one being disposed cannot clear the current one.
        _counter = new PlayedCounter(new MeteredOutput(output, Meter, this), LatencyFrames(audio.SampleRate, audio.ChannelCount));
        _output = new AudioQueueOutput(LatencyMs);
        _output.PlaybackStopped += OnPlaybackStopped;
        try
        {
            _output.Init(new SampleToWaveProvider(_counter));
            _output.Play();
        }
        catch
        {
            // Unwinds the half-built output so a failed start leaves the player stopped, then
            // rethrows.
            Stop();
            throw;
        }
    }

    public void Stop()
    {
        // Disposed even with no output, since an earlier failed Play may leave only the feed.
        _feed?.Dispose();
        _feed = null;
        if (_output is not { } output) return;
        // Unhooked before Stop, so stopping it here does not raise Stopped to listeners.
        output.PlaybackStopped -= OnPlaybackStopped;
        _output = null;
        output.Stop();
        output.Dispose();
        _provider = null;
        _counter = null;
        Meter = null;
    }

    public void Dispose() => Stop();

    static long LatencyFrames(int sampleRate, int channels)
    {
        var frame = channels * 4;
        var bufferBytes = sampleRate * frame * LatencyMs / 1000 / Buffers;
        // Mirrors the output's buffer sizing, rounded down to whole frames: 48 kHz stereo is 8
        // bytes a frame, 384000×120/1000/3 = 15360 bytes, so 3×1920 = 5760 frames.
        return (long)Buffers * (bufferBytes - bufferBytes % frame) / frame;
    }

    // PlaybackStopped fires on the audio queue's private thread.

    void OnPlaybackStopped(object? sender, StoppedEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        // Also true once Stop has run, since _output is then null.
        if (sender != _output) return; // a dying output reporting late
        Stop();
        Stopped?.Invoke(this, e.Exception);
    });

    // AudioBuffer is not an ISampleProvider.
    sealed class RangeSampleProvider : ISampleProvider
    {
        readonly AudioBuffer _audio;
        readonly int _from;
        int _position;

        public RangeSampleProvider(AudioBuffer audio, int from, int to)
        {
            _audio = audio;
            _from = from;
            _position = from;
            EndFrame = to;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(audio.SampleRate, audio.ChannelCount);
        }

        public WaveFormat WaveFormat { get; }
        public int EndFrame { get; }
        public bool Loop { get; init; }

        public int Read(float[] buffer, int offset, int count)
        {
            var channels = _audio.ChannelCount;
            var frames = count / channels;
            var written = 0;
            while (written < frames)
            {
                if (_position >= EndFrame)
                {
                    // A non-looping read returns short, which the output takes as the end.
                    if (!Loop) break;
                    _position = _from;
                }
                // Stops at EndFrame, so a wrap inside one buffer is filled in two chunks.
                var chunk = Math.Min(frames - written, EndFrame - _position);
                for (var i = 0; i < chunk; i++)
                    for (var c = 0; c < channels; c++)
                        buffer[offset + (written + i) * channels + c] = _audio.Channels[c][_position + i];
                _position += chunk;
                written += chunk;
            }
            return written * channels;
        }
    }

    // Between RangeSampleProvider and whatever else (the through chain, capture feed) sits on the way to the output.
    // The ramp is per buffer, so a change lands within three buffers of being made.
    sealed class MeteredOutput(ISampleProvider source, LiveMeter meter, EditorPlayer player) : ISampleProvider
    {
        float _volume = player.Volume;

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = source.Read(buffer, offset, count);
            // Metered before volume and muting, so the meter shows the source level whatever the
            // listen level.
            meter.Feed(buffer, offset, read);
            var from = _volume;
            var to = player.Volume;
            // Spread across the samples read, so a volume change is a ramp instead of a click.
            var step = read > 0 ? (to - from) / read : 0f;
            for (var i = 0; i < read; i++) buffer[offset + i] *= from + step * i;
            _volume = to;

            var heard = player._heard;
            if (heard.Contains(false))
            {
                var channels = WaveFormat.Channels;
                for (var i = 0; i < read; i++)
                {
                    var channel = i % channels;
                    // Channels past the array's end stay heard.
                    if (channel < heard.Length && !heard[channel]) buffer[offset + i] = 0;
                }
            }
            return read;
        }
    }

    // What the output has taken, minus the buffers it holds: extrapolated between reads at the real-time rate.
    sealed class PlayedCounter(ISampleProvider source, long latencyFrames) : ISampleProvider
    {
        readonly int _channels = source.WaveFormat.Channels;
        readonly int _sampleRate = source.WaveFormat.SampleRate;
        long _framesRead;
        long _readAt = System.Diagnostics.Stopwatch.GetTimestamp();

        public WaveFormat WaveFormat => source.WaveFormat;

        public long FramesPlayed
        {
            get
            {
                var taken = Interlocked.Read(ref _framesRead);
                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(Interlocked.Read(ref _readAt)).TotalSeconds * _sampleRate;
                // Without the Min, a stalled output would let the extrapolation run past what was
                // taken; the Max keeps the first buffers from going negative.
                return Math.Max(0, taken - latencyFrames + (long)Math.Min(elapsed, latencyFrames));
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = source.Read(buffer, offset, count);
            if (read > 0)
            {
                Interlocked.Exchange(ref _readAt, System.Diagnostics.Stopwatch.GetTimestamp());
                // Whole frames only; a partial frame adds nothing.
                Interlocked.Add(ref _framesRead, read / _channels);
            }
            return read;
        }
    }
}
