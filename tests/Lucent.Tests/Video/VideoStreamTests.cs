using Lucent.Audio;
using Lucent.Tests.Audio;
using Lucent.Video;
using NAudio.Wave;
using SkiaSharp;
using Xunit;

namespace Lucent.Tests.Video;

public class VideoStreamTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-videostream-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AVideoPlaysItsSoundAndPictures()
    {
        var video = VlcVideo.Write(_folder, SKColors.Green, 2, sound: VlcMaker.Wav(_folder, 2));
        Assert.True(VideoFiles.IsVideo(video));
        using var stream = Assert.IsType<VideoStream>(AudioReaderFactory.OpenForPlaying(video));
        Assert.True(stream.HasSound && stream.HasPicture);
        Assert.InRange(stream.TotalTime.TotalSeconds, 1.8, 2.1);

        stream.Playing();
        var provider = stream.ToSampleProvider();
        var heard = new List<float>();
        var buffer = new float[stream.WaveFormat.SampleRate / 10 * 2];
        for (var tick = 0; tick < 15; tick++)
        {
            Thread.Sleep(100);
            heard.AddRange(buffer.AsSpan(0, provider.Read(buffer, 0, buffer.Length)));
        }
        var sound = heard.ToArray();
        Assert.InRange(Listen.Peak(sound), 0.4, 0.65);
        Assert.InRange(Listen.Pitch(sound, 2, 1, stream.WaveFormat.SampleRate), 860, 900);
        Assert.True(stream.Frames.Count > 5);
        Assert.InRange(stream.CurrentTime.TotalSeconds, 1, 2);
    }
}
