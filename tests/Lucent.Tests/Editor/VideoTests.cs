using System.IO.Compression;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using Lucent.Editor;
using Lucent.Export;
using Lucent.Tests.Audio;
using Lucent.Tests.Video;
using Lucent.Video;
using SkiaSharp;
using Xunit;

namespace Lucent.Tests.Editor;

public class VideoTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-video-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>Two seconds of one orange picture (MPEG-4) over a tone (AAC), made by libVLC from a PNG and a WAV.</summary>
    private string MakeVideo()
    {
        var png = Path.Combine(_folder, "picture.png");
        var pixels = new byte[64 * 48 * 4];
        for (var i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (0, 128, 255, 255);
        using (var file = File.Create(png))
        {
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            PngWriter.Write(file, handle.AddrOfPinnedObject(), 64, 48, 64 * 4, CompressionLevel.Fastest);
            handle.Free();
        }
        var wav = VlcMaker.Wav(_folder, 2, 44_100);
        var target = Path.Combine(_folder, "movie.mp4");
        using var media = new Media(VideoEngine.Get(), png, FromType.FromPath);
        media.AddOption(":image-duration=2");
        media.AddOption(":image-fps=25/1");
        media.AddOption($":input-slave=file://{wav}");
        media.AddOption($":sout=#transcode{{vcodec=mp4v,fps=25,acodec=mp4a,ab=128}}:std{{access=file,mux=mp4,dst='{target}'}}");
        media.AddOption(":sout-keep");
        using var player = new MediaPlayer(media);
        using var ended = new ManualResetEventSlim();
        player.EndReached += (_, _) => ended.Set();
        player.EncounteredError += (_, _) => ended.Set();
        player.Play();
        Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
        player.Stop();
        return target;
    }

    [Fact]
    public void AVideoIsOpenedCutToItsKeyframesAndWrittenShorter()
    {
        var path = Path.Combine(_folder, "movie.mp4");
        Mp4Maker.Write(path, seconds: 4, fps: 30, keyEvery: 15);
        var (video, audio, _, _) = VideoEdit.Load(path, null, CancellationToken.None);
        Assert.Equal(4 * Mp4Maker.Rate, audio.Frames);

        // A deletion starts on any picture and ends on a keyframe, so the picture after the join decodes.
        var range = video.SnapDelete(new FrameRange(Mp4Maker.Rate / 5, Mp4Maker.Rate * 7 / 10));
        Assert.Equal(new FrameRange(Mp4Maker.Rate / 5, Mp4Maker.Rate * 4 / 5), range);
        video.Delete(range, 1);
        Assert.Equal(1.3, video.OriginalTime(0.5), 6);

        var written = video.Write(Path.Combine(_folder, "cut.mp4"), null, CancellationToken.None);
        Assert.Equal(Enumerable.Range(0, 6).Concat(Enumerable.Range(30, 90)), Mp4Maker.Pictures(written, Mp4Cutter.Read(written)));
        video.Follow(0);
        Assert.False(video.IsCut);
    }

    [Fact]
    public void FramesAreExportedAsPicturesOfTheVideo()
    {
        var (video, _, _, _) = VideoEdit.Load(MakeVideo(), null, CancellationToken.None);
        var pictures = VideoExport.Pictures(video, 0.5, 1.5, perSecond: 2);

        var folder = VideoExport.SaveFrames(video, pictures, _folder, FrameImageFormat.Png, null, CancellationToken.None);

        var files = Directory.GetFiles(folder).Order().ToList();
        Assert.Equal(["movie 00-00-00.480.png", "movie 00-00-01.000.png"], files.Select(Path.GetFileName));
        using var picture = SKBitmap.Decode(files[1]);
        Assert.Equal((64, 48), (picture.Width, picture.Height));
        var middle = picture.GetPixel(32, 24);
        Assert.InRange(middle.Red, 235, 255);
        Assert.InRange(middle.Green, 108, 148);
        Assert.InRange(middle.Blue, 0, 20);
    }

    [Fact]
    public void ACopyOfTheEditGetsItsPicturesAndThenItsSound()
    {
        var (video, audio, _, _) = VideoEdit.Load(MakeVideo(), null, CancellationToken.None);
        var writer = new Recorder();
        VideoCopy.CreateWriter = (path, _, _, _, _, _, _, _, _) => { File.WriteAllText(path, ""); return writer; };
        try
        {
            var target = Path.Combine(_folder, "copy.mp4");
            var choice = new VideoCopyChoice { Format = VideoCopyFormat.H264, Size = 0, FrameRate = 0, Path = target };
            VideoCopy.Save(video, audio, 0.5, 1.5, choice, VideoExport.PictureSize(video), null, CancellationToken.None);

            Assert.Equal(Enumerable.Range(0, 25).Select(i => (long)i), writer.Pictures);
            Assert.Equal(audio.SampleRate, writer.SoundFrames);
            Assert.True(writer.Finished && File.Exists(target));
        }
        finally { VideoCopy.CreateWriter = null; }
    }

    private sealed class Recorder : IVideoCopyWriter
    {
        public readonly List<long> Pictures = [];
        public long SoundFrames;
        public bool Finished;
        public string EncoderNote => "";
        public void WriteVideo(nint pixels, int stride, long frame) => Pictures.Add(frame);
        public void WriteAudio(byte[] samples, int length, long firstSample) => SoundFrames = firstSample + length / 4;
        public void Finish() => Finished = true;
        public void Dispose() { }
    }
}
