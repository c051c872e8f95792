using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Settings;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

public class RecordWindowTests
{
    /// <summary>The record window opens the input it finds, records it to a WAV in the chosen
    /// folder, and says so when stopped.</summary>
    [Fact]
    public void RecordsTheInputToAFile()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-record-").FullName;
        var saved = RecordingSettings.Load();
        var settings = RecordingSettings.Load();
        settings.Folder = folder;
        settings.Name = "Test set";
        settings.AddToLibrary = false;
        settings.IdentifySongs = false;
        settings.Save();
        try
        {
            var (input, status) = HeadlessApp.Session.Dispatch(async () =>
            {
                var owner = new Window();
                owner.Show();
                var window = new RecordWindow();
                window.Show(owner);
                var inputText = window.FindControl<TextBlock>("InputText")!;
                for (int i = 0; i < 500 && inputText.Text == "Looking for inputs…"; i++)
                    await Task.Delay(10);
                // The input is open once the listening switch names the speakers it would use.
                var listen = window.FindControl<CheckBox>("ListenSwitch")!;
                for (int i = 0; i < 500 && Equals(listen.Content, "Hear it through the speakers"); i++)
                    await Task.Delay(10);
                var record = window.FindControl<Button>("RecordButton")!;
                var statusText = window.FindControl<TextBlock>("StatusText")!;
                record.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                for (int i = 0; i < 500 && statusText.Text?.StartsWith("Recording") != true; i++)
                    await Task.Delay(10);
                record.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                for (int i = 0; i < 500 && statusText.Text?.StartsWith("Saved") != true; i++)
                    await Task.Delay(10);
                var shown = (inputText.Text, statusText.Text);
                window.Close();
                owner.Close();
                Dispatcher.UIThread.RunJobs();
                return shown;
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal("Stand-in Input", input);
            var file = Assert.Single(Directory.GetFiles(folder, "*.wav"));
            Assert.StartsWith("Test set", Path.GetFileName(file));
            Assert.StartsWith("Saved " + Path.GetFileName(file), status);
        }
        finally
        {
            saved.Save();
            Directory.Delete(folder, true);
        }
    }
}
