/*
 * Checks that, with no Metal device, both the live visualizer and video recording report the same
 * message instead of drawing. The first test puts a uniquely named .milk preset in the user's
 * presets folder, builds a VisualizerHost on the UI thread and records what its PresetsLoaded and
 * ProblemReported events deliver. The second test expects RecordAsync to throw with that message
 * and leave no output file.
 */
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Export;
using Lucent.Mac.Export;
using Lucent.Mac.Visualizer;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Visualizer;
using Xunit;

namespace Lucent.Tests.Visuals;

public class NoMetalTests
{
    /// <summary>The visualizer reads the presets from the user's folder and, with no Metal device
    /// here, says so instead of drawing.</summary>
    [Fact]
    public void VisualizerListsThePresetsAndSaysThereIsNoMetal()
    {
        var folder = Path.Combine(AppDataFolder.Path, "Presets", "MilkDrop");
        Directory.CreateDirectory(folder);
        // A Guid in the name avoids clashing with presets already in the folder. The finally block
        // removes only this file.
        var file = Path.Combine(folder, $"Test {Guid.NewGuid():N}.milk");
        File.WriteAllText(file, "[preset00]\nMILKDROP_PRESET_VERSION=201\nzoom=1.0\nper_frame_1=q1 = bass;\n");
        try
        {
            // Dispatch runs the body on the UI thread, and GetResult blocks the test thread until
            // it finishes.
            var (names, problem) = HeadlessApp.Session.Dispatch(async () =>
            {
                IReadOnlyList<string>? listed = null;
                string? said = null;
                using var host = new VisualizerHost(new AudioCapture());
                host.PresetsLoaded += (_, loaded) => listed = loaded;
                host.ProblemReported += (_, message) => said = message;
                // Polls up to 1000 times at 10 ms each, about ten seconds, for the problem
                // message. The list is whatever PresetsLoaded delivered by then.
                await Waiting.Until(() => said is not null, 1000, 10);
                return (listed, said);
            }, CancellationToken.None).GetAwaiter().GetResult();

            // The null-forgiving operator is there because listed stays null if PresetsLoaded
            // never fired.
            Assert.Contains(Path.GetFileNameWithoutExtension(file), names!);
            Assert.Equal("This Mac can't run Metal, so the visuals can't be drawn.", problem);
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>Recording a video needs Metal, so it stops with the reason and leaves no file.</summary>
    [Fact]
    public async Task VideoRecordingSaysThereIsNoMetal()
    {
        // A unique output name, so the absence check below can only be about this run.
        var output = Path.Combine(Path.GetTempPath(), $"lucent-video-{Guid.NewGuid():N}.mp4");
        var options = new VideoRecordingOptions
        {
            TrackPath = Path.Combine(Path.GetTempPath(), "none.wav"),
            OutputPath = output,
            Presets = [PresetSource.Load("Test.milk", "[preset00]\nzoom=1.0\n", false)],
        };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => VideoRecorder.RecordAsync(options, null, CancellationToken.None));

        Assert.Equal("This Mac can't run Metal, so the visuals can't be drawn.", error.Message);
        Assert.False(File.Exists(output));
    }
}
