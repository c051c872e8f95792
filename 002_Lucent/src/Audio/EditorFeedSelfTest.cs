namespace Lucent.Audio;

using System.Linq;
using NAudio.Wave;

/// <summary>The analyzer and the context visuals while the editor plays: they
/// hear what it hears, running at the editor's rate, and go back to what they
/// followed before once it stops.</summary>
public static class EditorFeedSelfTest
{
    public static int Run(Action<string> log)
    {
        int failures = 0;
        var capture = new AudioCapture();
        // The player runs at 44100 and other apps at 48000, so each layer the editor sits on has
        // its own rate to return to.
        capture.Reset(44100);
        capture.BeginExternal(48000);

        // 22050 matches neither layer, so following the wrong source shows up as a wrong rate.
        var source = new Steady(0.25f, sampleRate: 22050);
        var feed = new EditorFeed(source, capture, latencyMs: 120);

        var buffer = new float[4096];
        feed.Read(buffer, 0, buffer.Length);
        // The player and other apps keep writing while the editor plays. Only 0.25 readings show
        // that these writes didn't reach the visuals.
        capture.Write(stackalloc float[] { 1f, 1f, 1f, 1f });
        capture.WriteExternal(
            stackalloc float[] { 0.5f, 0.5f }, stackalloc float[] { 0.5f, 0.5f },
            stackalloc float[] { 0.5f, 0.5f });

        Thread.Sleep(50);
        var heard = new float[16];
        capture.ReadLatest(heard, 0);
        if (!capture.IsEditor || capture.SampleRate != 22050
            || capture.DelaySamples != 1764
            || heard.Any(sample => sample != 0.25f))
        {
            failures++;
            log(
                $"::error::While the editor played, the visuals saw {string.Join(", ", heard)} "
                + $"at {capture.SampleRate} Hz instead of the editor's sound.");
        }

        feed.Dispose();
        // Reading after Dispose must still pass audio through, without writing to the capture.
        feed.Read(buffer, 0, buffer.Length);
        if (capture.IsEditor || !capture.IsExternal || capture.SampleRate != 48000)
        {
            failures++;
            log($"::error::After the editor stopped, the visuals went to "
                + $"{capture.SampleRate} Hz instead of back to other apps' 48000 Hz.");
        }
        // Leaving the other apps must unwind to the player's rate, the bottom layer.
        capture.EndExternal();
        if (capture.SampleRate != 44100)
        {
            failures++;
            log($"::error::After the editor and other apps, the visuals went to "
                + $"{capture.SampleRate} Hz instead of the player's 44100 Hz.");
        }
        if (failures == 0)
            log("The visuals and analyzer follow the editor while it plays, then go back.");
        // The number of failed checks; 0 means everything passed.
        return failures;
    }

    /// <summary>A source with a level that doesn't cycle, at a rate of its own
    /// so a feed that didn't follow it would show here at the wrong speed too.</summary>
    private sealed class Steady : ISampleProvider
    {
        public Steady(float level, int sampleRate)
        {
            _level = level;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Always fills the whole request, so the source never ends.
            Array.Fill(buffer, _level, offset, count);
            return count;
        }

        private readonly float _level;
    }
}
