namespace Lucent.Audio;

/// <summary>
/// A foreign audio source joined to the capture pipeline as its second source: forwards
/// every buffer to <see cref="AudioCapture"/> as left, right and their mono average, so
/// what the source plays is what the rest of the pipeline reads — and stops flowing once
/// disposed. Of a multi-channel buffer, the channel the source names and the one after it
/// are taken as the pair.
/// </summary>
public sealed class InputFeed : ILiveInputSink, IDisposable
{
    private readonly AudioCapture _capture;
    private readonly object _lock = new();
    private float[] _mono = [];
    private float[] _left = [];
    private float[] _right = [];
    private int _rate;
    private bool _disposed;

    public InputFeed(AudioCapture capture, int sampleRate)
    {
        _capture = capture;
        // _rate remembers the rate last declared to the capture; SampleRate stays the one given at
        // construction.
        _rate = sampleRate;
        SampleRate = sampleRate;
        // Declare the pipeline's rate before the first buffer arrives.
        capture.BeginExternal(sampleRate);
    }

    public int SampleRate { get; }
    public int Channels => 2;

    public void Write(ReadOnlySpan<float> audio, int frames, int inputChannels, int firstChannel, int inputRate)
    {
        lock (_lock)
        {
            // A buffer already on its way in after disposal must not reach the pipeline.
            if (_disposed || frames <= 0 || inputChannels <= 0) return;
            // The sink reports the source's own rate every buffer: a changed one is
            // declared to the pipeline again.
            if (inputRate > 0 && inputRate != _rate)
            {
                _rate = inputRate;
                _capture.BeginExternal(inputRate);
            }
            // The buffers only grow, so a smaller buffer reuses them and only its first frames are
            // passed on.
            if (_mono.Length < frames)
            {
                _mono = new float[frames];
                _left = new float[frames];
                _right = new float[frames];
            }
            // A mono source, or a first channel at the last index, gives the same channel for left
            // and right.
            int left = Math.Clamp(firstChannel, 0, inputChannels - 1);
            int right = Math.Min(left + 1, inputChannels - 1);
            // A span shorter than frames × channels limits the copy to the whole frames it holds,
            // so reads stay inside it.
            frames = Math.Min(frames, audio.Length / inputChannels);
            for (int i = 0; i < frames; i++)
            {
                float l = audio[i * inputChannels + left];
                float r = audio[i * inputChannels + right];
                _left[i] = l;
                _right[i] = r;
                _mono[i] = (l + r) * 0.5f;
            }
            _capture.WriteExternal(_mono.AsSpan(0, frames), _left.AsSpan(0, frames), _right.AsSpan(0, frames));
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            // Ending inside the lock means no Write can reach the capture after EndExternal.
            _capture.EndExternal();
        }
    }
}
