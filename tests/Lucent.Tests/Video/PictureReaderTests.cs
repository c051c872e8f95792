using Lucent.Video;
using SkiaSharp;
using Xunit;

namespace Lucent.Tests.Video;

public class PictureReaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-pictures-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public unsafe void EveryPictureIsReadInOrderAtTheSizeAskedFor()
    {
        var video = VlcVideo.Write(_folder, new SKColor(200, 40, 40));
        var libVlc = VideoEngine.Get();
        Assert.Equal((64, 48), VideoPictureReader.SizeOf(libVlc, video));
        var times = new List<long>();
        var pixel = new byte[4];
        VideoPictureReader.Read(libVlc, video, 32, 24, (pts, pixels, stride) =>
        {
            Assert.Equal(32 * 4, stride);
            new ReadOnlySpan<byte>((void*)(pixels + 23 * stride + 31 * 4), 4).CopyTo(pixel);
            times.Add(pts);
            return times.Count < 5;
        }, CancellationToken.None);
        Assert.Equal(new long[] { 0, 100_000, 200_000, 300_000, 400_000 }, times);
        Assert.InRange(pixel[2], 185, 215);
        Assert.InRange(pixel[1], 25, 55);
        Assert.InRange(pixel[0], 25, 55);
    }
}
