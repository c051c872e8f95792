/*
 * Runs the video copy dialog and the frame export dialog on a four-second made movie, picks one
 * option in each and presses Save, then checks the choice each returns.
 */
using Avalonia.Controls;
using Lucent.Editor;
using Lucent.Mac;
using Lucent.Tests.Video;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Windows;

public class VideoDialogTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test writes its movie into its own temporary
    /// folder, which Dispose deletes with all it holds.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-dialogs-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private (VideoEdit Video, AudioBuffer Audio) Movie()
    {
        var path = Path.Combine(_folder, "movie.mp4");
        Mp4Maker.Write(path, seconds: 4);
        var (video, audio, _, _) = VideoEdit.Load(path, null, CancellationToken.None);
        return (video, audio);
    }

    [Fact]
    public void AStretchOfAVideoIsCopiedAsTheSoundChosen()
    {
        var (video, audio) = Movie();
        var choice = MessageWindowTests.Answer(owner => VideoCopyWindow.AskAsync(owner, video, audio, 1, 3, (64, 48)), dialog =>
        {
            MessageWindowTests.Click(dialog, b => b is RadioButton { Tag: "Wav" });
            MessageWindowTests.Click(dialog, b => b.Name == "SaveButton");
        });

        // The offered path sits beside the movie, adding " (copy)" and the extension of the chosen
        // sound.
        Assert.Equal(Path.Combine(_folder, "movie (copy).wav"), choice!.Path);
        VideoCopy.Save(video, audio, 1, 3, choice, (64, 48), null, CancellationToken.None);
        using var copy = new WaveFileReader(choice.Path);
        // The stretch from 1 to 3 is two seconds, so the copy holds 2 × Mp4Maker.Rate samples.
        Assert.Equal(2 * Mp4Maker.Rate, copy.SampleCount);
    }

    [Fact]
    public void FramesAreAskedForAtTheRateChosen()
    {
        var (video, _) = Movie();
        string? hint = null;
        var choice = MessageWindowTests.Answer(owner => FrameExportWindow.AskAsync(owner, video, 1, 2, (64, 48), gif: false), dialog =>
        {
            MessageWindowTests.Click(dialog, b => b is RadioButton { GroupName: "Rate", Tag: "5" });
            hint = dialog.FindControl<TextBlock>("FramesHint")!.Text;
            MessageWindowTests.Click(dialog, b => b.Name == "SaveButton");
        });

        Assert.Equal(5, choice!.PerSecond);
        Assert.Equal(_folder, choice.Folder);
        // The expected count comes from the same picture list at 5 per second over 1 to 2, not
        // from a fixed number.
        Assert.StartsWith($"{VideoExport.Pictures(video, 1, 2, 5).Count} images at 64 × 48", hint);
    }
}
