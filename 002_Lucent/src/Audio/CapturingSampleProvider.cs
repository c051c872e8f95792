namespace Lucent.Audio;

using NAudio.Wave;

/// <summary>Passes audio through to the output device untouched while copying
/// it to the analyzer and the context visuals, which get it before the device
/// gets its buffer.</summary>
public sealed class CapturingSampleProvider : ISampleProvider
{
    public CapturingSampleProvider(ISampleProvider source, AudioCapture capture)
    {
        _source = source;
        _capture = capture;
        // The capture starts at the source's rate, the rate everything tapped here runs at.
        _capture.Reset(source.WaveFormat.SampleRate);
    }

    private readonly ISampleProvider _source;
    private readonly AudioCapture _capture;
    private float[] _mono = [], _left = [], _right = [];

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // Only the samples actually read are tapped, so an ended source hands over nothing.
        Tap(buffer, offset, read);
        return read;
    }

    /// <summary>Hands what was just read over, with the mono mix the analyzer
    /// uses and both channels for the visuals.</summary>
    internal static int Split(
        float[] buffer, int offset, int count, int channelCount,
        ref float[] mono, ref float[] left, ref float[] right)
    {
        // A channel count of 0 is treated as mono so the division below can't fail.
        int channels = Math.Max(1, channelCount);
        // A trailing partial frame is dropped. For example, 5 stereo samples give 2 frames.
        int frames = count / channels;
        // The three buffers grow together, so checking mono covers all of them. They're reused
        // across reads.
        if (mono.Length < frames)
        {
            mono = new float[frames];
            left = new float[frames];
            right = new float[frames];
        }

        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0f;
            for (int channel = 0; channel < channels; channel++)
                sum += buffer[offset + frame * channels + channel];
            // The mean of the channels. For example, 0.5 and -0.5 mix to 0.
            mono[frame] = sum / channels;
            left[frame] = buffer[offset + frame * channels];
            // Mono output feeds the right through the left rather than leaving
            // it silent, which would show as a hard panned wave for no reason.
            right[frame] = buffer[offset + frame * channels + Math.Min(1, channels - 1)];
        }

        return frames;
    }

    private void Tap(float[] buffer, int offset, int count)
    {
        int channels = WaveFormat.Channels;
        int frames = Split(buffer, offset, count, channels, ref _mono, ref _left, ref _right);
        // Only the first frames entries are from this read; the rest are stale.
        _capture.Write(_mono.AsSpan(0, frames), _left.AsSpan(0, frames), _right.AsSpan(0, frames));
    }
}
