using System.Diagnostics;
using System.IO;
using System.Threading;
using LibVLCSharp.Shared;
using NAudio.Wave;
using Lucent.Video;

namespace Lucent.Audio;

/// <summary>
/// Decodes formats without a .NET decoder by transcoding their sound to PCM with the libVLC
/// runtime Lucent already ships for video. Opening is synchronous, so it belongs on a background
/// thread; the decode itself runs faster than realtime.
/// </summary>
public static class LibVlcAudioDecoder
{
    /// <summary>
    /// How far before the first decode's matched frames the replay of the file's end starts.
    /// </summary>
    private const double TailOverlapSeconds = 1.5;

    /// <summary>
    /// Frames at the end of the first decode that aren't kept when the replay supplies the end.
    /// </summary>
    private const int UntrustedFrames = 4096;

    /// <summary>
    /// Frames of the first decode searched for in the replay to align the two.
    /// </summary>
    private const int MatchFrames = 2048;

    /// <summary>
    /// The longest stretch of sound, in seconds, a replay is used to recover.
    /// </summary>
    private const double MaxReplaySeconds = 8;

    public static WaveStream Open(string path, CancellationToken cancellation = default)
    {
        if (Ac3Matroska.IsRawAc3(path))
        {
            // A raw '.ac3' stream is wrapped in Matroska before libVLC decodes it.
            string wrapped = Path.Combine(Path.GetTempPath(), $"Lucent-decode-{Guid.NewGuid():N}.mka");
            try
            {
                Ac3Matroska.Wrap(path, wrapped);
                // The stream is opened before the finally deletes the temporary file, since the
                // decode reads from its own WAV.
                return OpenDirectly(wrapped, cancellation);
            }
            finally
            {
                DeleteQuietly(wrapped);
            }
        }
        if (OggFlac.IsOggFlac(path))
        {
            // Ogg FLAC is remuxed to a plain FLAC file before libVLC decodes it.
            string wrapped = Path.Combine(Path.GetTempPath(), $"Lucent-decode-{Guid.NewGuid():N}.flac");
            try
            {
                OggFlac.Remux(path, wrapped);
                return OpenDirectly(wrapped, cancellation);
            }
            finally
            {
                DeleteQuietly(wrapped);
            }
        }
        return OpenDirectly(path, cancellation);
    }

    private static WaveStream OpenDirectly(string path, CancellationToken cancellation)
    {
        LibVLC libVlc = VideoEngine.Get();
        string destination = TempPath();
        try
        {
            long duration = Transcode(libVlc, Path.GetFullPath(path), destination, cancellation);
            PcmFileReader? first = PcmFileReader.TryOpen(destination);
            long counted = first is null ? 0 : first.Length / first.WaveFormat.BlockAlign;
            int rate = first?.WaveFormat.SampleRate ?? 48000;
            // Overshoot is how many frames the reported duration expects beyond those decoded; at
            // 48000 Hz, 10 ms is 480 frames.
            long overshoot = duration * rate / 1000 - counted;
            // Sound is missing when libVLC reported no duration, or the transcode ended at
            // least 10 ms short of the duration it reported.
            bool missing = duration == 0 || overshoot >= rate / 100;

            // Below 6144 frames, fewer than UntrustedFrames plus MatchFrames, there is too little
            // decode to align a replay against.
            if (first is null || counted < UntrustedFrames + MatchFrames)
            {
                // A short decode that isn't missing anything is already complete.
                if (first is not null && counted > 0 && !missing)
                    return new DecodedFile(first, counted, [], destination);
                first?.Dispose();
                // Only a file of up to eight seconds that also came up short is worth replaying
                // whole; otherwise there is nothing to recover.
                if (duration > MaxReplaySeconds * 1000 || !missing)
                    throw new NotSupportedException("libVLC found no sound it could decode in " + Path.GetFileName(path) + ".");

                // Next to no sound from a short file: it is replayed whole through libVLC's
                // file audio output instead.
                DeleteQuietly(destination);
                // The replay writes to the same destination, so the first output is deleted first.
                Replay(path, 0, destination, cancellation);
                PcmFileReader? second = PcmFileReader.TryOpen(destination);
                if (second is null || second.Length == 0)
                {
                    second?.Dispose();
                    throw new NotSupportedException("libVLC found no sound it could decode in " + Path.GetFileName(path) + ".");
                }
                // DecodedFile owns the destination from here on and deletes it on disposal.
                return new DecodedFile(second, second.Length / second.WaveFormat.BlockAlign, [], destination);
            }

            // The transcode ended short of the reported duration: its last frames are
            // replaced by a replay of the file's end, aligned to what was already decoded.
            if (missing && overshoot <= rate * (long)MaxReplaySeconds)
            {
                (long Frames, float[] Tail)? tail = FindEnd(path, first, cancellation);
                if (tail is { } found)
                    return new DecodedFile(first, found.Frames, found.Tail, destination);
            }
            return new DecodedFile(first, counted, [], destination);
        }
        catch
        {
            // On failure nothing owns the temporary WAV, so it is removed before rethrowing.
            DeleteQuietly(destination);
            throw;
        }
    }

