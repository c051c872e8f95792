using Lucent.Editor.Dsp;
using Lucent.Visualizer;

namespace Lucent.Audio;

/// <summary>
/// Checks <see cref="BeatMap"/> against a song that ships in the build: three minutes of
/// four-on-the-floor with known sections, drops and a tempo. It needs no audio device.
/// </summary>
public static class SongMapSelfTest
{
    private enum Part
    {
        Intro,
        Verse,
        Build,
        Drop,
        Breakdown,
        Outro
    }

    /// <summary>The shape: intro, verse, build, drop, breakdown, build, drop, outro, in bars.</summary>
    private static readonly (Part Part, int Bars)[] Arrangement =
    [
        (Part.Intro, 8), (Part.Verse, 16), (Part.Build, 8), (Part.Drop, 16),
        (Part.Breakdown, 16), (Part.Build, 8), (Part.Drop, 16), (Part.Outro, 8)
    ];

    private const int SampleRate = 44_100;
    private const double Tempo = 128;

    /// <summary>Runs the check and reports anything that comes out wrong.</summary>
    /// <returns>How many problems were found.</returns>
    public static int Run(Action<string> log)
    {
        // The song starts after this lead-in, so every expected time below is offset by it rather
        // than landing on whole bars from zero.
        var lead = 0.21;
        var song = MakeSong(lead);
        var (full, low, _) = BeatMap.MeasureEnergy(song, SampleRate);
        // One bar in seconds: four beats at 128 BPM is 240 / 128 = 1.875 s.
        var bar = 4 * 60 / Tempo;

        BeatMap? map = BeatMap.FromEnergy(full, low, CancellationToken.None);
        if (map is null)
        {
            log("Song map: no beat found in the test song.");
            return 1;
        }

        var problems = 0;

        // Each drop is expected where the bars before it end: the first drop follows 8 + 16 + 8 =
        // 32 bars, at 0.21 + 32 × 1.875 = 60.21 s.
        double[] drops = [.. Enumerable.Range(0, Arrangement.Length)
            .Where(i => Arrangement[i].Part == Part.Drop)
            .Select(i => lead + Arrangement[..i].Sum(p => p.Bars) * bar)];
        var found = map.Drops.Select(d => d.At).ToArray();

        if (found.Length != drops.Length ||
            found.Zip(drops).Any(pair => System.Math.Abs(pair.First - pair.Second) > 0.05))
        {
            log($"Song map: drops found at {Times(found)}, not {Times(drops)}. " +
                "Sections: " + string.Join(", ", map.Sections.Select(s =>
                    $"{s.Start:0.0}-{s.End:0.0} s at {s.Intensity:0.00}")));

            // Once the drops themselves are off, the later checks measure against the wrong times,
            // so it stops here.
            return problems + 1;
        }

        foreach (var drop in map.Drops)
        {
            // Every build in the arrangement is 8 bars, so each build-up should start 15 s before
            // its drop.
            if (System.Math.Abs(drop.At - drop.BuildStart - 8 * bar) > 0.05)
            {
                log($"Song map: the build-up to the drop at {drop.At:0.0} s starts at {drop.BuildStart:0.0} s.");
                problems++;
            }
        }

        // Halfway through the first drop, the breakdown and the intro.
        var inDrop = map.At(Middle(3, lead, bar)).Intensity;
        var inBreakdown = map.At(Middle(4, lead, bar)).Intensity;
        var inIntro = map.At(Middle(0, lead, bar)).Intensity;

        if (inDrop < 0.7 || inBreakdown > 0.4 || inIntro > 0.4)
        {
            log($"Song map: intensity {inDrop:0.00} in the drop, {inBreakdown:0.00} in the breakdown " +
                $"and {inIntro:0.00} in the intro.");

            problems++;
        }

        // Four bars before the first drop is halfway through its 8-bar build, so build-up should
        // read about 0.5.
        SongMoment halfBuild = map.At(drops[0] - 4 * bar);
        SongMoment atTheDrop = map.At(drops[0] + 0.05);
        // A sixteenth of a bar in is a quarter of a beat: beat phase about 0.25, bar phase 0.0625.
        SongMoment onTheBeat = map.At(drops[0] + bar / 16);
        if (System.Math.Abs(halfBuild.BuildUp - 0.5) > 0.05 || atTheDrop.Drop < 0.8 ||
            System.Math.Abs(onTheBeat.BeatPhase - 0.25) > 0.05 || System.Math.Abs(onTheBeat.BarPhase - 0.0625) > 0.05)
        {
            log($"Song map: build-up {halfBuild.BuildUp:0.00} halfway through, " +
                $"drop {atTheDrop.Drop:0.00} as it hits, beat {onTheBeat.BeatPhase:0.00} " +
                $"and bar {onTheBeat.BarPhase:0.00} a sixteenth in.");

            problems++;
        }

        (double At, bool OnDrop)? planned = AutoLanding.Plan(map, drops[0] - 4 * bar, 20, 25, 3);
        // Asked from mid-build, Auto should choose the drop itself as the moment for its change.
        if (planned is not { OnDrop: true } || System.Math.Abs(planned.Value.At - drops[0]) > 0.05)
        {
            log($"Song map: Auto planned its change for {planned?.At:0.00} s " +
                $"(on a drop: {planned?.OnDrop}), not the drop at {drops[0]:0.00} s.");

            problems++;
        }

        if (problems == 0)
            log($"Song map: {map.Sections.Count} sections, drops at {Times(found)}, as arranged.");

        // Only the first channel is fed to the live check; both channels are the same.
        return problems + CheckLive(log, song[0], lead, drops);
    }

