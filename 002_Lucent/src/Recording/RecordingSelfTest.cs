using System.Net.Http;
using System.Text;
using Lucent.Audio;
using NAudio.Wave;

namespace Lucent.Recording;

/// <summary>
/// The check that a take lands on disk the way it was meant to, with the song lookups answered by a
/// stand-in for ACRCloud.
/// </summary>
public static class RecordingSelfTest
{
    /// <summary>
    /// Records 200 seconds of made-up music from inputs 3 and 4, with the song changing half-way, and checks
    /// the file that comes out: rate, bit depth, length, levels, the track marks and the songs they name,
    /// the .cue sheet and the dry copy, and that the visuals switch to the live input and back. Returns the
    /// number of checks that failed.
    /// </summary>
    public static int Run(Action<string> log, Func<string, bool> decode)
    {
        // A fresh folder for each run, so files from an earlier run cannot make NextPath pick a
        // take 02 or a " (2)" name.
        var folder = Path.Combine(Path.GetTempPath(), "lucent-recording-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);

        var failures = 0;

        try
        {
            var capture = new AudioCapture();
            // Started at 44.1 kHz so the later checks can tell the switch to the 48 kHz live input
            // and the return to 44.1 kHz apart.
            capture.Reset(44_100);   // the visuals still belong to the engine: a take must switch them

            var acr = new FakeAcrCloud();
            AcrCloudKey key = new("https://identify-test.acrcloud.com/", "test-key", "test-secret");
            using var client = new HttpClient(acr);

            string BeganSet;

            using (var recorder = new LiveRecorder(capture, 48_000, 2)
                   { BitDepth = 24, Identifier = new SongIdentifier(client, key) })
            {
                if (!capture.IsLive || capture.SampleRate != 48_000)
                { failures++; log("::error::Recording: the visuals didn't switch to the live input."); }

                // The colon in the name is there to prove Clean turns it into a space rather than
                // failing the path.
                BeganSet = RecordingNames.NextPath(folder, "{name} {take}",
                    new RecordingNameParts("Self-test: set", DateTime.Now, 48_000, 24, "Test"), ".wav");

                recorder.Start(new RecordingTarget(BeganSet, "Self-test set", RecordingNames.DryPath(BeganSet), true));

                // A fixed seed makes the noise, and so the song lookups, the same on every run.
                var random = new Random(7);
                var buffer = new float[441 * 4];
                long frame = 0;

                // 20,000 blocks of 441 frames at 44.1 kHz make 200 seconds; the song changes at
                // 100 s.
                for (var block = 0; block < 20_000; block++)
                {
                    for (var i = 0; i < 441; i++)
                    {
                        var time = frame / 44_100.0;
                        var voice = time < 100.0
                            ? 0.30 * Math.Sin(2 * Math.PI * 220 * time) + 0.20 * Math.Sin(2 * Math.PI * 277 * time)
                              + 0.05 * (random.NextDouble() - 0.5)
                            : 0.30 * Math.Sin(2 * Math.PI * 311 * time) + 0.20 * Math.Sin(2 * Math.PI * 466 * time)
                              + 0.20 * (random.NextDouble() - 0.5);

                        // Inputs 1 and 2 carry a loud constant; seeing it in the file would mean
                        // the wrong pair was recorded.
                        buffer[i * 4] = 0.9f; buffer[i * 4 + 1] = -0.9f;
                        // The second channel is half the first, which the peak check after reading
                        // relies on.
                        buffer[i * 4 + 2] = (float)voice; buffer[i * 4 + 3] = (float)(voice * 0.5);
                        frame++;
                    }

                    recorder.Write(buffer, 441, 4, 2, 44_100);

                    // Block 15,000 is 150 s in, the point the marker check looks for.
                    if (block == 15_000)
                        recorder.MarkTrack();   // a mark by hand, half-way through the second song

                    // Never let the engine outrun the disk in the test: it would let go what was written.
                    while (recorder.Queued > TimeSpan.FromSeconds(5))
                        Thread.Sleep(1);
                }

                // Read while the take is still open; after StopAsync the path must no longer be
                // listed.
                var kept = RecordingsInProgress.Contains(BeganSet);

                if (!recorder.StopAsync().Wait(TimeSpan.FromSeconds(30)))
                { failures++; log("::error::Recording: the file took more than 30 seconds to finish."); }

                if (!kept || RecordingsInProgress.Contains(BeganSet))
                { failures++; log("::error::Recording: the file wasn't kept out of the library while it was being written, or was still kept out afterwards."); }

                if (recorder.Dropped > TimeSpan.Zero)
                { failures++; log($"::error::Recording: {recorder.Dropped.TotalSeconds:0.0} s of sound were let go."); }
            }

            if (capture.IsLive || capture.SampleRate != 44_100)
            { failures++; log("::error::Recording: the visuals didn't go back to the player after the Record window closed."); }

            var wav = Directory.GetFiles(folder, "*.wav").FirstOrDefault(f => !f.Contains("(dry)", StringComparison.Ordinal));

            if (wav is null)
            {
                log("::error::Recording: no WAV file was saved.");
                return failures + 1;
            }

            using (var reader = new WaveFileReader(wav))
            {
                var length = reader.TotalTime.TotalSeconds;

                // Inputs 3 and 4 were recorded: the right channel is half the left.
                float[] samples = new float[96_000];
                // 96,000 samples are the first second of both channels at 48 kHz; the first 48,000
                // are skipped as the lead-in.
                reader.ToSampleProvider().Read(samples, 0, samples.Length);

                var outputLeft = samples.Skip(48_000).Where((_, i) => i % 2 == 0).Max(MathF.Abs);
                var outputRight = samples.Skip(48_000).Where((_, i) => i % 2 == 1).Max(MathF.Abs);

                // A peak above 0.6 means the 0.9 signal of inputs 1 and 2 got in; the voice itself
                // never reaches 0.6.
                if (reader.WaveFormat.SampleRate != 48_000 || reader.WaveFormat.BitsPerSample != 24
                    || Math.Abs(length - 200.0) > 1.0 || outputLeft > 0.6
                    || Math.Abs(outputRight * 2 - outputLeft) > 0.05)
                {
                    failures++;
                    log($"::error::Recording: the file came out as {reader.WaveFormat}, {length:0.0} s, peaks {outputLeft:0.00}/{outputRight:0.00} (wanted 48 kHz 24-bit, 200 s, channels 3 and 4).");
                }
            }

            var marks = TrackMarkers.Read(wav);

            // The mark at 0 s comes from the start of the take and the one near 150 s from
            // MarkTrack; both must be present.
            if (marks.Count < 2 || marks[0].Start != TimeSpan.Zero || !marks.Any(m => Math.Abs(m.Start.TotalSeconds - 150.0) < 1.0))
            { failures++; log("::error::Recording: the track marks read back as " + string.Join(", ", marks.Select(m => $"{m.Title} at {m.Start.TotalSeconds:0.0} s")) + "."); }

            var heard = marks.Where(m => m.Start == TimeSpan.Zero || Math.Abs(m.Start.TotalSeconds - 150.0) < 1.0).Select(m => m.Title).ToList();

            string problem = acr.Problem;

            if (problem is not null)
            { failures++; log("::error::Recording: a song lookup was sent wrongly: " + problem); }
            else if (heard.Count != 2 || heard[0] != "Test Artist - Song A" || heard[1] != "Test Artist - Song B")
            { failures++; log($"::error::Recording: the songs weren't named from ACRCloud's answers ({acr.Requests} lookups): {string.Join(", ", marks.Select(m => $"{m.Title} at {m.Start.TotalSeconds:0.0} s"))}."); }

            // Only a warning: the change is found from the sound itself, so how exact it is is not
            // a pass or fail.
            if (!marks.Any(m => Math.Abs(m.Start.TotalSeconds - 100.0) < 5.0))
                log($"::warning::Recording: Lucent didn't hear the song change at 100 s (marks: {string.Join(", ", marks.Select(m => $"{m.Start.TotalSeconds:0.0} s"))}).");

            var cue = Path.ChangeExtension(wav, ".cue");

            if (!File.Exists(cue) || !File.Exists(RecordingNames.DryPath(wav)))
            { failures++; log("::error::Recording: the .cue sheet or the copy without plugins is missing."); }

            if (!decode(wav))
                failures++;

            failures += CheckAnswers(log);
            failures += CheckMonoMix(folder, log);

            if (failures == 0)
                log($"Recording: saved {Path.GetFileName(wav)} from a made-up input with {marks.Count} tracks marked: {string.Join(", ", marks.Select(m => $"{m.Title} at {m.Start.TotalSeconds:0.0} s"))} ({acr.Requests} song lookups).");
        }
        catch (Exception ex)
        {
            failures++;
            log($"::error::Recording failed: {ex}");
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide or add to the counted failures.
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception) { }
        }

        return failures;
    }

