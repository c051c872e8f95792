using Lucent.Video;
using Xunit;

namespace Lucent.Tests.Video;

public class Mp4CutterTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-mp4-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void CutKeepsTheRangesAskedForAtKeyframes()
    {
        var source = Path.Combine(_folder, "movie.mp4");
        Mp4Maker.Write(source);
        var movie = Mp4Cutter.Read(source);
        Assert.Equal(4, movie.Duration, 3);
        Assert.True(movie.HasVideo);
        Assert.Equal(120, movie.PictureTimes.Count);
        Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2, 2.5, 3, 3.5 }, movie.Keyframes.Select(k => Math.Round(k, 3)));

        var wanted = new[] { new VideoRange(0, 1.5), new VideoRange(2.52, 4) };
        var snapped = movie.Snap(wanted);
        Assert.Equal(2, snapped.Count);
        Assert.Equal(2.5, snapped[1].Start, 3);
        Assert.Equal(1.5, snapped[0].End, 3);

        var target = Path.Combine(_folder, "cut.mp4");
        Mp4Cutter.Write(movie, wanted, target);
        var cut = Mp4Cutter.Read(target);
        Assert.Equal(3, cut.Duration, 2);
        Assert.Equal(Enumerable.Range(0, 45).Concat(Enumerable.Range(75, 45)), Mp4Maker.Pictures(target, cut));
        Assert.Equal(Enumerable.Range(0, 15).Concat(Enumerable.Range(25, 15)), Mp4Maker.SoundPackets(target, cut));
        Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2, 2.5 }, cut.Keyframes.Select(k => Math.Round(k, 3)));
    }
}
