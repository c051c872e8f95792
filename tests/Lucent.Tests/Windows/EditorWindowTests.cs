/*
 * Exercises an edit from start to finish: open a WAV, fade part of it in, save it back over
 * itself, then read the file with NAudio to check the result. The editor is driven through its
 * window with a button click and a ⌘S key press. Each step waits on the editor's busy and
 * unsaved-changes flags before the next one runs.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Lucent.Editor;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Tests.App;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class EditorWindowTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose afterwards, so every test gets
    /// its own temp folder, which is then deleted.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-editor-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A made WAV opens, Fade in on a selected half fades only that half, and ⌘S writes it back over the file.</summary>
    [Fact]
    public void OpensFadesTheSelectionAndSaves()
    {
        var path = Path.Combine(_folder, "tone.wav");
        // One second at 44,100 Hz in stereo is 88,200 interleaved samples, all 0.5.
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2)))
            writer.WriteSamples(Enumerable.Repeat(0.5f, 44_100 * 2).ToArray(), 0, 44_100 * 2);

        var saved = HeadlessApp.Session.Dispatch(async () =>
        {
            var editor = new EditorWindow(path, new AudioPlayer());
            editor.Show();
            var waveform = editor.FindControl<WaveformView>("Waveform")!;
            // The selection and the fade only make sense once the peaks have loaded and loading is
            // no longer busy.
            await Waiting.Until(() => waveform.Peaks is not null && !editor.IsBusy, 500, 10);
            // Frames 0 to 22,050 are the first half second.
            waveform.Selection = new FrameRange(0, 22_050);
            MessageWindowTests.Click(editor, b => Equals(b.Content, "Fade in"));
            await Waiting.Until(() => editor.HasUnsavedChanges, 500, 10);
            // The Meta modifier is the ⌘ key of the shortcut.
            editor.KeyPress(Key.S, RawInputModifiers.Meta, PhysicalKey.S, "s");
            await Waiting.Until(() => !editor.HasUnsavedChanges, 500, 10);
            var status = editor.FindControl<TextBlock>("StatusText")!.Text;
            editor.Close();
            return status;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal("Saved \"tone.wav\".", saved);
        using var reader = new AudioFileReader(path);
        var samples = new float[44_100 * 2];
        Assert.Equal(samples.Length, reader.Read(samples, 0, samples.Length));
        // The fade starts from silence at frame 0.
        Assert.Equal(0f, samples[0], 3);
        // Frame 11,025 is halfway through the fade, at sample index 11,025 × 2 because of
        // interleaving. It should sit well between 0 and the original 0.5.
        Assert.InRange(samples[11_025 * 2], 0.05f, 0.45f);
        // Frame 30,000 lies outside the 22,050-frame selection, so it keeps its original level.
        Assert.Equal(0.5f, samples[30_000 * 2], 3);
    }
}
