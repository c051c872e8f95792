/*
 * Opens the video export window for a three-minute track, picks Good quality and starts recording;
 * with no Metal device the progress text reports the failure, and the file path the window showed
 * must not exist afterwards.
 */
using Avalonia.Controls;
using Lucent.Export;
using Lucent.Mac;
using Lucent.Tests.App;
using Lucent.Visualizer;
using Xunit;

namespace Lucent.Tests.Windows;

public class VideoExportWindowTests
{
    /// <summary>The choices say how big the video comes out; recording then reaches the Metal stand-in, which has no device, and the window says so and leaves no file.</summary>
    [Fact]
    public void RecordingSaysWhatTheChoicesMakeAndThatThereIsNoMetal()
    {
        // A GUID-named folder that is never created, so any file in it could only come from the
        // recording.
        var folder = Path.Combine(Path.GetTempPath(), $"lucent-video-{Guid.NewGuid():N}");
        var template = new VideoRecordingOptions
        {
            TrackPath = Path.Combine(folder, "Song.wav"),
            OutputPath = string.Empty,
            Presets = [PresetSource.Load("Test.milk", "[preset00]\nzoom=1.0\n", false)],
        };

        var (hint, said, file) = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            var window = VideoExportWindow.Open(owner, template, "Song", TimeSpan.FromMinutes(3), TimeSpan.Zero);
            MessageWindowTests.Click(window, b => b is RadioButton { GroupName: "Quality", Tag: "Good" });
            var hint = window.FindControl<TextBlock>("QualityHint")!.Text;
            // Read before recording starts, so it is the path the window proposed.
            var file = window.FindControl<TextBlock>("FileText")!.Text;
            MessageWindowTests.Click(window, b => b.Name == "PrimaryButton");
            var progress = window.FindControl<TextBlock>("ProgressText")!;
            // Waits until the progress text is past null and the starting message, which is where
            // the error appears.
            await Waiting.Until(() => progress.Text is not (null or "Starting…"), 300, 10);
            owner.Close();
            return (hint, progress.Text, file);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.EndsWith("MB for this video. Fine for sharing on social media, which compresses videos again anyway.", hint);
        Assert.Equal("The video couldn't be recorded. This Mac can't run Metal, so the visuals can't be drawn.", said);
        Assert.False(File.Exists(file));
    }
}
