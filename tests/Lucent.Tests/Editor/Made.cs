/*
 * Builds test audio in memory, at 44.1 kHz unless told otherwise, and measures it. Ramp and Tone
 * return an AudioBuffer with one float array per channel, and Peak and Rms read back a span of a
 * single channel's array.
 */
using Lucent.Editor;

namespace Lucent.Tests.Editor;

/// <summary>Audio the editor tests make for themselves.</summary>
internal static class Made
{
    public const int Rate = 44_100;

    /// <summary>Each sample holds its own frame number over the length, so any frame can be told apart.</summary>
    public static AudioBuffer Ramp(int frames, int channels = 2) =>
        new(Enumerable.Range(0, channels).Select(_ => Enumerable.Range(0, frames).Select(i => i / (float)frames).ToArray()).ToArray(), Rate);

    public static AudioBuffer Tone(double hz, double seconds, double amplitude = 0.5, int channels = 2, int rate = Rate)
    {
        // The frame count is truncated, so 0.5 s at 44100 gives 22050 frames.
        var frames = (int)(seconds * rate);
        var samples = new float[frames];
        for (var i = 0; i < frames; i++) samples[i] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / rate));
        // Each channel gets its own clone of the one wave, so writing to one channel leaves the
        // others as they were.
        return new AudioBuffer(Enumerable.Range(0, channels).Select(_ => (float[])samples.Clone()).ToArray(), rate);
    }

    public static float Peak(float[] samples, int start = 0, int length = -1)
    {
        // A negative length means everything from start to the end of the array.
        if (length < 0) length = samples.Length - start;
        var peak = 0f;
        for (var i = start; i < start + length; i++) peak = Math.Max(peak, Math.Abs(samples[i]));
        return peak;
    }

    public static double Rms(float[] samples, int start = 0, int length = -1)
    {
        if (length < 0) length = samples.Length - start;
        double sum = 0;
        for (var i = start; i < start + length; i++) sum += samples[i] * (double)samples[i];
        // Math.Max(1, length) keeps an empty span from dividing by zero, and such a span returns
        // 0.
        return Math.Sqrt(sum / Math.Max(1, length));
    }
}
