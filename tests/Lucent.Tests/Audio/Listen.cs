using NAudio.Wave;

namespace Lucent.Tests.Audio;

/// <summary>What a decoded tone sounds like: its length, level and pitch, per channel.</summary>
internal static class Listen
{
    /// <summary>The frequency of one channel, from its upward zero crossings, skipping the first tenth of a second.</summary>
    public static double Pitch(float[] samples, int channels, int channel, int rate)
    {
        int crossings = 0, first = -1, last = -1;
        for (int f = rate / 10 + 1; f < samples.Length / channels; f++)
        {
            if (samples[(f - 1) * channels + channel] < 0 && samples[f * channels + channel] >= 0)
            {
                crossings++;
                if (first < 0) first = f;
                last = f;
            }
        }
        return crossings < 2 ? 0 : (crossings - 1) * (double)rate / (last - first);
    }

    public static float Peak(float[] samples) => samples.Length == 0 ? 0 : samples.Max(Math.Abs);

    /// <summary>Asserts the stream holds the made tone: about `seconds` long, at the tone's level and pitches.</summary>
    public static void AssertTone(WaveStream stream, double seconds, double lengthTolerance = 0.15)
    {
        var format = stream.WaveFormat;
        var samples = Tone.ReadAll(stream);
        int frames = samples.Length / format.Channels;
        Xunit.Assert.InRange(frames / (double)format.SampleRate, seconds - lengthTolerance, seconds + 0.05);
        Xunit.Assert.InRange((double)stream.Length / format.AverageBytesPerSecond, seconds - lengthTolerance, seconds + 0.05);
        Xunit.Assert.InRange(Peak(samples), 0.4, 0.65);
        Xunit.Assert.InRange(Pitch(samples, format.Channels, 0, format.SampleRate), 436, 446);
        if (format.Channels > 1) Xunit.Assert.InRange(Pitch(samples, format.Channels, 1, format.SampleRate), 872, 892);
    }
}
