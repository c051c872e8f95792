using System.IO.Compression;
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
            var status = HeadlessApp.Session.Dispatch(async () =>
            {
                var owner = new Window();
                owner.Show();
                using var stores = new StoreService(settings, linked.Add);
                StoreWindow.Open(owner, stores, settings);
                var window = owner.OwnedWindows.OfType<StoreWindow>().Single();
                window.FindControl<Button>("SyncButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                for (int wait = 0; wait < 500 && !stores.Status.StartsWith("Added"); wait++)
                    await Task.Delay(20);
                var shown = window.FindControl<TextBlock>("StatusText")!.Text;
                window.Close();
                owner.Close();
                return shown;
            }, CancellationToken.None).GetAwaiter().GetResult();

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

    /// <summary>An album zip holding one short track.</summary>
    static byte[] AlbumZip(string folder)
    {
        var track = TestFiles.Wav(Path.Combine(folder, "01 Opening.wav"));
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(track, "01 Opening.wav");
        File.Delete(track);
        return zip.ToArray();
    }
}
