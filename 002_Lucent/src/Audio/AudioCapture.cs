using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Lucent.Audio;

/// <summary>
/// What's being played right now, kept as raw samples so it can be looked at properly: the
/// visualizer needs the recent waveform and spectrum, and recordings need the audio too. The
/// player decodes through a NAudio sample provider, so this watches from inside the decoder
/// path where the PCM already is.
/// </summary>
public sealed class AudioCapture
{
    /// <summary>
    /// Assumed time between decoding a sample and hearing it; only its two-thirds share is used as
    /// the read delay.
    /// </summary>
    public const int OutputLatencyMs = 150;

    public int SampleRate { get; private set; } = 44_100;

    /// <summary>
    /// The playback mix, analyzed for the whole program so the breath ball keeps dancing
    /// when the player leaves the screen.
    /// </summary>
    public LoudnessMeter Loudness { get; } = new(44_100);

    // A little under a second at 44.1 kHz.
    private const int Capacity = 32_768;
    /// <summary>
    /// Shared by every writer and reader; all access goes through _lock.
    /// </summary>
    private readonly float[] _ring = new float[Capacity];
    // The separate channels, for anything that pans.
    private readonly float[] _leftRing = new float[Capacity];
    private readonly float[] _rightRing = new float[Capacity];
    private readonly object _lock = new();
    private readonly Stopwatch _sinceLastWrite = Stopwatch.StartNew();
    private readonly Stopwatch _sinceSound = Stopwatch.StartNew();
    private long _written;
    private int _lastBlock;
    private bool _external;
    private bool _live;
    private int _editors;
    private int _editorRate = 44_100;
    private int _editorLatencyMs;
    private int _playerRate = 44_100;
    private int _externalRate = 44_100;

    /// <summary>
    /// How long since the ring last moved. A few blocks of grace, so one late paint isn't silence.
    /// </summary>
    public bool IsSilent => _sinceLastWrite.Elapsed > TimeSpan.FromMilliseconds(250);

    /// <summary>True once nothing has been louder than a whisper for this long. One
    /// quiet block doesn't count; a pause does.</summary>
    public bool HeardNothingFor(TimeSpan time) => _sinceSound.Elapsed > time;

    /// <summary>True while a video's sound meter is feeding this instead of the player.</summary>
    public bool IsExternal => _external;

    public bool IsLive => _live;
    /// <summary>
    /// Live input outranks editors, editors outrank a video, and a video outranks the player; each
    /// Write method only appends when its source is the one on top.
    /// </summary>
    public bool IsEditor => _editors > 0 && !_live;

    /// <summary>
    /// How far behind the newest audio to read, so the bars land on what's coming out of
    /// the speakers. Decoding runs ahead of the device, so without this delay the bars
    /// would run early. For an editor it follows the latency the recording was made with.
    /// </summary>
    public int DelaySamples => !_live
        ? _editors > 0
            ? SampleRate * _editorLatencyMs / 1000 * 2 / 3
            : _external ? 0 : SampleRate * OutputLatencyMs / 1000 * 2 / 3
        : 0;

    public void Reset(int sampleRate)
    {
        lock (_lock)
        {
            _playerRate = sampleRate;
            // The player's rate is always remembered, but the ring is only wiped when the player
            // is the active source.
            if (!_external && !_live && _editors == 0) Clear(sampleRate);
        }
    }

    /// <summary>
    /// A video has taken over the meter.
    /// </summary>
    public void BeginExternal(int sampleRate)
    {
        lock (_lock)
        {
            _external = true;
            _externalRate = sampleRate;
            if (!_live && _editors == 0)
                Clear(sampleRate);
        }
    }

    public void EndExternal()
    {
        lock (_lock)
        {
            _external = false;
            if (!_live && _editors == 0)
                Clear(_playerRate);
        }
    }

    /// <summary>
    /// The microphone has taken over the meter: everything reading the meter gets
    /// what's coming in.
    /// </summary>
    public void BeginLive(int sampleRate)
    {
        lock (_lock)
        {
            _live = true;
            Clear(sampleRate);
        }
    }

    public void EndLive()
    {
        lock (_lock)
        {
            _live = false;
            // Falls back to whichever source is still active, in the same priority order the
            // writers use.
            Clear(_editors > 0 ? _editorRate : _external ? _externalRate : _playerRate);
        }
    }

