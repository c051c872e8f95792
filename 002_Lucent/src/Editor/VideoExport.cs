using System.IO.Compression;
using LibVLCSharp.Shared;
using Lucent.Export;
using Lucent.Video;

namespace Lucent.Editor;

/// <summary>What Export Pictures and Export GIF are to do this time.</summary>
public sealed record FrameExportChoice
{
    /// <summary>True for a GIF, false for individual pictures.</summary>
    public bool Gif { get; init; }

    /// <summary>How many pictures a second, or no value for every one of the movie's.</summary>
    public double? PerSecond { get; init; }

    /// <summary>How pictures are saved; PNG when there's no JPEG encoder to use.</summary>
    public FrameImageFormat Format { get; init; }

    /// <summary>Where they're to go.</summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>The GIF's width; 0 keeps the movie's width.</summary>
    public int GifWidth { get; init; } = 480;

    /// <summary>How many pictures a GIF shows a second.</summary>
    public int GifRate { get; init; } = 15;

    /// <summary>Whether the animation plays again from the start.</summary>
    public bool Loop { get; init; } = true;

    /// <summary>Whether the GIF's colors are dithered.</summary>
    public bool Dither { get; init; } = true;

    /// <summary>Where a GIF is to be saved.</summary>
    public string GifPath { get; init; } = string.Empty;
}

/// <summary>Exports an edited movie's pictures, as files of their own or as an animated GIF.</summary>
public static class VideoExport
{
    /// <summary>A GIF whose pictures would need more memory than this is not made.</summary>
    public const long GifMemoryLimit = 1_073_741_824;

    /// <summary>How many seconds past a sync picture one piece cut for reading may reach.</summary>
    const double PieceSeconds = 10;

    /// <summary>Encodes a picture as JPEG, given its pixels, width, height, stride and quality. When it isn't set, pictures are saved as PNG.</summary>
    public static Func<IntPtr, int, int, int, int, byte[]>? EncodeJpeg { get; set; }

    /// <summary>The widths offered for a GIF, 0 for the video's own.</summary>
    public static readonly IReadOnlyList<int> GifWidths = [320, 480, 640, 0];
    /// <summary>The rates offered for a GIF, in pictures a second.</summary>
    public static readonly IReadOnlyList<int> GifRates = [10, 15, 24];

    /// <summary>Whatever was chosen last, for the next time the Export screen is opened.</summary>
    public static FrameExportChoice LastChoice { get; set; } = new();

    /// <summary>The pictures shown between <paramref name="from"/> and <paramref name="to"/> in the edited time: every one of the movie's, or, with <paramref name="perSecond"/> given, the one showing at each of that many moments a second.</summary>
    public static IReadOnlyList<VideoExportPicture> Pictures(VideoEdit video, double from, double to, double? perSecond = null)
    {
        // Each kept range's pictures are placed in edited time by adding the lengths of the kept
        // ranges before it, so a picture 0.2 s into the second range of a 3 s first range lands at
        // 3.2.
        var times = video.Movie.PictureTimes;
        var all = new List<VideoExportPicture>();
        double edited = 0;
        for (int i = 0; i < video.Kept.Count; i++)
        {
            var range = video.Kept[i];
            // The 1 µs slack keeps a picture sitting exactly on a range's start and drops one
            // exactly on its end, despite rounding in the stored times.
            for (int j = LowerBound(times, range.Start - 0.000_001); j < times.Count && times[j] < range.End - 0.000_001; j++)
            {
                // The Max keeps a picture that starts just before the range from getting an edited
                // time earlier than the range itself.
                all.Add(new VideoExportPicture(times[j], edited + Math.Max(0, times[j] - range.Start), i));
            }
            edited += range.Length;
        }

        double end = edited;
        // A picture lasts until the next one starts; the last one lasts to the end of the edited
        // movie.
        double ended(int i) => i + 1 < all.Count ? all[i + 1].Edited : end;
        // A picture is kept if any part of its showing overlaps the span, so a span starting
        // mid-picture still includes that picture.
        var block = all.Where((picture, i) => picture.Edited < to - 0.000_001 && ended(i) > from + 0.000_001).ToList();

        // Null, zero, negative and NaN rates all mean every picture in the span.
        if (perSecond is not > 0)
        {
            return block;
        }

        var chosen = new List<VideoExportPicture>();
        int index = 0;
        for (int k = 0; ; k++)
        {
            double at = from + k / perSecond.Value;
            // Moments are taken from the start of the span up to just before its end, so at 2 a
            // second a 1.5 s span gives moments 0, 0.5 and 1.
            if (at >= to - 0.000_001 || all.Count == 0)
            {
                break;
            }

            // The index only moves forward, which is right because the moments rise; it stops on
            // the last picture that has started by the moment, so the picture showing then is
            // chosen.
            while (index + 1 < all.Count && all[index + 1].Edited <= at + 0.000_001)
            {
                index++;
            }

            chosen.Add(all[index]);
        }

        return chosen;
    }

