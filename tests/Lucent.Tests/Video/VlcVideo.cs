using LibVLCSharp.Shared;
using Lucent.Tests.Audio;
using Lucent.Video;
using SkiaSharp;

namespace Lucent.Tests.Video;

/// <summary>
/// Makes a real MPEG-4 video in MP4 with libVLC: one still picture, a colour, shown for `seconds`,
/// with `sound` (a file libVLC reads) as its AAC sound when given.
/// </summary>
internal static class VlcVideo
{
    public static string Write(string folder, SKColor colour, double seconds = 1, int fps = 10, string? sound = null)
    {
        var png = Path.Combine(folder, "still.png");
        using (var bitmap = new SKBitmap(64, 48))
        {
            bitmap.Erase(colour);
            using var file = File.Create(png);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        }
        var target = Path.Combine(folder, "still.mp4");
        using var media = new Media(VideoEngine.Get(), png, FromType.FromPath);
        media.AddOption($":image-duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        media.AddOption($":image-fps={fps}/1");
        if (sound != null) media.AddOption($":input-slave={new Uri(sound).AbsoluteUri}");
        media.AddOption($":sout=#transcode{{vcodec=mp4v,fps={fps}{(sound == null ? "" : ",acodec=mp4a,ab=128")}}}:std{{access=file,mux=mp4,dst='{target}'}}");
        VlcMaker.Run(media, target);
        File.Delete(png);
        return target;
    }
}
