using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Lucent.Mac.Interop;
using NAudio.Wave;

namespace Lucent.Mac.Audio;

// NAudio's IWavePlayer over Core Audio's audio queue services.

// Keeps a few callback-owned buffers in flight; each recycles itself until the
// source runs dry, and the output stops once all of them have drained.
public sealed partial class AudioQueueOutput : IWavePlayer
{
    /// <summary>
    /// Three buffers let one play while the others are refilled; fewer risks underruns.
    /// </summary>
    const int BufferCount = 3;
    const uint CurrentDeviceProperty = 1634820964; // 'aqcd'
    readonly int _latencyMs;
    readonly string? _deviceId; // a CoreAudio device UID; null takes the default
    IWaveProvider? _source;
    GCHandle _self; // keeps the queue's user-data target alive
    nint _queue;
    int _buffersQueued;
    bool _ended;
    readonly object _lock = new();
    byte[] _scratch = Array.Empty<byte>();
    float _volume = 1f;

    public AudioQueueOutput(int latencyMs, string? deviceId = null)
    {
        _latencyMs = latencyMs;
        _deviceId = deviceId;
    }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    /// <summary>
    /// Before Init, 44.1 kHz stereo float is reported as a placeholder format.
    /// </summary>
    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    public PlaybackState PlaybackState { get; private set; }

