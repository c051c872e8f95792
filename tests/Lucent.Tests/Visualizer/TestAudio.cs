using Lucent.Visualizer;

namespace Lucent.Tests.Visualizer;

/// <summary>Windows of made audio fed to the core's analyzer, one per frame.</summary>
internal static class TestAudio
{
    public const int SampleRate = 44100;

    /// <summary>A window of a few tones from bass to treble, or of silence when loud is false.</summary>
    public static float[] Window(int frame, bool loud)
    {
        var samples = new float[AudioAnalyzer.WindowSamples];
        if (!loud)
            return samples;
        int start = frame * SampleRate / 60;
        for (int i = 0; i < samples.Length; i++)
        {
            double t = (start + i) / (double)SampleRate;
            samples[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 45 * t) + 0.2 * Math.Sin(2 * Math.PI * 400 * t)
                + 0.2 * Math.Sin(2 * Math.PI * 3000 * t) + 0.15 * Math.Sin(2 * Math.PI * 9000 * t));
        }
        return samples;
    }

    public static void Feed(AudioAnalyzer analyzer, int frame, bool loud)
        => analyzer.Update(1f / 60, Window(frame, loud), SampleRate);
}
