using Lucent.Video;
using Xunit;

namespace Lucent.Tests.Video;

public sealed class VideoSelfTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-video-self-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void VideoSelfTestPassesOnItsSyncVideo()
    {
        var log = new List<string>();
        var failed = VideoSelfTest.Run(log.Add, [SyncVideo.Write(_folder)]);
        Assert.DoesNotContain(log, line => line.StartsWith("::error::"));
        Assert.Equal(0, failed);
    }
}
