/*
 * Downmixes an interleaved source to one channel by averaging the samples of each frame.
 */
using NAudio.Wave;

namespace Lucent.Export;

/// <summary>Averages every channel into one.</summary>
public sealed class MonoMixdown : ISampleProvider
{
    private readonly ISampleProvider _source;
    private float[] _buffer = [];

    public MonoMixdown(ISampleProvider source)
    {
        _source = source;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        int channels = _source.WaveFormat.Channels;
        // count is in mono samples, so the scratch buffer must hold count full source frames; it
        // only grows.
        if (_buffer.Length < count * channels)
        {
            _buffer = new float[count * channels];
        }

        // The number of whole source frames read becomes the mono sample count that is returned.
        int read = _source.Read(_buffer, 0, count * channels) / channels;
        for (int frame = 0; frame < read; frame++)
        {
            float sum = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                sum += _buffer[frame * channels + channel];
            }
            // Stereo samples 0.5 and -0.1 give 0.2.
            buffer[offset + frame] = sum / channels;
        }
        return read;
    }
}
