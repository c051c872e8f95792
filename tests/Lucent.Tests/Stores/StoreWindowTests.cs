using Avalonia.Controls;
using Avalonia.Interactivity;
using Lucent.Mac;
using Lucent.Mac.Stores;
using Lucent.Settings;
using Lucent.Stores;
using Lucent.Stubs.Servers;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Stores;

[Collection("App data")]
public class StoreWindowTests
{
    /// <summary>Signed in with sync on, the store window's "Sync now" finds the new purchase on the
    /// Bandcamp stand-in, downloads it and files it into the library's Bandcamp folder.</summary>
    [Fact]
    public void SyncNowImportsNewPurchasesIntoTheLibrary()
    {
        var folder = TestFiles.Folder("store");
        using var server = new BandcampServer("identity=fan", [new(1, "First Artist", "An Album", true, false, new() { ["flac"] = AlbumZip(folder) })]);
        try
        {
            BandcampClient.Route = () => new LocalRoute(server.Address);
            BandcampSignIn.Save("identity=fan");
            var settings = new AppSettings { BandcampSync = true, StoreMusicFolder = Path.Combine(folder, "Music"), DownloadsWatchFolder = folder };
            var linked = new List<string>();
            var status = StatusAfter(settings, linked.Add, window => Click(window.FindControl<Button>("SyncButton")!));

            Assert.Equal("Added 1 purchase to your library.", status);
            var album = Path.Combine(folder, "Music", "Bandcamp", "First Artist", "An Album");
            Assert.Single(Directory.GetFiles(album));
            Assert.Contains(Path.Combine(folder, "Music", "Bandcamp"), linked);
        }
        finally
        {
            BandcampSignIn.Clear();
            BandcampClient.Route = null;
        }
    }

    /// <summary>With Bandcamp downloads switched on in the window, an album zip waiting in the
    /// watched folder is filed into the library by its tags.</summary>
    [Fact]
    public void SwitchingOnImportFilesAWaitingDownload()
    {
        var folder = TestFiles.Folder("downloads");
        File.WriteAllBytes(Path.Combine(folder, "First Artist - An Album.zip"), AlbumZip(folder, "Visit https://firstartist.bandcamp.com"));
        var settings = new AppSettings { StoreMusicFolder = Path.Combine(folder, "Music"), DownloadsWatchFolder = folder };
        var status = StatusAfter(settings, _ => { }, window =>
        {
            var bandcamp = window.FindControl<CheckBox>("BandcampImportSwitch")!;
            bandcamp.IsChecked = true;
            Click(bandcamp);
        });

        Assert.Equal("Added First Artist - An Album to your library.", status);
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "Music", "Bandcamp", "First Artist", "An Album")));
    }

    /// <summary>Opens the store window on a service of its own, does <paramref name="press"/> in it,
    /// and gives the status it shows once something was added (or after ten seconds).</summary>
    static string? StatusAfter(AppSettings settings, Action<string> linkFolder, Action<StoreWindow> press) =>
        HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            using var stores = new StoreService(settings, linkFolder);
            StoreWindow.Open(owner, stores, settings);
            var window = owner.OwnedWindows.OfType<StoreWindow>().Single();
            press(window);
            await Waiting.Until(() => stores.Status.StartsWith("Added"), 500, 20);
            var shown = window.FindControl<TextBlock>("StatusText")!.Text;
            window.Close();
            owner.Close();
            return shown;
        }, CancellationToken.None).GetAwaiter().GetResult();

    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>An album zip holding one short track, its comment as given.</summary>
    static byte[] AlbumZip(string folder, string? comment = null) => TestFiles.AlbumZip(folder, tag => tag.Comment = comment);
}