    /// <summary>Saves each of these pictures as a file in a new folder inside <paramref name="folder"/>, named for the movie, as <c>{name} {the time}.ext</c>.</summary>
    /// <param name="format">PNG, or JPEG at quality 92. If no JPEG encoder has been given, PNG is written instead.</param>
    /// <param name="progress">Reports each picture written, as a fraction of them.</param>
    public static string SaveFrames(
        VideoEdit video,
        IReadOnlyList<VideoExportPicture> pictures,
        string folder,
        FrameImageFormat format,
        IProgress<double>? progress,
        CancellationToken cancellation)
    {
        // Without an encoder, JPEG quietly becomes PNG, and the file extension follows.
        if (format == FrameImageFormat.Jpeg && EncodeJpeg == null)
        {
            format = FrameImageFormat.Png;
        }

        string name = Path.GetFileNameWithoutExtension(video.Movie.Path);
        // A new numbered folder is made rather than writing into one that exists already.
        string target = Unique(Path.Combine(folder, name + " frames"));
        string extension = format == FrameImageFormat.Png ? ".png" : ".jpg";
        using var libVlc = VideoEngine.CreateForFrames();
        var (width, height) = VideoPictureReader.SizeOf(libVlc, video.Movie.Path);
        // A width of 0 means libVLC couldn't tell the picture size, so nothing is created.
        if (width == 0)
        {
            throw new InvalidDataException("This video's pictures couldn't be read.");
        }

        Directory.CreateDirectory(target);
        try
        {
            int saved = 0;
            Read(libVlc, video, pictures, width, height, (picture, pixels, stride) =>
                {
                    // Names come from edited time to the millisecond, so two pictures less than
                    // half a millisecond apart would share a name, and the second overwrites the
                    // first.
                    string path = Path.Combine(target, name + " " + TimeCode(picture.Edited) + extension);
                    if (format == FrameImageFormat.Png)
                    {
                        using var file = File.Create(path);
                        PngWriter.Write(file, pixels, width, height, stride, CompressionLevel.Fastest);
                    }
                    else
                    {
                        File.WriteAllBytes(path, EncodeJpeg!(pixels, width, height, stride, 92));
                    }
                    progress?.Report((double)(++saved) / pictures.Count);
                },
                cancellation);
        }
        catch
        {
            // A cancelled or failed export removes the whole folder so no half set is left behind;
            // a folder that can't be removed is left as it is, and the first error is still the
            // one thrown.
            try
            {
                Directory.Delete(target, true);
            }
            catch (IOException)
            {
            }

            throw;
        }

        return target;
    }

    /// <summary>The GIF's width and height given a desired width: even sizes, never scaled up, 0 for the video's own.</summary>
    public static (int Width, int Height) GifSize(int videoWidth, int videoHeight, int width)
    {
        if (videoWidth <= 0 || videoHeight <= 0)
        {
            return (0, 0);
        }

        if (width <= 0 || width >= videoWidth)
        {
            // Sizes are rounded down to even numbers, so 1921×1081 becomes 1920×1080.
            return (videoWidth / 2 * 2, videoHeight / 2 * 2);
        }

        // The height keeps the movie's proportions and is rounded to an even number of at least 2:
        // a width of 480 from 1920×1080 gives 270.
        return (width, Math.Max(2, (int)Math.Round((double)videoHeight * width / videoWidth / 2) * 2));
    }

