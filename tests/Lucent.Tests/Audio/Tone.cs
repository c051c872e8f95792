/*
 * Generates a sine per channel, channel c at hertz times c+1, counting frames through Read until
 * the set length runs out; ReadAll drains any WaveStream into one interleaved array.
 */
using NAudio.Wave;

namespace Lucent.Tests.Audio;

/// <summary>A made sine, left and right at different pitches, for the tests to encode and decode.</summary>
internal sealed class Tone(int rate, int channels, double seconds, double hertz = 441, float level = 0.5f) : ISampleProvider
{
    /// <summary>
    /// The length truncates to whole frames: 22050 Hz for 0.5 s gives 11025.
    /// </summary>
    private readonly long _frames = (long)(rate * seconds);
    private long _at;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);

    public long Frames => _frames;

    /// <summary>
    /// The default 441 Hz gives 441 Hz on the left and 882 Hz on the right.
    /// </summary>
    public static float Sample(long frame, int channel, int rate, double hertz, float level)
        => level * (float)Math.Sin(2 * Math.PI * hertz * (channel + 1) * frame / rate);

    public int Read(float[] buffer, int offset, int count)
    {
        int channels = WaveFormat.Channels;
        // Only whole frames are written. At the end 0 is returned, which stops loops like
        // ReadAll's, and the position is never reset.
        int frames = (int)Math.Min(count / channels, _frames - _at);
        for (var f = 0; f < frames; f++, _at++)
            for (var c = 0; c < channels; c++)
                buffer[offset + f * channels + c] = Sample(_at, c, WaveFormat.SampleRate, hertz, level);
        return frames * channels;
    }

    /// <summary>Every sample of a stream, interleaved.</summary>
    public static float[] ReadAll(WaveStream stream)
    {
        var provider = stream.ToSampleProvider();
        var all = new List<float>();
        var buffer = new float[8192];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.AsSpan(0, read));
        return all.ToArray();
    }
}