    /// <summary>The time halfway through the section at <paramref name="part"/> of the arrangement.</summary>
    private static double Middle(int part, double lead, double bar) =>
        lead + Arrangement[..part].Sum(p => p.Bars) * bar + Arrangement[part].Bars * bar / 2;

    /// <summary>
    /// Runs the same song through the analyzer and follower a block at a time, the way
    /// the idle visualizer does, and checks what they say: that the drop is felt as it
    /// lands, that the predicted beats hold on a steady tempo, and that the bar is
    /// picked up where each downbeat really is.
    /// </summary>
    private static int CheckLive(Action<string> log, float[] samples, double lead, double[] drops)
    {
        var analyzer = new AudioAnalyzer();
        var follower = new SongFollower();
        var problems = 0;
        var heardDrops = new List<double>();
        var errors = new List<double>();          // how far each predicted beat is off
        var beats = 0;
        var barsRight = 0;                        // downbeats that started a bar
        var beatSeconds = 60 / Tempo;             // the song's tempo, for measuring the error
        var builds = new double[drops.Length];    // how far the strongest build-up got

        // One block per sixtieth of a second, the rate the idle visualizer runs at.
        for (var block = 0; (block / 60.0 * SampleRate) < samples.Length; block++)
        {
            var second = block / 60.0;
            var end = (int)(second * SampleRate);

            // Each block hands over the last 2048 samples up to now, or fewer at the very start of
            // the song.
            analyzer.Update(1 / 60f, samples.AsSpan(System.Math.Max(0, end - 2048), System.Math.Min(end, 2048)), SampleRate);
            follower.Update(null, 1 / 60f, analyzer);

            if (follower.DropNow)
                heardDrops.Add(second);

            for (var i = 0; i < drops.Length; i++)
                if (second > drops[i] - 8 * beatSeconds && second < drops[i])
                    builds[i] = System.Math.Max(builds[i], follower.Moment.BuildUp);

            // A beat on the downbeat of a bar in the music must start a bar. Only ones
            // from eight seconds into a drop on are held to it, once the follower has
            // had time to learn where the bar begins.
            if (follower.BeatNow && drops.Any(d => second > d + 8 && second < d + 28) &&
                (long)System.Math.Round((second - lead) / beatSeconds) % 4 == 0)
            {
                beats++;
                barsRight += follower.Moment.BarPhase < 0.1 ? 1 : 0;
            }

            // Once it is inside a drop, the beats it predicts before the next one must
            // come where the music's do.
            if (second > drops[0] + 4 && second < drops[0] + 28 && follower.BeatNow)
            {
                var sinceLead = (second - lead) / beatSeconds;
                // The distance from this beat to the nearest true beat, in seconds.
                errors.Add(System.Math.Abs(sinceLead - System.Math.Round(sinceLead)) * beatSeconds);
            }
        }

        // Each drop has to be heard within half a second after it lands, and no extra drops may be
        // heard.
        if (drops.Where(d => !heardDrops.Any(h => h >= d && h <= d + 0.5)).ToArray().Length != 0 ||
            heardDrops.Count != drops.Length)
        {
            log($"Song map live: drops heard at {Times(heardDrops)}, not just after {Times(drops)}.");
            problems++;
        }

        if (errors.Count < 40 || errors.Average() > 0.040)
        {
            log($"Song map live: {errors.Count} beats predicted through a drop, " +
                $"{(errors.Count == 0 ? 0 : errors.Average() * 1000):0} ms off on average.");

            problems++;
        }

        if (beats < 15 || barsRight < 0.8 * beats)
        {
            log($"Song map live: the bar started on {barsRight} of {beats} downbeats in the drops.");
            problems++;
        }

        if (builds.Any(b => b < 0.3))
        {
            log("Song map live: build-ups felt only up to " + string.Join(" and ", builds.Select(b => b.ToString("0.00"))) + ".");
            problems++;
        }

        if (problems == 0)
        {
            log($"Song map live: drops heard at {Times(heardDrops)}, beats {errors.Average() * 1000:0} ms off, " +
                $"build-ups up to {string.Join(" and ", builds.Select(b => b.ToString("0.00")))}.");
        }

        return problems;
    }