    /// <summary>
    /// Two wires in one input, mixed into one channel. What matters is the mix does not roar up as two
    /// inputs are added together: 0.4 and 0.2 must come out as 0.3.
    /// </summary>
    private static int CheckMonoMix(string folder, Action<string> log)
    {
        var capture = new AudioCapture();
        capture.Reset(48_000);

        var path = Path.Combine(folder, "mono mix.wav");
        using (var recorder = new LiveRecorder(capture, 48_000, 1) { BitDepth = 32, SumPair = true, DetectSongChanges = false })
        {
            recorder.Start(new RecordingTarget(path, "mono mix", null, false));

            // 960 samples are 480 frames of two channels, 0.4 on the first and 0.2 on the second.
            var block = Enumerable.Range(0, 960).Select(i => i % 2 == 0 ? 0.4f : 0.2f).ToArray();   // 0.4 + 0.2 each frame

            for (var b = 0; b < 100; b++)
                recorder.Write(block, 480, 2, 0, 48_000);

            recorder.StopAsync().Wait(TimeSpan.FromSeconds(30));
        }

        using var reader = new WaveFileReader(path);
        var samples = new float[4800];
        var read = reader.ToSampleProvider().Read(samples, 0, samples.Length);

        // An averaged mix gives 0.3; a plain sum would give 0.6 and fail here.
        if (reader.WaveFormat.Channels != 1 || read == 0 || samples.Take(read).Any(x => Math.Abs(x - 0.3f) > 0.001f))
        {
            log($"::error::Recording: inputs 1 + 2 mixed to mono came out as {reader.WaveFormat.Channels} channel(s), first sample {samples[0]:0.000} (wanted 1 channel at 0.300).");
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Identification against three shapes of ACRCloud's answer: not recognised, a bad key, and an
    /// unreadable answer; then an ACRCloud key saved and read back.
    /// </summary>
    private static int CheckAnswers(Action<string> log)
    {
        SongLookup miss = SongIdentifier.Read("""{"status":{"msg":"No result","code":1001,"version":"1.0"}}""");
        SongLookup noKey = SongIdentifier.Read("""{"status":{"msg":"Invalid access key","code":3001,"version":"1.0"}}""");
        SongLookup broken = SongIdentifier.Read("<html>Bad gateway</html>");

        if (miss.Song is not null || miss.Problem is not null || !noKey.KeyProblem || broken.Problem is null)
        { log("::error::Recording: ACRCloud's 'no result', 'invalid key' or an unreadable answer was taken the wrong way."); return 1; }

        // The secret holds a quote so that saving has to escape it and reading it back must undo
        // that.
        AcrCloudKey stored = AcrCloudKey.FromText(new AcrCloudKey("identify-eu-west-1.acrcloud.com", "a", "b\"c").ToText());

        if (stored is null || stored.AccessSecret != "b\"c" || AcrCloudKey.FromText("not a key") is not null)
        { log("::error::Recording: an ACRCloud key didn't survive being saved and read back."); return 1; }

        return 0;
    }

    /// <summary>
    /// Stands in for ACRCloud's servers and names each clip by the stronger of two tones in it, which is
    /// what tells one song from the next here. Keeps what was wrong with a request it was sent.
    /// </summary>
    private sealed class FakeAcrCloud : HttpMessageHandler
    {
        private int _requests;
        public int Requests => Volatile.Read(ref _requests);
        public string Problem { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Interlocked.Increment(ref _requests);

            var fields = new Dictionary<string, byte[]>();
            if (request.Content is MultipartFormDataContent form)
                foreach (var part in form)
                    fields[part.Headers.ContentDisposition?.Name?.Trim('"') ?? string.Empty]
                        = await part.ReadAsByteArrayAsync(cancel);

            // The signature is computed again from the timestamp that was sent, so a wrong secret
            // or order of fields shows up as a mismatch.
            var expected = SongIdentifier.Sign(new("x", "test-key", "test-secret"), Field("timestamp"));

            // Any fault is recorded and answered as ACRCloud's invalid signature, code 3014, so
            // the recorder sees a realistic rejection.
            if (request.RequestUri?.ToString() != "https://identify-test.acrcloud.com/v1/identify"
                || Field("access_key") != "test-key" || Field("signature") != expected
                || Field("data_type") != "audio" || Field("signature_version") != "1"
                || !fields.TryGetValue("sample", out var audio)
                || Field("sample_bytes") != audio.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
            {
                Problem = $"to {request.RequestUri} with fields {string.Join(", ", fields.Keys)}";
                return Answer("""{"status":{"msg":"Invalid signature","code":3014,"version":"1.0"}}""");
            }

            using var clip = new WaveFileReader(new MemoryStream(audio));
            var samples = new float[(int)clip.SampleCount];
            clip.ToSampleProvider().Read(samples, 0, samples.Length);

            // The first song's tone names it Song A; the later song's, Song B.
            var song = Strength(samples, clip.WaveFormat.SampleRate, 220) > Strength(samples, clip.WaveFormat.SampleRate, 311)
                ? "Song A" : "Song B";

            return Answer($$$"""{"status":{"msg":"Success","code":0,"version":"1.0"},"metadata":{"music":[{"title":"{{{song}}}","artists":[{"name":"Test Artist"}],"album":{"name":"Test Album"},"score":100}]}}""");

            string Field(string name) => fields.TryGetValue(name, out var value) ? Encoding.UTF8.GetString(value) : string.Empty;
        }

        private static HttpResponseMessage Answer(string json)
            => new(System.Net.HttpStatusCode.OK) { Content = new StringContent(json) };

        /// <summary>How strongly one pure tone appears in <paramref name="samples"/> (Goertzel's method).</summary>
        private static double Strength(float[] samples, int rate, double hertz)
        {
            // w is the tone's step per sample in radians; at 48 kHz a 220 Hz tone gives about
            // 0.0288.
            var w = 2 * Math.PI * hertz / rate;
            var coeff = 2 * Math.Cos(w);
            double s0 = 0, s1 = 0;

            foreach (var x in samples)
            {
                var s2 = x + coeff * s0 - s1;
                s1 = s0;
                s0 = s2;
            }

            // This gives the squared size of the tone after the last sample; the values are only
            // compared with each other, never used as units.
            return s0 * s0 + s1 * s1 - coeff * s0 * s1;
        }
    }
}
