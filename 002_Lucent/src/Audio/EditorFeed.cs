namespace Lucent.Audio;

using NAudio.Wave;

/// <summary>While the editor plays, the analyzer and the context visuals hear
/// what it hears, at the editor's rate, until the feed is disposed.</summary>
public sealed class EditorFeed : ISampleProvider, IDisposable
{
    public EditorFeed(ISampleProvider source, AudioCapture capture, int latencyMs)
    {
        _source = source;
        _capture = capture;
        // No songs to compare against here, so the buffer only learns how far
        // behind the visuals should be.
        capture.BeginEditor(source.WaveFormat.SampleRate, latencyMs);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        // The source is read outside the lock, so Dispose waits only for a capture write, never
        // for decoding.
        int read = _source.Read(buffer, offset, count);
        // Shares the lock with Dispose, so no editor write can land after EndEditor has handed the
        // capture back.
        lock (_lock)
        {
            // After Dispose the audio still passes through, but the capture
            // no longer belongs to the editor.
            if (!_disposed)
            {
                int frames = CapturingSampleProvider.Split(
                    buffer, offset, read, WaveFormat.Channels,
                    ref _mono, ref _left, ref _right);
                _capture.WriteEditor(
                    _mono.AsSpan(0, frames), _left.AsSpan(0, frames), _right.AsSpan(0, frames));
            }
        }
        return read;
    }

    /// <summary>Hands the analyzer back to what it followed before the
    /// editor.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            // A second Dispose does nothing, so EndEditor runs exactly once.
            if (_disposed) return;
            _disposed = true;
            _capture.EndEditor();
        }
    }

    private readonly ISampleProvider _source;
    private readonly AudioCapture _capture;
    private bool _disposed;
    private readonly object _lock = new();
    private float[] _mono = [], _left = [], _right = [];
}
