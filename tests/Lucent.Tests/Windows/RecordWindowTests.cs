using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Settings;
using Lucent.Tests.App;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Windows;

public class RecordWindowTests
{
    [Fact]
    public void RecordsTheInputToAFileAndCarriesOnInANewOne()
    {
        string folder = Directory.CreateTempSubdirectory("lucent-record-").FullName;
        new RecordingSettings { Folder = folder, Name = "Set", IdentifySongs = false, AddToLibrary = false }.Save();
        string status = HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new RecordWindow(new AudioPlayer(), new AppSettings());
            window.Show();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            var hint = window.FindControl<TextBlock>("FormatHint")!;
            for (int i = 0; i < 300 && hint.Text?.StartsWith("Stand-in Input is set to 48 kHz") != true; i++) await Task.Delay(20);
            Assert.Equal("Stand-in Input", window.FindControl<TextBlock>("InputText")!.Text);

            void Press(string name) => window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Press("RecordButton");
            for (int i = 0; i < 100 && !window.IsBusy; i++) await Task.Delay(20);
            Assert.True(window.IsBusy);
            await Task.Delay(1500);
            Press("SplitButton");
            await Task.Delay(1500);
            Press("RecordButton");
            for (int i = 0; i < 300 && window.IsBusy; i++) await Task.Delay(20);
            string said = window.FindControl<TextBlock>("StatusText")!.Text!;
            window.Close();
            return said;
        }, CancellationToken.None).GetAwaiter().GetResult();

        var files = Directory.GetFiles(folder, "*.wav").Order().ToList();
        Assert.Equal(2, files.Count);
        Assert.StartsWith("Saved Set ", status);
        foreach (string file in files)
        {
            using var wav = new WaveFileReader(file);
            Assert.Equal(48000, wav.WaveFormat.SampleRate);
            Assert.InRange(wav.TotalTime.TotalSeconds, 1, 2.5);
        }
        Directory.Delete(folder, true);
    }
}
