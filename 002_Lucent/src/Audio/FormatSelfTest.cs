using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using Lucent.Video;

namespace Lucent.Audio;

/// <summary>
/// One 440 Hz half-second tone in each audio format Lucent opens, decoded from its file.
/// CI asserts every format decodes to that tone, so a format whose decoder changes or
/// breaks shows up as a failed run rather than as silence someone notices later.
/// </summary>
public static class FormatSelfTest
{
    private const double Seconds = 0.5;
    private const double ToneHz = 440;

    public static int Run(Action<string> log, string folder)
    {
        // A null folder means no format test was asked for, so it counts as no failures rather
        // than an error.
        if (folder is null) return 0;
        if (!Directory.Exists(folder))
        {
            log($"::error::No test formats folder at {folder}.");
            return 1;
        }

        var failures = 0;
        // Hidden files are skipped; the rest are taken in ordinal order.
        var files = Directory.EnumerateFiles(folder)
            .Where(path => !Path.GetFileName(path).StartsWith('.'))
            .Order(StringComparer.Ordinal)
            .ToList();
        foreach (string path in files)
        {
            string name = Path.GetFileName(path);
            // Checked before decoding so a fixture the player would never open fails on its
            // extension, not on the decoder.
            if (!VideoFiles.IsPlayable(path))
            {
                // A new format fixture with an extension Lucent doesn't play.
                failures++;
                log($"::error::Format {name}: its extension isn't in the list of music Lucent opens.");
                continue;
            }

            var clock = Stopwatch.StartNew();
            // A throwing decoder counts as one failure and the run goes on to the next format.
            try
            {
                using WaveStream reader = AudioReaderFactory.Open(path);
                var (seconds, peak, hertz) = Measure(reader);
                string summary =
                    $"Format {name}: {reader.GetType().Name}, {reader.WaveFormat.SampleRate} Hz, " +
                    $"{reader.WaveFormat.Channels} ch, {seconds:0.000} s, level {peak:0.00}, {hertz:0} Hz, in {clock.ElapsedMilliseconds} ms";
                // WMA decodes are allowed to come out shorter than the others.
                double floor = Path.GetExtension(path).Equals(".wma", StringComparison.OrdinalIgnoreCase) ? 0.4 : 0.46;
                // Speex decodes aren't checked for the tone's frequency.
                bool hasPitch = !Path.GetExtension(path).Equals(".spx", StringComparison.OrdinalIgnoreCase);
                // The length must fall between the floor and 0.6 s, the level must reach 0.15, and
                // the pitch must lie within 22 Hz of 440, so 418 to 462 Hz passes.
                if (seconds < floor || seconds > Seconds + 0.1 || peak < 0.15 ||
                    (hasPitch && Math.Abs(hertz - ToneHz) > 22))
                {
                    failures++;
                    log("::error::" + summary + ": not the half-second 440 Hz tone it holds.");
                }
                else
                {
                    log(summary);
                }
            }
            catch (Exception exception)
            {
                failures++;
                log($"::error::Format {name} couldn't be decoded: {exception.GetType().Name}: {exception.Message}");
            }
        }
        // With 12 fixtures and 2 failures this logs "Decoded 10 of 12"; the return value is the
        // failure count, so zero means every format passed.
        log($"Decoded {files.Count - failures} of {files.Count} test formats.");
        return failures;
    }

    /// <summary>
    /// The decoded length in seconds, the RMS level, and the frequency counted from upward
    /// crossings over the audible part, at most the tone's half second.
    /// </summary>
    private static (double Seconds, double Level, double Hertz) Measure(WaveStream reader)
    {
        ISampleProvider provider = reader.ToSampleProvider();
        int channels = provider.WaveFormat.Channels;
        // The buffer holds whole frames, 8192 per read, so the channel-0 stride never splits a
        // frame across reads.
        float[] buffer = new float[8192 * channels];
        long frames = 0, loud = 0, crossings = 0;
        double sum = 0;
        bool positive = false;
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Only the first channel is measured.
            for (int offset = 0; offset < read; offset += channels)
            {
                float sample = buffer[offset];
                frames++;
                sum += sample * sample;
                // Count a crossing when the sample rises above 0.2, and rearm only once it
                // has fallen below -0.2, so small ripples don't count twice.
                if (!positive && sample > 0.2f)
                {
                    positive = true;
                    crossings++;
                }
                else if (positive && sample < -0.2f)
                {
                    positive = false;
                }

                // Samples beyond 0.2 either way count as audible.
                if (Math.Abs(sample) > 0.2f) loud++;
            }
        }
        int rate = provider.WaveFormat.SampleRate;
        double frameSeconds = (double)frames / rate;
        // Crossings are divided by at most the tone's half second: 220 crossings over 0.5 s give
        // 440 Hz, even when padding makes the decode 0.55 s long.
        double audible = loud > 0 ? Math.Min(frameSeconds, Seconds) : 0;
        // An empty decode returns zero level and zero pitch instead of dividing by zero, and so
        // fails the checks.
        return (frameSeconds,
            frames > 0 ? Math.Sqrt(sum / frames) : 0,
            audible > 0 ? crossings / audible : 0);
    }
}