    /// <summary>An editor is playing through the meter, and the editor's samples are the
    /// ones read back. The latency is the one the recording was made with.</summary>
    public void BeginEditor(int sampleRate, int latencyMs)
    {
        lock (_lock)
        {
            _editors++;
            _editorRate = sampleRate;
            _editorLatencyMs = latencyMs;
            // Under live input the ring belongs to the microphone, so an editor starting only
            // records its rate and latency.
            if (!_live) Clear(sampleRate);
        }
    }

    public void EndEditor()
    {
        lock (_lock)
        {
            // Counts nested editors; an extra End never drives the count below zero.
            _editors = Math.Max(0, _editors - 1);

            if (!_live && _editors == 0)
                Clear(_external ? _externalRate : _playerRate);
        }
    }

    public void Write(ReadOnlySpan<float> samples)
    {
        // Mono input fills both channel rings with the same samples.
        Write(samples, samples, samples);
    }

    public void Write(ReadOnlySpan<float> samples, ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        lock (_lock)
        {
            if (!_external && !_live && _editors == 0)
                Append(samples, left, right);
        }
    }

    public void WriteExternal(ReadOnlySpan<float> samples, ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        lock (_lock) if (_external && !_live && _editors == 0) Append(samples, left, right);
    }

    public void WriteEditor(ReadOnlySpan<float> samples, ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        lock (_lock) if (_editors > 0 && !_live) Append(samples, left, right);
    }

    public void WriteLive(ReadOnlySpan<float> samples, ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        lock (_lock) if (_live) Append(samples, left, right);
    }

    private void Clear(int sampleRate)
    {
        // Every source change clears all three rings and the loudness meter together so reads and
        // the meter never mix rates.
        SampleRate = sampleRate;
        Array.Clear(_ring);
        Array.Clear(_leftRing);
        Array.Clear(_rightRing);
        _written = 0;
        _lastBlock = 0;
        Loudness.Restart(sampleRate);
    }

    private void Append(ReadOnlySpan<float> samples, ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        var loudest = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            loudest = Math.Max(loudest, Math.Abs(samples[i]));

            // Wraps by modulo, so once more than Capacity samples are written the oldest are
            // overwritten; reads older than that come back as newer data.
            long position = _written % Capacity;
            _ring[position] = samples[i];
            // The left and right spans must be at least as long as samples, or this throws.
            _leftRing[position] = left[i];
            _rightRing[position] = right[i];
            _written++;
        }

        // The meter is fed per channel; the mono samples go only to the ring.
        if (Loudness.IsListening) Loudness.Write(left, right);

        // Capped at 8192 so one huge write can't hold the read position back for more than 8192
        // samples.
        _lastBlock = Math.Min(samples.Length, 8192);
        _sinceLastWrite.Restart();
        // Only a block above 0.001 counts as sound; quieter blocks leave the HeardNothingFor clock
        // running.
        if (loudest > 0.001f) _sinceSound.Restart();
    }

    /// <summary>
    /// The newest samples at this moment, delayed a little so they land at the time they
    /// reach the speakers. Holding the last block across a late write keeps the bars from
    /// flickering to zero on a paint that races the decoder.
    /// </summary>
    public void ReadLatest(float[] destination, int delaySamples)
    {
        lock (_lock)
        {
            long start = StartOfLatest(destination.Length, delaySamples);
            for (int i = 0; i < destination.Length; i++)
            {
                long at = start + i;
                destination[i] = at < 0 ? 0 : _ring[at % Capacity];
            }
        }
    }

    public void ReadLatestStereo(float[] left, float[] right, int delaySamples)
    {
        lock (_lock)
        {
            long start = StartOfLatest(left.Length, delaySamples);
            for (int i = 0; i < left.Length; i++)
            {
                long at = start + i;
                left[i] = at < 0 ? 0 : _leftRing[at % Capacity];
                right[i] = at < 0 ? 0 : _rightRing[at % Capacity];
            }
        }
    }

    /// <summary>
    /// Picks where a read window ends, counted in samples written so far. The last block is treated
    /// as not yet played and is released as wall time passes, capped at its size; the delay then
    /// pulls the end further back. Example: 44,100 Hz, last block 1024, 10 ms since the write gives
    /// held 441, so with delay 4410 the end sits at written - 1024 + 441 - 4410.
    /// </summary>
    private long StartOfLatest(int length, int delaySamples)
    {
        long held = (long)Math.Min(_lastBlock, _sinceLastWrite.Elapsed.TotalSeconds * SampleRate);
        // The floor of zero applies before the length is subtracted, so early on start goes
        // negative and the readers fill those slots with zeros.
        return Math.Max(0, _written - _lastBlock + held - delaySamples) - length;
    }
}