    /// <summary>Roughly how large a GIF with this many pictures of this size would be, in bytes.</summary>
    public static long EstimateGifBytes(int width, int height, int frames, bool dither)
    {
        // This is a rough figure of 0.55 or 0.4 bytes a pixel, so 100 pictures at 480×270 with
        // dithering come to about 7.1 MB.
        return (long)(width * (long)height * frames * (dither ? 0.55 : 0.4));
    }

    /// <summary>Such a size, as "20 KB" or "1.3 MB".</summary>
    public static string DescribeBytes(long bytes)
    {
        // Sizes below 1 MiB are rounded to the nearest KB and never show as 0 KB.
        return bytes < 1048576 ? $"{Math.Max(1, (bytes + 512) / 1024)} KB" : $"{bytes / 1048576.0:0.0} MB";
    }

    /// <summary>The size of the movie's pictures in pixels.</summary>
    public static (int Width, int Height) PictureSize(VideoEdit video)
    {
        using var libVlc = VideoEngine.CreateForFrames();
        return VideoPictureReader.SizeOf(libVlc, video.Movie.Path);
    }

    /// <summary>Saves the chosen pictures as an animated GIF at this many pictures a second and this width, each picture's delay rounded to hundredths so that they add up to the right time. It's written to <c>target + ".part"</c> first and renamed once finished. Fails with <see cref="InvalidDataException"/>, with nothing written, if the pictures would need more memory than <see cref="GifMemoryLimit"/>.</summary>
    public static void SaveGif(VideoEdit video, IReadOnlyList<VideoExportPicture> pictures, double perSecond, int width, bool loop, bool dither, string target, IProgress<double>? progress, CancellationToken cancellation)
    {
        using var libVlc = VideoEngine.CreateForFrames();
        var (videoWidth, videoHeight) = VideoPictureReader.SizeOf(libVlc, video.Movie.Path);
        var (outWidth, outHeight) = GifSize(videoWidth, videoHeight, width);
        if (outWidth == 0)
        {
            throw new InvalidDataException("This video's pictures couldn't be read.");
        }

        // This counts 3 bytes a pixel for every picture, all held at once until the GIF is
        // written, and the check comes before anything is decoded.
        if ((long)outWidth * outHeight * 3 * pictures.Count > GifMemoryLimit)
        {
            throw new InvalidDataException("That's too long for a GIF this size. Select a shorter stretch, or pick a smaller width.");
        }

        var gif = new GifEncoder(outWidth, outHeight);
        int read = 0;
        Read(libVlc, video, pictures, outWidth, outHeight, (picture, pixels, stride) =>
            {
                int before = gif.Count;
                // Delays are worked out from rounded running totals, so they add up without drift:
                // at 15 a second they go 7, 6, 7, … hundredths, and 15 pictures come to exactly
                // 100.
                int hundredths = (int)(Math.Round((before + 1) * 100 / perSecond) - Math.Round(before * 100 / perSecond));
                gif.Add(pixels, stride, hundredths);
                // Decoding counts for the first 80% of the progress and writing for the last 20%.
                progress?.Report(0.8 * ++read / pictures.Count);
            },
            cancellation);
        string temporary = target + ".part";
        try
        {
            using (var file = File.Create(temporary))
            {
                gif.Write(file, loop, dither, new Progress<double>(done => progress?.Report(0.8 + 0.2 * done)), cancellation);
            }

            // Only a finished file replaces the target, so a failure leaves any file already there
            // untouched.
            File.Move(temporary, target, true);
        }
        finally
        {
            // This runs after a successful move too, when the temporary file is gone already.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>Decodes each of these pictures at <paramref name="width"/> by <paramref name="height"/> and hands them to <paramref name="save"/> in order. Rather than seeking to each picture, the movie is cut into pieces, each starting at a sync picture before the first of its pictures and running a little past the last, and libVLC reads each piece through.</summary>
    internal static void Read(LibVLC libVlc, VideoEdit video, IReadOnlyList<VideoExportPicture> pictures, int width, int height, Action<VideoExportPicture, IntPtr, int> save, CancellationToken cancellation)
    {
        var movie = video.Movie;
        var times = movie.PictureTimes;
        int i = 0;
        while (i < pictures.Count)
        {
            int stretch = pictures[i].Stretch;
            double key = movie.SnapStart(pictures[i].Original);
            int j = i;
            // A piece grows while its pictures stay in the same kept range, keep moving forward,
            // and either lie within 10 s of the sync picture or still share it.
            while (j + 1 < pictures.Count && pictures[j + 1].Stretch == stretch && pictures[j + 1].Original >= pictures[j].Original && (pictures[j + 1].Original - key <= PieceSeconds || movie.SnapStart(pictures[j + 1].Original) <= key + 0.000_5))
            {
                j++;
            }

            int wantedAt = LowerBound(times, pictures[i].Original - 0.000_001);
            int keyAt = LowerBound(times, key - 0.000_001);
            // When the first wanted picture is fewer than 8 pictures past its sync picture, the
            // cut starts one sync picture earlier, so decoding has settled before the pictures
            // that are wanted.
            double start = wantedAt - keyAt < 8
                ? movie.Keyframes.LastOrDefault(time => time < key - 0.000_5, key)
                : key;
            int lastAt = LowerBound(times, pictures[j].Original - 0.000_001);
            // The cut runs to the picture after the last wanted one, plus 1.5 s, so that picture
            // still gets decoded.
            double end = lastAt + 1 < times.Count ? times[lastAt + 1] : movie.Duration;
            string cut = Path.Combine(Path.GetTempPath(), $"lucent-frames-{Guid.NewGuid():N}.mp4");
            try
            {
                double cutStart = Mp4Cutter.WritePictures(movie, start, end + 1.5, cut, cancellation);
                var cutTimes = Mp4Cutter.Read(cut).PictureTimes;
                // Places are counted in pictures from where the cut really begins, which may not
                // be the start that was asked for.
                int landedAt = Nearest(times, cutStart);
                var wanted = new List<(int Place, VideoExportPicture Picture)>();
                for (int k = i; k <= j; k++)
                {
                    wanted.Add((Nearest(times, pictures[k].Original) - landedAt, pictures[k]));
                }

                ReadPiece(libVlc, cut, cutTimes, wanted, width, height, save, cancellation);
            }
            finally
            {
                try
                {
                    File.Delete(cut);
                }
                catch (IOException)
                {
                }
            }

            i = j + 1;
        }
    }

    /// <summary>Reads one of the pieces <see cref="Read"/> cut and saves the wanted pictures from it as libVLC decodes them. A wanted picture libVLC skipped gets the last picture it gave instead; too many of those is an error.</summary>
    static void ReadPiece(LibVLC libVlc, string path, IReadOnlyList<double> times, List<(int Place, VideoExportPicture Picture)> wanted, int width, int height, Action<VideoExportPicture, IntPtr, int> save, CancellationToken cancellation)
    {
        // One picture's length is measured between the second and third pictures of the cut; with
        // fewer than three it is taken as 1 s.
        double each = times.Count > 2 ? times[2] - times[1] : 1;
        int count = times.Count - 1;
        int next = 0;
        int standIns = 0;
        byte[]? previous = null;
        int previousStride = 0;

        void saveStandIn(VideoExportPicture picture)
        {
            unsafe
            {
                fixed (byte* pixels = previous!)
                {
                    save(picture, (IntPtr)pixels, previousStride);
                }
            }

            standIns++;
        }

        // The first picture libVLC gives only sets where its timestamps begin; each later one is placed by how many picture lengths its timestamp lies past the one before.
        int given = 0;
        long leadPts = 0;
        int place = -1;
        long placePts = 0;
        VideoPictureReader.Read(libVlc, path, width, height, (long pts, IntPtr pixels, int stride) =>
            {
                if (given++ == 0)
                {
                    leadPts = pts;
                    return true;
                }

                if (place < 0)
                {
                    double start = (pts - leadPts) / 1e6 / each;
                    // If the first placed picture is less than half a picture or more than about
                    // 30 pictures after the first timestamp, the places can't be trusted.
                    if (start < 0.5 || start > 30.5)
                    {
                        throw new InvalidDataException("The video's pictures couldn't be read in order.");
                    }
                }

                // A gap of several picture lengths moves the place forward by that many, so
                // pictures libVLC dropped are still counted; the place always moves by at least
                // one.
                int now = place < 0 ? 0 : place + Math.Max(1, (int)Math.Round((pts - placePts) / 1e6 / each));
                place = now;
                placePts = pts;
                // Wanted pictures that were passed over get the last picture decoded before them.
                while (next < wanted.Count && wanted[next].Place < now)
                {
                    saveStandIn(wanted[next++].Picture);
                }

                while (next < wanted.Count && wanted[next].Place == now)
                {
                    save(wanted[next++].Picture, pixels, stride);
                }

                // Reading stops once every wanted picture is saved or the cut runs out; the copy
                // below is then not needed.
                if (next >= wanted.Count || now >= count)
                {
                    return false;
                }

                // This copies the picture so it can stand in for a skipped one, since libVLC's
                // buffer is only valid during the callback.
                int size = stride * Math.Max(2, height / 2 * 2);
                previous ??= new byte[size];
                previousStride = stride;
                unsafe
                {
                    new ReadOnlySpan<byte>((void*)pixels, size).CopyTo(previous);
                }
                return true;
            },
            cancellation);
        // With nothing decoded there is no picture to stand in, so this is an error.
        if (previous == null && next < wanted.Count)
        {
            throw new InvalidDataException("This video's pictures couldn't be read.");
        }

        while (next < wanted.Count)
        {
            saveStandIn(wanted[next++].Picture);
        }

        if (standIns > Math.Max(2, wanted.Count / 4))
        {
            throw new InvalidDataException("libVLC left out too many of the video's pictures. Try again, perhaps with fewer programs running.");
        }
    }

    /// <summary>The entry of <paramref name="sorted"/> nearest to <paramref name="value"/>, which needs to be a nonempty list.</summary>
    static int Nearest(IReadOnlyList<double> sorted, double value)
    {
        int i = LowerBound(sorted, value);
        // Past the end the last entry is given; on a tie between two entries the later one wins.
        return i >= sorted.Count ? sorted.Count - 1 : i > 0 && value - sorted[i - 1] < sorted[i] - value ? i - 1 : i;
    }

    /// <summary>The index of the first entry of <paramref name="sorted"/> not less than <paramref name="value"/>, or its count if there's none.</summary>
    static int LowerBound(IReadOnlyList<double> sorted, double value)
    {
        int low = 0;
        int high = sorted.Count;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (sorted[middle] < value)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>A picture's time as the name it's saved with, hours-minutes-seconds.milliseconds, safe for file names.</summary>
    public static string TimeCode(double seconds)
    {
        // The time is rounded to milliseconds before it's split, so 59.9996 s becomes 01:00.000
        // and not 00:59.1000; negative times become zero.
        var span = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds, 3)));
        return $"{(int)span.TotalHours:00}-{span.Minutes:00}-{span.Seconds:00}.{span.Milliseconds:000}";
    }

    static string Unique(string path)
    {
        string name = path;
        int count = 2;
        // This gives "x", then "x (2)", "x (3)", …, skipping any name a file already uses as well.
        while (Directory.Exists(name) || File.Exists(name))
        {
            name = $"{path} ({count})";
            count++;
        }

        return name;
    }
}