    public float Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0f, 1f);
    }

    // Takes the source, dropping any queue built for the previous one.
    public void Init(IWaveProvider waveProvider)
    {
        // Only 32-bit float is accepted, since Fill copies bytes straight into the queue without
        // conversion.
        if (waveProvider.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat ||
            waveProvider.WaveFormat.BitsPerSample != 32)
            throw new ArgumentException("The Mac output plays 32-bit float audio.", nameof(waveProvider));

        (nint Queue, GCHandle Self) old;
        lock (_lock)
        {
            old = DetachQueue();
            _source = waveProvider;
        }
        // The old queue is disposed outside the lock, since its callbacks take the same lock.
        DisposeQueue(old);
    }

    // The queue is created lazily on first play, for the source's format.
    public void Play()
    {
        lock (_lock)
        {
            if (_source is null || PlaybackState == PlaybackState.Playing) return;
            // Opening the queue fills buffers from the source, so it must run after Init and under
            // the lock.
            if (_queue == nint.Zero) OpenQueue();
            // If this throws, PlaybackState stays as it was, and AudioPlayer retries or reports
            // the failure.
            CoreAudio.Check(CoreAudio.AudioQueueStart(_queue, nint.Zero), "start playing");
            PlaybackState = PlaybackState.Playing;
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_queue != nint.Zero && PlaybackState == PlaybackState.Playing)
            {
                CoreAudio.AudioQueuePause(_queue);
                PlaybackState = PlaybackState.Paused;
            }
        }
    }

    // Discards buffered audio; PlaybackStopped fires only when the output wasn't
    // already stopped.
    public void Stop()
    {
        bool reportStop; (nint Queue, GCHandle Self) old;
        lock (_lock)
        {
            // Read under the lock so two Stop calls racing from a callback and the UI raise
            // PlaybackStopped only once.
            reportStop = PlaybackState != PlaybackState.Stopped;
            old = DetachQueue();
        }
        DisposeQueue(old);
        if (reportStop)
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose()
    {
        // Detached under the lock, so a buffer callback on another thread sees
        // the queue gone.
        (nint Queue, GCHandle Self) old;
        lock (_lock) { old = DetachQueue(); _source = null; }
        DisposeQueue(old);
    }

    // Directs the queue at a specific device by CoreAudio UID. The queue connects
    // to its device lazily at start, so this has to run before Start. A failure
    // leaves the system default in place rather than erroring playback outright.
    unsafe void ChooseDevice(string deviceId)
    {
        nint uid = CoreAudio.CreateString(deviceId);
        // If the UID string can't be made, the default device stays.
        if (uid == nint.Zero) return;
        try
        {
            int status = CoreAudio.AudioQueueSetProperty(
                _queue, CurrentDeviceProperty, &uid, (uint)sizeof(nint));
            if (status != 0)
                ErrorLog.Write("Audio output", new IOException(
                    $"Couldn't play through output {deviceId} (Core Audio error {status})."));
        }
        finally { CoreAudio.CFRelease(uid); }
    }

    // Makes the queue for the source's format and primes it: the latency is split across the
    // buffers, each holding whole frames, filled from the source and enqueued before the queue starts.
    unsafe void OpenQueue()
    {
        var format = _source!.WaveFormat;
        var description = CoreAudio.AudioStreamBasicDescription.Float(format.SampleRate, format.Channels);
        _self = GCHandle.Alloc(this);
        try
        {
            delegate* unmanaged<nint, nint, CoreAudio.AudioQueueBuffer*, void> callback = &OnBufferFree;
            CoreAudio.Check(CoreAudio.AudioQueueNewOutput(&description, (nint)callback, GCHandle.ToIntPtr(_self),
                nint.Zero, nint.Zero, 0, out _queue), "open the sound output");
            if (_deviceId is not null) ChooseDevice(_deviceId);
            uint bytes = (uint)((long)format.SampleRate * format.BlockAlign * _latencyMs / 1000 / BufferCount);
            bytes -= bytes % (uint)format.BlockAlign;
            _scratch = new byte[bytes];
            _ended = false;
            _buffersQueued = 0;
            for (int i = 0; i < BufferCount && !_ended; i++)
            {
                CoreAudio.Check(CoreAudio.AudioQueueAllocateBuffer(_queue, bytes, out var buffer), "make room for sound");
                Fill(buffer);
            }
        }
        catch
        {
            DisposeQueue(DetachQueue());
            throw;
        }
    }

    // Claims the handles for disposal outside the lock so the device's own
    // callbacks (buffer frees, listener removal) can't deadlock against draining.
    (nint Queue, GCHandle Self) DetachQueue()
    {
        var old = (_queue, _self);
        _queue = nint.Zero;
        _self = default;
        // Any detach means stopped, whichever of Init, Stop or Dispose called it.
        PlaybackState = PlaybackState.Stopped;
        return old;
    }

    static void DisposeQueue((nint Queue, GCHandle Self) old)
    {
        if (old.Queue != nint.Zero)
        {
            // The 1 asks for an immediate stop, discarding queued audio instead of playing it out.
            CoreAudio.AudioQueueStop(old.Queue, 1);
            CoreAudio.AudioQueueDispose(old.Queue, 1);
        }
        // Freed after the queue is gone so no late callback resolves a freed handle.
        if (old.Self.IsAllocated) old.Self.Free();
    }

    unsafe void Fill(CoreAudio.AudioQueueBuffer* buffer)
    {
        // After the end, no more reads are made, so a source that once returned 0 isn't polled
        // again.
        int read = _ended ? 0 :
            _source!.Read(_scratch, 0,
                          (int)Math.Min(buffer->AudioDataBytesCapacity, (uint)_scratch.Length));
        if (read <= 0)
        {
            _ended = true; // enqueue nothing more; stop when the rest drain
            return;
        }
        float volume = _volume;
        if (volume != 1f)
        {
            var samples = MemoryMarshal.Cast<byte, float>(_scratch.AsSpan(0, read));
            for (int i = 0; i < samples.Length; i++) samples[i] *= volume;
        }
        Marshal.Copy(_scratch, 0, (nint)buffer->AudioData, read);
        buffer->AudioDataByteSize = (uint)read;
        // A rejected enqueue leaves the count unchanged, so draining still reaches zero.
        if (CoreAudio.AudioQueueEnqueueBuffer(_queue, buffer, 0, nint.Zero) == 0)
            _buffersQueued++;
    }

    [UnmanagedCallersOnly]
    static unsafe void OnBufferFree(nint userData, nint queue, CoreAudio.AudioQueueBuffer* buffer)
    {
        // Fires on Core Audio's thread; the handle can belong to a queue already disposed.
        if (GCHandle.FromIntPtr(userData).Target is not AudioQueueOutput output) return;
        bool stop = false;
        lock (output._lock)
        {
            // Stale buffers from a detached queue must not touch the live count or source.
            if (output._queue != queue) return; // output stopped/replaced meanwhile
            output._buffersQueued--;
            try { output.Fill(buffer); }
            catch (Exception) { output._ended = true; } // let the queue drain silence
            stop = output._ended && output._buffersQueued == 0;
        }
        // Off-thread: AudioQueueStop drains in-flight buffers, possibly this very one.
        if (stop) Task.Run(output.Stop);
    }
}
