using Lucent.Mac.Audio;
using Lucent.Recording;
using Xunit;

namespace Lucent.Tests.Windows;

public class RecordInputTests
{
    /// <summary>The record window's path under its window: the input it lists, opened into the recorder, its meters and its file.</summary>
    [Fact]
    public async Task InputIsListedMeteredAndWrittenToAFile()
    {
        string folder = Directory.CreateTempSubdirectory("lucent-input-").FullName;
        var input = LiveInputs.Find(null, LiveInputs.List())!;
        Assert.Equal(2, LiveInputs.Describe(input).Channels);

        var player = new AudioPlayer();
        FinishedRecording? finished;
        (float Left, float Right, bool Clipped) meters;
        using (var recorder = new LiveRecorder(player.Capture, 48000, 2) { DetectSongChanges = false })
        using (LiveInput.Start(input, recorder, 0))
        {
            recorder.Start(new RecordingTarget(Path.Combine(folder, "take.wav"), "take", null!, false));
            await Task.Delay(1200);
            meters = recorder.ReadMeters();
            finished = await recorder.StopAsync();
        }

        // The stand-in hears a tone at a quarter of full scale.
        Assert.InRange(meters.Left, 0.2f, 0.3f);
        Assert.False(meters.Clipped);
        Assert.InRange(finished!.Duration.TotalSeconds, 0.8, 1.6);
        Assert.True(new FileInfo(finished.Path).Length > 48000 * 2 * 3 * 0.8);
        Directory.Delete(folder, true);
    }
}
