namespace Lucent.Radio;

/// <summary>
/// Plays a second of HLS in MP4 pieces with init sections through the whole path a radio
/// stream takes: HlsStream's playlist and codec, RadioDecoder's choice of decoder, and the
/// decoder itself. The stream is served out of a folder by a handler instead of a server.
/// It holds a 440 Hz tone, so the length and pitch read off what came out can be checked,
/// along with its codec and title.
/// </summary>
public static class RadioSelfTest
{
    /// <summary>Answers the playlist's requests out of a folder, by file name only, so a
    /// request can't reach outside it.</summary>
    sealed class FolderHandler(string folder) : System.Net.Http.HttpMessageHandler
    {
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(
            System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // GetFileName drops every directory part, so a path such as "/a/../x.ts" still reads
            // folder/x.ts.
            var path = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(request.RequestUri!.AbsolutePath));
            var response = System.IO.File.Exists(path) ? new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK)
                { Content = new System.Net.Http.ByteArrayContent(System.IO.File.ReadAllBytes(path)) }
                : new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            // The response carries the request it answers, as one from a server would.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    /// <summary>Seconds long the stream is, and the pitch the check looks for in it.</summary>
    const double Seconds = 1, ToneHz = 440;

    /// <summary>The title the test stream's metadata gives.</summary>
    const string Title = "Lucent - Self-test";

    /// <summary>Plays and checks the test stream in a folder: 0 on a pass or when no
    /// folder is given, 1 with the error written to the log.</summary>
    public static int Run(Action<string> log, string? folder)
    {
        // No folder means the self-test wasn't asked for, which counts as a pass.
        if (folder is null) return 0;
        if (!File.Exists(Path.Combine(folder, "program.m3u8")))
        {
            log($"::error::No HLS test stream at {folder}.");
            return 1;
        }

        try
        {
            var opened = System.Diagnostics.Stopwatch.StartNew();
            using var http = new System.Net.Http.HttpClient(new FolderHandler(folder));
            // The ".invalid" top-level name never resolves, so only FolderHandler can answer
            // requests to it.
            var address = new Uri("http://self-test.invalid/program.m3u8");
            var playlist = File.ReadAllText(Path.Combine(folder, "program.m3u8"));
            using var hls = HlsStream.OpenAsync(http, address, playlist,
                "Lucent self-test", CancellationToken.None).GetAwaiter().GetResult();
            // The HLS stream is wrapped in IcyStream, as a played radio stream is, so the same
            // decoder path runs.
            using var decoder = RadioDecoder.Open(new IcyStream(hls, 0), hls.Codec);
            (double seconds, double frequency) = Measure(decoder);
            // Tolerances: 0.95 to 1.1 s of audio, and a pitch within 22 Hz of the tone, i.e. 418
            // to 462 Hz.
            var passed = hls.Codec == RadioCodec.Aac && seconds is >= 0.95 and <= 1.1 &&
                         Math.Abs(frequency - ToneHz) <= 22 && hls.Title == Title;
            // The time covers opening the playlist, fetching and decoding, not just opening.
            var detail = $"Radio HLS in MP4 pieces: {hls.Codec}, {hls.Bitrate} kbps, {decoder.Format.SampleRate} Hz, " +
                         $"{seconds:0.000} s, {frequency:0} Hz, \"{hls.Title}\", in {opened.ElapsedMilliseconds} ms";
            if (!passed)
            {
                log($"::error::{detail}: not the second of {ToneHz:0} Hz tone, titled \"{Title}\", it holds.");
                return 1;
            }
            log(detail);
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure, from opening the playlist to decoding, is reported as a failed run
            // rather than thrown.
            log($"::error::Radio HLS in MP4 pieces couldn't be played: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }

    /// <summary>Reads the decoder out whole, one buffer at a time. The audio's length is
    /// counted in one channel's samples, and the frequency is the number of rises past 0.2
    /// per second of audio that has any sample louder than 0.2.</summary>
    static (double Seconds, double Frequency) Measure(RadioDecoder decoder)
    {
        // MemoryMarshal.Cast reads the bytes as 32-bit floats. Any bytes past the last whole float
        // in a read are left out of the count.
        var buffer = new byte[32_768];
        int channels = decoder.Format.Channels;
        long samples = 0, loud = 0, cycles = 0;
        bool above = false;

        int n;
        while ((n = decoder.Next(buffer)) >= 0)
        {
            var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, n));
            // Samples are interleaved by channel, so stepping by the channel count reads only the
            // first channel. Length is then in frames, not samples.
            for (int i = 0; i < floats.Length; i += channels)
            {
                float value = floats[i];
                samples++;
                // A rise counts only after the signal has dropped below -0.2 since the last one,
                // so wobble around 0.2 isn't counted twice. A 1 s 440 Hz tone gives about 440.
                if (!above && value > 0.2f) { above = true; cycles++; }
                else if (above && value < -0.2f) above = false;
                if (Math.Abs(value) > 0.2f) loud++;
            }
        }

        // Example: 48,000 first-channel samples at 48,000 Hz is 1.000 s.
        double seconds = (double)samples / decoder.Format.SampleRate;
        double loudSeconds = loud > 0 ? Math.Min(seconds, 1.0) : 0;
        // Example: 440 rises over 1.0 loud second reads 440 Hz. Audio with no sample past 0.2
        // reads 0 Hz.
        return (seconds, loudSeconds > 0 ? cycles / loudSeconds : 0);
    }
}
