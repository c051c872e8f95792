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
        SelfTestRun.Passes(log => VideoSelfTest.Run(log, [SyncVideo.Write(_folder)]));
    }
}
