using System.Diagnostics;

namespace Lucent.Editor.Stems;

/// <summary>
/// Runs the stem splitter on a made-up track and checks it works end to end — with no studio
/// recordings anywhere near the repo, and only when a model is there (CI has none, so there it
/// quietly tests nothing; the workflow that does have one sets LUCENT_STEM_MODEL).
/// </summary>
public static class StemSelfTest
{
    public static int Run(Action<string> log)
    {
        // A missing model counts as a pass (0), not a failure.
        if (!StemModel.IsDownloaded)
        {
            log("Stem splitter: no model here (CI sets LUCENT_STEM_MODEL), so it wasn't tested.");
            return 0;
        }

        try
        {
            // Four seconds is enough to exercise the split and keeps the test quick.
            var music = MadeUpMusic(seconds: 4, rate: 44100, channels: 2);

            var loading = Stopwatch.StartNew();
            using var splitter = StemSplitter.Open(StemModel.FilePath, true);
            log($"Stem splitter: loaded on the {splitter.Device} in {loading.Elapsed.TotalSeconds:0.0} s.");

            // Only set when the splitter ran a check on the graphics card; a processor run skips
            // this line.
            if (splitter.GraphicsCardDifference is { } checkedAgainst)
            {
                log($"Stem splitter: the graphics card's test segment came out {checkedAgainst:0.0} dB off the processor's (of the music's level).");
            }

            var splitting = Stopwatch.StartNew();
            var stems = splitter.Split(music, null, default);
            if (splitter.GraphicsCardProblem is { } thatProblem)
            {
                // Not a failure: the processor gives the same answer, only slower.
                log("Stem splitter: the graphics card couldn't run it, so the processor did (" + thatProblem + ").");
            }

            log($"Stem splitter: split {music.Duration.TotalSeconds:0} s of music into {string.Join(", ", stems.Sources)} " +
                $"on the {splitter.Device} in {splitting.Elapsed.TotalSeconds:0.0} s.");

            // The count of failures is the return value: 0 passes, and each failing check adds to
            // it.
            int failed = Check(stems, music, log);

            // The stems should add back up to the music. If they don't, something in the split
            // (Mix, the channel handling) is off even if the files look fine.
            var rebuilt = stems.Mix(stems.Sources);
            // This difference is only logged; no limit makes it a failure.
            log($"Stem splitter: the stems added together differ from the music by {Decibels(Difference(rebuilt, music), Rms(music)):0.0} dB (of its level).");

            // On a graphics card, the same music is split on the processor too and each stem compared.
            if (splitter.OnGraphicsCard)
            {
                // A second, processor-only splitter, so the comparison doesn't depend on what the
                // first one chose.
                using var onProcessor = StemSplitter.Open(StemModel.FilePath, useGraphicsCard: false);
                var check = onProcessor.Split(music, null, default);
                for (int i = 0; i < stems.Stems.Count; i++)
                {
                    var gap = Decibels(Difference(stems.Stems[i], check.Stems[i]), Rms(music));
                    log($"Stem splitter: {stems.Sources[i]} on the graphics card differs from the processor's by {gap:0.0} dB (of the music's level).");

                    // Closer than -40 dB under the music's own level counts as the same answer.
                    if (gap > -40)
                    {
                        // "::error::" lines are shown as errors in CI logs.
                        log($"::error::The graphics card's {stems.Sources[i]} came out different from the processor's ({gap:0.0} dB).");
                        failed++;
                    }
                }
            }

            // And a single-channel track.
            var mono = MadeUpMusic(seconds: 1, rate: 48000, channels: 1);
            // The mono run uses 48 kHz, so the shape check also covers a rate other than 44.1 kHz.
            failed += Check(splitter.Split(mono, null, default), mono, log);

            return failed;
        }
        catch (Exception problem)
        {
            log("::error::The stem splitter didn't work: " + problem.GetType().Name + ": " + problem.Message);
            // Any exception counts as a single failure and is logged by type and message.
            return 1;
        }
    }

    static int Check(StemSet stems, AudioBuffer music, Action<string> log)
    {
        foreach (var stem in stems.Stems)
        {
            if (stem.Frames != music.Frames || stem.ChannelCount != music.ChannelCount || stem.SampleRate != music.SampleRate)
            {
                log($"::error::A stem came out {stem.Frames} frames of {stem.ChannelCount} channel(s) at {stem.SampleRate} Hz, " +
                    $"for {music.Frames} frames of {music.ChannelCount} at {music.SampleRate} Hz.");
                // Stops at the first bad stem, so one call adds at most 1 failure.
                return 1;
            }

            if (stem.Channels.Any(channel => channel.Any(value => !float.IsFinite(value))))
            {
                log("::error::A stem came out with samples that aren't numbers.");
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// A made-up track: a gated tone, a tone with vibrato, a decaying low thump, and a little
    /// noise. Every channel after the first carries the same music a bit quieter.
    /// </summary>
    static AudioBuffer MadeUpMusic(double seconds, int rate, int channels)
    {
        var frames = (int)(seconds * rate);
        // A fixed seed gives the same noise each run, so results can be compared between runs.
        var random = new Random(1);
        var samples = new float[channels][];
        for (int ch = 0; ch < channels; ch++)
        {
            samples[ch] = new float[frames];
            for (int n = 0; n < frames; n++)
            {
                var t = n / (double)rate;
                // The gate is on while sin(πt) is positive, which is every other second.
                var pulse = 0.30 * Math.Sin(2 * Math.PI * 110 * t) * (Math.Sin(Math.PI * t) > 0 ? 1 : 0);
                var glide = 0.20 * Math.Sin(2 * Math.PI * 440 * t + 3 * Math.Sin(10 * Math.PI * t));
                // Restarts every half second and falls off fast: at 0.1 s into each cycle it is
                // e^-3, about 5% of its start.
                var swell = 0.50 * Math.Exp(-30 * (t % 0.5)) * Math.Sin(2 * Math.PI * 60 * t);
                var mix = pulse + glide + swell;
                // Later channels are 0.8 of the first, but each gets its own noise, so channels
                // are never quite identical.
                samples[ch][n] = (float)((ch == 0 ? mix : 0.8 * mix) + 0.05 * (random.NextDouble() * 2 - 1));
            }
        }

        return new AudioBuffer(samples, rate);
    }

    static double Difference(AudioBuffer a, AudioBuffer b)
    {
        double sum = 0;
        long count = 0;
        for (int ch = 0; ch < a.ChannelCount; ch++)
        {
            // Walks a's size only; b must be at least as long in frames and channels.
            for (int n = 0; n < a.Frames; n++)
            {
                var difference = a.Channels[ch][n] - b.Channels[ch][n];
                sum += difference * difference;
                count++;
            }
        }

        // The Max keeps an empty buffer from dividing by zero; it returns 0 then.
        return Math.Sqrt(sum / Math.Max(1, count));
    }

    /// <summary>
    /// The RMS is the difference from silence of the same shape.
    /// </summary>
    static double Rms(AudioBuffer audio) => Difference(audio, AudioBuffer.Silent(audio.ChannelCount, audio.Frames, audio.SampleRate));

    /// <summary>
    /// Both sides are floored at 1e-12, so a perfect match gives a finite level instead of minus
    /// infinity.
    /// </summary>
    static double Decibels(double value, double reference) => 20 * Math.Log10(Math.Max(value, 1e-12) / Math.Max(reference, 1e-12));
}
