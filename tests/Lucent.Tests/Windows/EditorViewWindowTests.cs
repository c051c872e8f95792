/*
 * Writes a one-second stereo 440 Hz tone as a float WAV in a fresh temp folder. It then opens an
 * editor with an empty path and loads the file through OpenAsync. The test reads the title text
 * and the peak data held by the waveform and overview controls.
 */
using Avalonia.Controls;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Tests.App;
using Lucent.Tests.Editor;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class EditorViewWindowTests
{
    /// <summary>The editor, opened empty and then on a made WAV, names the file and draws its waveform and overview.</summary>
    [Fact]
    public void TheEditorOpensAMadeWavAndDrawsIt()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-editor-").FullName;
        var path = Path.Combine(folder, "tone.wav");
        var tone = Made.Tone(440, 1);
        // Frames are written interleaved, left sample then right, two samples per frame.
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(tone.SampleRate, 2)))
            for (var i = 0; i < tone.Frames; i++)
                writer.WriteSamples([tone.Channels[0][i], tone.Channels[1][i]], 0, 2);

        var (opened, title, waveform, overview) = HeadlessApp.Session.Dispatch(async () =>
        {
            var editor = new EditorWindow(string.Empty, new AudioPlayer());
            editor.Show();
            var done = await editor.OpenAsync(path);
            var shown = (done, editor.FindControl<TextBlock>("FileTitle")!.Text,
                editor.FindControl<WaveformView>("Waveform")!.Peaks, editor.FindControl<OverviewView>("Overview")!.Peaks);
            editor.Close();
            return shown;
        }, CancellationToken.None).GetAwaiter().GetResult();
        // The folder is removed only after the editor has closed inside the dispatch.
        Directory.Delete(folder, true);

        Assert.True(opened);
        Assert.Equal("tone.wav", title);
        Assert.Equal(tone.Frames, waveform!.Audio.Frames);
        // Both views must hold the same peak cache instance, not two equal copies.
        Assert.Same(waveform, overview);
    }
}
