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

    /// <summary>The stand-in input's steady tone never changes song, so the recorder the window opens is
    /// fed made sound: a tone, a gap, another tone. The new song is marked where the second begins.</summary>
    [Fact]
    public async Task MarksANewTrackWhereTheSongChanges()
    {
        string folder = Directory.CreateTempSubdirectory("lucent-songs-").FullName;
        FinishedRecording? finished;
        using (var recorder = new LiveRecorder(new Lucent.Audio.AudioCapture(), 48000, 2))
        {
            recorder.Start(new RecordingTarget(Path.Combine(folder, "set.wav"), "set", null!, false));
            var block = new float[4800 * 2];
            for (int at = 0; at < 48000 * 14; at += 4800)
            {
                double hertz = at < 48000 * 7 ? 440 : at < 48000 * 10 ? 0 : 660;
                for (int i = 0; i < 4800; i++)
                    block[2 * i] = block[2 * i + 1] = 0.25f * (float)Math.Sin(2 * Math.PI * hertz * (at + i) / 48000);
                recorder.Write(block, 4800, 2, 0, 48000);
            }
            finished = await recorder.StopAsync();
        }
        Directory.Delete(folder, true);

        Assert.Equal(2, finished!.Tracks.Count);
        Assert.True(finished.Tracks[1].Automatic);
        Assert.InRange(finished.Tracks[1].Frame / 48000.0, 9.5, 10.6);
    }

    /// <summary>A split whose next file can't be made still hands back the file it finished.</summary>
    [Fact]
    public async Task SplitIntoAFileThatCannotBeMadeReturnsTheFinishedOne()
    {
        string folder = Directory.CreateTempSubdirectory("lucent-split-").FullName;
        string notAFolder = Path.Combine(folder, "file");
        File.WriteAllText(notAFolder, "");
        FinishedRecording? finished;
        using (var recorder = new LiveRecorder(new Lucent.Audio.AudioCapture(), 48000, 2) { DetectSongChanges = false })
        {
            recorder.Start(new RecordingTarget(Path.Combine(folder, "set.wav"), "set", null!, false));
            recorder.Write(new float[4800 * 2], 4800, 2, 0, 48000);
            finished = await recorder.SplitAsync(new RecordingTarget(Path.Combine(notAFolder, "next.wav"), "next", null!, false))
                .WaitAsync(TimeSpan.FromSeconds(10));
        }
        Directory.Delete(folder, true);

        Assert.Equal(Path.Combine(folder, "set.wav"), finished!.Path);
    }
}
