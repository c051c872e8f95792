/*
 * Opens the store window over a store service and settings on the headless UI thread, and checks
 * that it shows no signed-in account and the watch folder. It then clicks the Bandcamp import
 * switch off and checks that the change reached the same settings object.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Mac.Stores;
using Lucent.Settings;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class StoreWindowTests
{
    /// <summary>The store window opens over the player's store service and shows its folders and that
    /// no Bandcamp account is signed in; switching the Bandcamp import off reaches the settings.</summary>
    [Fact]
    public void OpensWithTheServiceStateAndSwitchesImport()
    {
        var settings = new AppSettings { DownloadsWatchFolder = Path.GetTempPath(), BandcampImport = true };
        using var service = new StoreService(settings, _ => { });
        HeadlessApp.Session.Dispatch(() =>
        {
            var owner = new Window();
            owner.Show();
            StoreWindow.Open(owner, service, settings);
            var window = owner.OwnedWindows.OfType<StoreWindow>().Single();
            Assert.Equal("Not signed in", window.FindControl<TextBlock>("AccountText")!.Text);
            Assert.Equal(Path.GetTempPath(), window.FindControl<TextBlock>("WatchFolderText")!.Text);

            var import = window.FindControl<CheckBox>("BandcampImportSwitch")!;
            import.IsChecked = false;
            import.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Primitives.ToggleButton.ClickEvent));
            Assert.False(settings.BandcampImport);
            window.Close();
            owner.Close();
            // Running the queued jobs lets both closes finish before the session returns.
            Dispatcher.UIThread.RunJobs();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }
}
