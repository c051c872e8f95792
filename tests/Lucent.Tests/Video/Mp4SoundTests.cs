using Lucent.Video;
using Xunit;

namespace Lucent.Tests.Video;

public class Mp4SoundTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-mp4sound-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AMoviesSoundDecodesWhereItsPacketsSit()
    {
        var path = Path.Combine(_folder, "movie.mp4");
        Mp4Maker.Write(path, seconds: 1);
        var decoded = Mp4Sound.Decode(Mp4Cutter.Read(path), TimeSpan.FromMinutes(1), null, CancellationToken.None);

        Assert.NotNull(decoded);
        var (samples, rate, channels, bits, _) = decoded.Value;
        Assert.Equal((Mp4Maker.Rate, 1, 16), (rate, channels, bits));
        Assert.Equal(Mp4Maker.Rate, samples[0].Length);
        // Each packet's frames hold its number times 100, as 16-bit samples.
        for (var packet = 0; packet < 10; packet++)
            Assert.Equal(packet * 100 / 32768f, samples[0][packet * Mp4Maker.PacketFrames + 400], 4);
    }
}
