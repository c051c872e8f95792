namespace Lucent.Video;

/// <summary>Keeps parts of an MP4/MOV video and writes a new file that contains nothing else
///          (see Mp4Movie for how the file is taken apart and put back together).</summary>
public static class Mp4Cutter
{
    internal const int LeadPictures = 30;

    /// <summary>The extensions that can be cut this way: MP4, its .m4v form and the
    ///          QuickTime variant of MP4.</summary>
    public static readonly IReadOnlySet<string> Extensions = new HashSet<string>(
        new[] { ".mp4", ".m4v", ".mov" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether CutVideo can cut a video of this path at all. MP4 and MOV only.</summary>
    public static bool CanCut(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>Reads the index of the video at this path. Throws VideoCutException (in plain language)
    ///          when the file can't be read or its index is damaged.</summary>
    public static Mp4Movie Read(string path)
    {
        try { using var stream = File.OpenRead(path); return Mp4Movie.Read(stream, path); }
        catch (VideoCutException) { throw; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new VideoCutException("The video couldn't be read: " + error.Message, error);
        }
        // A damaged file's index can claim reads or sizes the file does not have.
        catch (Exception error) when (error is EndOfStreamException or ArgumentException
                                            or IndexOutOfRangeException or OverflowException or InvalidDataException)
        {
            throw new VideoCutException("The video's index looks damaged, so it can't be cut without re-encoding.",
                                        error);
        }
    }

    /// <summary>Writes the video's first sound track on its own to the target, over its whole
    ///          length. Does nothing (returns false) when the video has no sound to take out.</summary>
    public static bool WriteSound(Mp4Movie movie, string target, CancellationToken cancellation = default)
    {
        // Tracks without samples are passed over, so an empty sound track counts as no sound.
        var sound = movie.Tracks.FirstOrDefault(t => t.IsSound && t.Samples.Length > 0);
        if (sound == null) return false;
        try
        {
            using var input  = File.OpenRead(movie.Path);
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            movie.WriteCut(input, output, new[] { new VideoRange(0, movie.Duration) }, sound, null, cancellation);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new VideoCutException("The video's sound couldn't be read: " + error.Message, error);
        }
    }

    /// <summary>Writes the first video track from the clean point at or before `from` up to the
    ///          first clean point at or after `to`, without re-encoding. Returns the time the
    ///          written part starts at.</summary>
    internal static double WritePictures(Mp4Movie movie, double from, double to, string target,
                                         CancellationToken cancellation)
    {
        // Throws when the video has no video track with samples.
        var video = movie.Tracks.First(t => t.IsVideo && t.Samples.Length > 0);
        var start = movie.SnapStart(from);
        // The part ends at the first clean point at or after `to`, or at the last one.
        var end = video.CleanPoints.FirstOrDefault(point => point.Time >= to - 0.0005,
                                                   video.CleanPoints[^1]).Time;
        var ranges = new List<VideoRange> { new VideoRange(start, end) };
        // When the part runs to the last clean point, the stretch from the previous keyframe is
        // repeated until half a second is covered (at most 64 ranges in all).
        if (end >= video.CleanPoints[^1].Time - 0.0005)
        {
            // Falls back to `start` when no keyframe lies inside the part; if that equals `end`,
            // nothing is added to `held` and only the 64-range cap ends the loop.
            var previous = movie.Keyframes.LastOrDefault(time => time < end - 0.0005 && time >= start - 0.0005,
                                                         start);
            // Each pass adds the span from the previous keyframe to the end. With keyframes at 9.8
            // and 10.0 seconds, `held` goes 0, 0.2, 0.4 and stops at 0.6, giving three repeats
            // plus the first range.
            for (var held = 0.0; held < 0.5 && ranges.Count < 64;
                 held += end - previous)
                ranges.Add(new VideoRange(previous, end));
        }
        using var input  = File.OpenRead(movie.Path);
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        movie.WriteCut(input, output, ranges, video, null, cancellation, true);
        return start;
    }

    /// <summary>Cuts the video to the ranges kept — whatever falls outside them is what goes.</summary>
    public static void Write(Mp4Movie movie, IReadOnlyList<VideoRange> keep, string target,
                             IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        // Snap moves each kept range to points that can be cut without re-encoding; an empty
        // result means nothing usable was kept.
        var ranges = movie.Snap(keep);
        if (ranges.Count == 0)
            throw new VideoCutException("Nothing of the video would be left.");
        var started = false;
        try
        {
            using var input  = File.OpenRead(movie.Path);
            // CreateNew makes the cut fail rather than overwrite a file already at the target;
            // WriteSound and WritePictures use Create and do replace it.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
            // Set only once the output exists, so a failure in opening the input or creating the
            // output never deletes a file this call did not make.
            started = true;
            movie.WriteCut(input, output, ranges, progress: progress, cancellation: cancellation);
        }
        catch (Exception error)
        {
            // A half-written cut is removed; a failure to delete it is swallowed so the original
            // error is the one thrown.
            if (started) { try { File.Delete(target); } catch (IOException) { } }
            if (error is IOException or UnauthorizedAccessException)
                throw new VideoCutException("The cut video couldn't be written: " + error.Message, error);
            throw;
        }
    }
}