    private static string Times(IEnumerable<double> times) => string.Join(", ", times.Select(t => $"{t:0.00} s"));

    /// <summary>Three minutes of four-on-the-floor shaped like the arrangement.</summary>
    private static float[][] MakeSong(double lead)
    {
        var beatSeconds = 60 / Tempo;
        var bars = Arrangement.Sum(p => p.Bars);
        // One second of room after the last bar, so tails of the final hits still fit.
        var samples = new float[(int)((lead + bars * 4 * beatSeconds + 1) * SampleRate)];
        // A fixed seed keeps the noise, and so the results, the same on every run.
        var random = new Random(11);

        var start = 0;
        foreach (var (part, count) in Arrangement)
        {
            for (var i = 0; i < count; i++)
            {
                var at = (int)((lead + (start + i) * 4 * beatSeconds) * SampleRate);
                var length = (int)(4 * beatSeconds * SampleRate);

                // Some harmonic content in each bar outside the drops, so there are changes to find.
                if (part != Part.Drop)
                    Tone(samples, at, length, 220, part == Part.Breakdown ? 0.06 : 0.03);

                for (var beat = 0; beat < 4; beat++)
                {
                    var beatAt = at + (int)(beat * beatSeconds * SampleRate);
                    var andAt = beatAt + (int)(beatSeconds / 2 * SampleRate);
                    switch (part)
                    {
                        case Part.Intro or Part.Outro:
                            MusicSelfTest.Noise(samples, andAt, 0.05, 0.03, random);
                            if (part == Part.Outro)
                                MusicSelfTest.Kick(samples, beatAt, beat == 0 ? 0.30 : 0.20);
                            break;

                        case Part.Verse:
                            MusicSelfTest.Kick(samples, beatAt, beat == 0 ? 0.35 : 0.25);
                            MusicSelfTest.Noise(samples, andAt, 0.06, 0.03, random);
                            break;

                        case Part.Build:
                            // More hits each beat as the build goes on, and louder.
                            var hits = i < 4 ? 1 : i < 6 ? 2 : 4;
                            for (var hit = 0; hit < hits; hit++)
                                MusicSelfTest.Noise(samples, beatAt + (int)(hit * beatSeconds / hits * SampleRate), 0.08 + 0.03 * i, 0.05, random);
                            break;

                        case Part.Drop:
                            MusicSelfTest.Kick(samples, beatAt, beat == 0 ? 0.9 : 0.7);
                            Tone(samples, andAt, (int)(beatSeconds / 2 * SampleRate), 55, 0.35);
                            if (beat % 2 == 1)
                                MusicSelfTest.Noise(samples, beatAt, 0.30, 0.12, random);
                            MusicSelfTest.Noise(samples, andAt, 0.10, 0.03, random);
                            break;
                    }
                }
            }

            start += count;
        }

        // Two channels of the same samples; the second is a copy.
        return [samples, [.. samples]];
    }

    private static void Tone(float[] samples, int at, int length, double frequency, double level)
    {
        for (var j = 0; j < length && at + j < samples.Length; j++)
        {
            // A 400-sample ramp at each end keeps the tone from clicking where it starts and
            // stops.
            var envelope = System.Math.Min(1, j / 400.0) * System.Math.Min(1, (length - j) / 400.0);
            samples[at + j] += (float)(level * envelope * System.Math.Sin(2 * System.Math.PI * frequency * j / SampleRate));
        }
    }
}