    private static string TempPath() =>
        Path.Combine(Path.GetTempPath(), $"Lucent-decode-{Guid.NewGuid():N}.wav");

    /// <summary>Transcodes the file's sound to 32-bit float PCM WAV and returns its duration in ms.</summary>
    private static long Transcode(LibVLC libVlc, string path, string destination, CancellationToken cancellation)
    {
        using Media media = new(libVlc, path, FromType.FromPath);
        // Backslashes and quotes in the destination are escaped for the sout chain.
        string file = destination.Replace("\\", "\\\\").Replace("'", "\\'");
        // Only audio is sent out, as 32-bit float, so the reader gets fl32 WAV.
        media.AddOption($":sout=#transcode{{acodec=fl32}}:std{{access=file,mux=wav,dst='{file}'}}");
        media.AddOption(":no-sout-video");
        media.AddOption(":no-sout-spu");
        media.AddOption(":no-sout-all");
        Run(media, limit: null, cancellation);
        // A duration of zero or below is returned as 0, which OpenDirectly treats as sound
        // missing.
        return media.Duration > 0 ? media.Duration : 0;
    }

    /// <summary>
    /// Plays the file from <paramref name="startSeconds"/> through libVLC's file audio
    /// output, which writes it to <paramref name="destination"/> as 32-bit float WAV.
    /// The replay is given at most fourteen and a half seconds.
    /// </summary>
    private static void Replay(string path, double startSeconds, string destination, CancellationToken cancellation)
    {
        using LibVLC replayVlc = new(
            "--quiet", "--no-video", "--no-xlib",
            "--aout=afile", "--audiofile-format=float32", "--audiofile-wav",
            "--no-audio-time-stretch", "--audio-replay-gain-mode=none",
            "--audiofile-file=" + destination);
        using Media media = new(replayVlc, Path.GetFullPath(path), FromType.FromPath);
        if (startSeconds > 0)
            media.AddOption(":start-time=" + startSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        // Cancellation and the stall check in Run still apply inside the 14.5 s cap.
        Run(media, TimeSpan.FromSeconds(14.5), cancellation);
    }

    /// <summary>
    /// Replays the file's end and finds the first decode's last trusted frames in it: the
    /// number of frames of the first decode to keep and the replay's sound that follows
    /// them, or null when the replay doesn't fit or doesn't match.
    /// </summary>
    private static (long Frames, float[] Tail)? FindEnd(string path, PcmFileReader decoded, CancellationToken cancellation)
    {
        WaveFormat format = decoded.WaveFormat;
        int channels = format.Channels;
        // Frames is where the kept part of the first decode ends; the needle is the MatchFrames
        // just before it.
        long frames = decoded.Length / format.BlockAlign - UntrustedFrames;
        // At 48000 Hz with 480000 kept frames the replay starts at (480000 − 2048)/48000 − 1.5 ≈
        // 8.46 s, so the needle falls about 1.5 s into it.
        double overlap = Math.Max(0, (frames - MatchFrames) / (double)format.SampleRate - TailOverlapSeconds);
        string replay = TempPath();
        try
        {
            Replay(path, overlap, replay, cancellation);
            using PcmFileReader? played = PcmFileReader.TryOpen(replay);
            // Samples are compared by index, so a replay in another layout or rate can't be
            // aligned.
            if (played is null || played.WaveFormat.Channels != channels || played.WaveFormat.SampleRate != format.SampleRate) return null;
            float[] ending = ReadAll(played);

            // The last frames before the untrusted end are searched for in the replay,
            // starting where the replay's start time puts them.
            float[] needle = new float[MatchFrames * channels];
            decoded.Position = (frames - MatchFrames) * format.BlockAlign;
            decoded.ToSampleProvider().Read(needle, 0, needle.Length);
            // The reader is rewound so playback of the first decode starts at its beginning.
            decoded.Position = 0;
            // The replay's start time predicts where the needle sits; the search works outward
            // from there.
            int expected = (int)Math.Max(0, frames - MatchFrames - (long)Math.Round(overlap * format.SampleRate));
            int at = Match(needle, ending, channels, expected);
            if (at < 0) return null;

            int after = (at + MatchFrames) * channels;
            // The tail is the replay's sound after the matched needle, which joins the kept frames
            // with no gap.
            return (frames, after < ending.Length ? ending[after..] : []);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The tail is a correction: a replay that fails keeps the end libVLC already handed us.
            return null;
        }
        finally
        {
            DeleteQuietly(replay);
        }
    }

    /// <summary>
    /// The start nearest <paramref name="expected"/> at which <paramref name="haystack"/>
    /// holds <paramref name="needle"/> to within -40 dB of the needle's own energy, or
    /// <c>-1</c> if there is none.
    /// </summary>
    internal static int Match(float[] needle, float[] haystack, int channels, int expected)
    {
        int last = haystack.Length / channels - needle.Length / channels;
        if (last < 0) return -1;
        double energy = 0;
        foreach (float sample in needle) energy += sample * sample;
        // The floor of 1e-6 keeps a silent needle from needing an exact zero difference.
        double budget = Math.Max(1e-6, energy * 0.0001); // -40 dB of the needle itself
        expected = Math.Clamp(expected, 0, last);
        for (int d = 0; d <= last; d++)
        {
            // Offsets are tried in the order expected, −1, +1, −2, +2, …, so the nearest match
            // wins.
            int[] positions = d == 0 ? [expected] : [expected - d, expected + d];
            foreach (int p in positions)
            {
                if (p < 0 || p > last) continue;
                double difference = 0;
                int from = p * channels;
                // A candidate is dropped as soon as its error passes the budget.
                for (int i = 0; i < needle.Length && difference <= budget; i++)
                {
                    float gap = haystack[from + i] - needle[i];
                    difference += gap * gap;
                }
                if (difference <= budget) return p;
            }
        }
        return -1;
    }

    private static float[] ReadAll(WaveStream stream)
    {
        ISampleProvider provider = stream.ToSampleProvider();
        var collected = new List<float>();
        float[] buffer = new float[16384];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            collected.AddRange(buffer.AsSpan(0, read));
        return collected.ToArray();
    }

    /// <summary>Plays the media to its end, failing if libVLC can't or hangs.</summary>
    /// <param name="limit">How long the decode may take in all, or null for no limit.</param>
    private static void Run(Media media, TimeSpan? limit, CancellationToken cancellation)
    {
        using var player = new MediaPlayer(media);
        using var ended = new ManualResetEventSlim();
        bool failed = false;
        player.EndReached += (_, _) => ended.Set();
        player.EncounteredError += (_, _) => { failed = true; ended.Set(); };
        if (!player.Play()) throw new NotSupportedException("libVLC couldn't start decoding the file.");

        long lastTime = -1;
        var sinceProgress = Stopwatch.StartNew();
        var sincePlay = Stopwatch.StartNew();
        // Every 250 ms the cap, cancellation and progress are checked; a player time unchanged for
        // 30 s counts as hung.
        while (!ended.Wait(250))
        {
            if (limit is { } cap && sincePlay.Elapsed > cap)
            {
                player.Stop();
                throw new NotSupportedException("libVLC took too long decoding the file.");
            }
            if (cancellation.IsCancellationRequested)
            {
                player.Stop();
                cancellation.ThrowIfCancellationRequested();
            }
            long time = player.Time;
            if (time != lastTime)
            {
                lastTime = time;
                sinceProgress.Restart();
            }
            else if (sinceProgress.Elapsed > TimeSpan.FromSeconds(30))
            {
                player.Stop();
                throw new NotSupportedException("libVLC stopped making progress decoding the file.");
            }
        }
        player.Stop();
        if (failed) throw new NotSupportedException("libVLC couldn't decode the file.");
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    private sealed class DecodedFile : WaveStream
    {
        private readonly PcmFileReader _file;
        private readonly byte[] _tail;
        private readonly string _path;
        private readonly long _keep;
        private long _position;
        public DecodedFile(PcmFileReader file, long keepFrames, float[] tail, string path)
        {
            _file = file;
            // Keep and the tail are byte counts; the tail's floats become bytes in the file's fl32
            // layout.
            _keep = keepFrames * file.WaveFormat.BlockAlign;
            _tail = new byte[tail.Length * 4];
            Buffer.BlockCopy(tail, 0, _tail, 0, _tail.Length);
            _path = path;
        }

        public override WaveFormat WaveFormat => _file.WaveFormat;
        public override long Length => _keep + _tail.Length;
        public override long Position
        {
            get => _position;
            set
            {
                // Positions are snapped to whole frames and clamped to the stitched length.
                _position = Math.Clamp(value / WaveFormat.BlockAlign * WaveFormat.BlockAlign, 0, Length);
                // Past _keep only _position moves; Read takes the tail from there.
                if (_position <= _keep) _file.Position = _position;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count -= count % WaveFormat.BlockAlign;
            int total = 0;
            if (_position < _keep)
            {
                total = _file.Read(buffer, offset, (int)Math.Min(count, _keep - _position));
                _position += total;
                // A file shorter than _keep jumps straight to the tail, so a read isn't left stuck
                // before it.
                if (total == 0) _position = _keep;
            }
            if (total < count && _position >= _keep)
            {
                int from = (int)(_position - _keep);
                int copied = Math.Min(count - total, _tail.Length - from);
                if (copied > 0)
                {
                    Buffer.BlockCopy(_tail, from, buffer, offset + total, copied);
                    total += copied;
                    _position += copied;
                }
            }
            return total;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _file.Dispose();
                DeleteQuietly(_path);
            }
            base.Dispose(disposing);
        }
    }
}
