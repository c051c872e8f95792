using Lucent.Audio;
using Lucent.Video;
using Xunit;

namespace Lucent.Tests.Video;

public class VideoTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-video-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TheReaderFactoryPlaysAVideoThroughVideoStream()
    {
        using var stream = Assert.IsType<VideoStream>(AudioReaderFactory.OpenForPlaying(SyncVideo.Write(_folder)));
        Assert.True(stream.HasSound && stream.HasPicture);
        Assert.Equal(4, stream.TotalTime.TotalSeconds, 1);
    }

    [Fact]
    public void APictureTallerThanTheMaximumIsScaledDownToFit()
    {
        Assert.Equal((3456, 2160), VideoFrames.SizeFor(3840, 2400, 1, 1));
    }

    [Fact]
    public unsafe void PicturesAreReadEvenlyAfterALeadPicture()
    {
        var seen = new List<(long Time, bool Flash)>();
        VideoPictureReader.Read(VideoEngine.Get(), SyncVideo.Write(_folder), 64, 36, (time, pixels, stride) =>
        {
            var middle = (byte*)(pixels + 18 * stride + 32 * 4);
            seen.Add((time, middle[1] > 200));
            return seen.Count < 40;
        }, CancellationToken.None);
        // The lead, then picture n a picture length later; the flash is pictures 30 to 32.
        Assert.All(seen.Select((picture, n) => picture.Time - n * 1_000_000L / 30), off => Assert.InRange(off, -1000, 1000));
        Assert.Equal(Enumerable.Range(0, 40).Select(n => n is >= 31 and <= 33), seen.Select(picture => picture.Flash));
    }
}
