/*
 * Tests video editing and export on small generated clips. It cuts an MP4 at keyframes and
 * rewrites it, saves stills at chosen times, and copies a span through a writer swapped in to
 * record what it is given. Each test works in its own temporary folder, which Dispose deletes.
 * MakeVideo builds a 2-second solid orange clip at 25 pictures a second, over a tone.
 */
using Lucent.Editor;
using Lucent.Tests.Audio;
using Lucent.Tests.Video;
using Lucent.Video;
using SkiaSharp;
using Xunit;

namespace Lucent.Tests.Editor;

public class VideoTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-video-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>Two seconds of one orange picture over a tone, at 25 pictures a second.</summary>
    private string MakeVideo() => VlcVideo.Write(_folder, new SKColor(255, 128, 0), 2, 25, VlcMaker.Wav(_folder, 2, 44_100));

    [Fact]
    public void AVideoIsOpenedCutToItsKeyframesAndWrittenShorter()
    {
        var path = Path.Combine(_folder, "movie.mp4");
        // Four seconds at 30 fps with a keyframe every 15 pictures, that is, every half second.
        Mp4Maker.Write(path, seconds: 4, fps: 30, keyEvery: 15);
        var (video, audio, _, _) = VideoEdit.Load(path, null, CancellationToken.None);
        Assert.Equal(4 * Mp4Maker.Rate, audio.Frames);

        // A deletion starts on any picture and ends on a keyframe, so the picture after the join decodes.
        var range = video.SnapDelete(new FrameRange(Mp4Maker.Rate / 5, Mp4Maker.Rate * 7 / 10));
        // The start stays where it was, and the length grows to 0.8 s so the end lands at 1.0 s,
        // on picture 30, which is a keyframe.
        Assert.Equal(new FrameRange(Mp4Maker.Rate / 5, Mp4Maker.Rate * 4 / 5), range);
        video.Delete(range, 1);
        // With 0.8 s removed after 0.2 s, 0.5 s in the edit maps back to 1.3 s in the source.
        Assert.Equal(1.3, video.OriginalTime(0.5), 6);

        var written = video.Write(Path.Combine(_folder, "cut.mp4"), null, CancellationToken.None);
        // Pictures 0 to 5 come before the cut and pictures 30 to 119 after it.
        Assert.Equal(Enumerable.Range(0, 6).Concat(Enumerable.Range(30, 90)), Mp4Maker.Pictures(written, Mp4Cutter.Read(written)));
        video.Follow(0);
        Assert.False(video.IsCut);
    }

    [Fact]
    public void FramesAreExportedAsPicturesOfTheVideo()
    {
        var (video, _, _, _) = VideoEdit.Load(MakeVideo(), null, CancellationToken.None);
        // This asks for 0.5 s to 1.5 s at two pictures a second. The expected names show the first
        // picture landing at 0.48 s, picture 12 of the 25 fps clip, and the second at 1.0 s.
        var pictures = VideoExport.Pictures(video, 0.5, 1.5, perSecond: 2);

        var folder = VideoExport.SaveFrames(video, pictures, _folder, FrameImageFormat.Png, null, CancellationToken.None);

        var files = Directory.GetFiles(folder).Order().ToList();
        Assert.Equal(["still 00-00-00.480.png", "still 00-00-01.000.png"], files.Select(Path.GetFileName));
        using var picture = SKBitmap.Decode(files[1]);
        // The clip is 64 by 48 pixels, and the color ranges leave room for compression around the
        // orange (255, 128, 0).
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
        // The static hook replaces the real encoder, and the finally block resets it so later
        // tests get the default.
        VideoCopy.CreateWriter = (path, _, _, _, _, _, _, _, _) => { File.WriteAllText(path, ""); return writer; };
        try
        {
            var target = Path.Combine(_folder, "copy.mp4");
            var choice = new VideoCopyChoice { Format = VideoCopyFormat.H264, Size = 0, FrameRate = 0, Path = target };
            VideoCopy.Save(video, audio, 0.5, 1.5, choice, VideoExport.PictureSize(video), null, CancellationToken.None);

            // One second at 25 fps gives 25 pictures, numbered from 0 at the start of the span.
            Assert.Equal(Enumerable.Range(0, 25).Select(i => (long)i), writer.Pictures);
            // The end of the last audio block has to reach one second's worth of sample frames.
            Assert.Equal(audio.SampleRate, writer.SoundFrames);
            Assert.True(writer.Finished && File.Exists(target));
        }
        finally { VideoCopy.CreateWriter = null; }
    }

    /// <summary>
    /// Test double for IVideoCopyWriter. It keeps the frame number of each picture, the end of the
    /// latest audio block, and whether Finish was called.
    /// </summary>
    private sealed class Recorder : IVideoCopyWriter
    {
        public readonly List<long> Pictures = [];
        public long SoundFrames;
        public bool Finished;
        public string EncoderNote => "";
        public void WriteVideo(nint pixels, int stride, long frame) => Pictures.Add(frame);
        /// <summary>
        /// Four bytes count as one sample frame here.
        /// </summary>
        public void WriteAudio(byte[] samples, int length, long firstSample) => SoundFrames = firstSample + length / 4;
        public void Finish() => Finished = true;
        public void Dispose() { }
    }
}
