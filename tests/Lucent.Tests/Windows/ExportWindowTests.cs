/*
 * Runs the export window in both of its roles. As a converter it turns a made WAV into FLAC, and
 * the test checks the progress text, the progress bar, the saved format and the file's header. As
 * a save dialog for an edit it proposes a name beside the source and lets the user change the
 * format, bit depth, sample rate and name. It answers with the path and options chosen. Choices
 * are made by clicking radio buttons found by group name and tag, and text is typed through the
 * dialog's text input.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Lucent.Export;
using Lucent.Mac;
using Lucent.Settings;
using Lucent.Tests.App;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class ExportWindowTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-export-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TheConverterMakesTheFormatChosen()
    {
        var source = Path.Combine(_folder, "tone.wav");
        using (var writer = new WaveFileWriter(source, WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2)))
            writer.WriteSamples(Enumerable.Range(0, 44_100 * 2).Select(i => (float)Math.Sin(i / 20.0) * 0.25f).ToArray(), 0, 44_100 * 2);
        var settings = new AppSettings();

        var said = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            var window = ExportWindow.ShowConverter(owner, [source], settings);
            MessageWindowTests.Click(window, b => b is RadioButton { GroupName: "Format", Tag: "Flac" });
            MessageWindowTests.Click(window, b => b.Name == "PrimaryButton");
            while (window.FindControl<TextBlock>("PrimaryText")!.Text != "Done") await Task.Delay(20);
            var full = window.FindControl<ProgressBar>("Progress")!.Percentage;
            // Once the conversion is done, the same primary button closes the window.
            MessageWindowTests.Click(window, b => b.Name == "PrimaryButton");
            var closed = !window.IsVisible;
            owner.Close();
            return (window.FindControl<TextBlock>("ProgressText")!.Text, full, closed);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(("Done: tone.flac", 100d, true), said);
        // The chosen format is kept in the settings' convert options.
        Assert.Equal(ExportFormat.Flac, settings.ConvertOptions.Format);
        // A FLAC stream always begins with the four bytes "fLaC".
        Assert.True(File.ReadAllBytes(Path.Combine(_folder, "tone.flac")).AsSpan(0, 4).SequenceEqual("fLaC"u8));
    }

    /// <summary>Saving an edit asks for a name and a format: WAV at 16 bits and 48 kHz comes back under the name typed, beside the sound.</summary>
    [Fact]
    public void SavingAnEditAnswersWithTheNameAndOptionsChosen()
    {
        // No file is written at this path; the dialog only uses its name and folder.
        var source = Path.Combine(_folder, "song.flac");
        var choice = MessageWindowTests.Answer(
            owner => ExportWindow.ShowSaveDialogAsync(owner, source, new ExportOptions()),
            dialog =>
            {
                MessageWindowTests.Click(dialog, b => b is RadioButton { GroupName: "Format", Tag: "Wav" });
                MessageWindowTests.Click(dialog, b => b is RadioButton { GroupName: "WavDepth", Tag: "Int16" });
                MessageWindowTests.Click(dialog, b => b is RadioButton { GroupName: "SampleRate", Tag: "Rate48000" });
                var name = dialog.FindControl<TextBox>("NameInput")!;
                // The presenter inside the text box shows what is actually displayed, including
                // the selection and the caret.
                var shown = name.GetVisualDescendants().OfType<TextPresenter>().Single();
                Assert.Equal("song (edited)", shown.Text);
                name.Focus();
                name.SelectAll();
                // "song (edited)" is 13 characters, so selecting all spans 0 to 13.
                Assert.Equal((0, 13), (shown.SelectionStart, shown.SelectionEnd));
                dialog.KeyTextInput("song (short)");
                // Typing replaces the selection. The caret ends after the 12 characters of "song
                // (short)".
                Assert.Equal(("song (short)", 12), (shown.Text, shown.CaretIndex));
                MessageWindowTests.Click(dialog, b => b.Name == "PrimaryButton");
            });

        // The typed name comes back in the source's folder with the extension of the chosen
        // format.
        Assert.Equal(Path.Combine(_folder, "song (short).wav"), choice!.Value.Path);
        Assert.Equal((ExportFormat.Wav, PcmDepth.Int16, SampleRateChoice.Rate48000), (choice.Value.Options.Format, choice.Value.Options.WavDepth, choice.Value.Options.SampleRate));
    }
}
