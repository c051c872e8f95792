using Lucent.Stores;
using Lucent.Stubs.Servers;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Radio;

public class BandcampTests
{
    /// <summary>The collection is read page by page, and a purchase's download is taken in the
    /// format asked for or, where it isn't offered, the closest one, and saved.</summary>
    [Fact]
    public async Task CollectionIsReadAndAPurchaseDownloadsInTheClosestFormat()
    {
        using var server = new BandcampServer("identity=fan", [
            new(1, "First Artist", "An Album", true, false, new() { ["flac"] = [1, 2, 3], ["mp3-320"] = [4] }),
            new(2, "Second Artist", "A Single", false, false, new() { ["alac"] = [5, 6], ["mp3-v0"] = [7] }),
            new(3, "Third Artist", "Coming Soon", true, true, new()),
        ]);
        using var client = new BandcampClient("identity=fan", new LocalRoute(server.Address));

        var collection = await client.CollectionAsync(CancellationToken.None);

        Assert.Equal(["p1", "p2", "p3"], collection.Select(purchase => purchase.Id));
        Assert.True(collection[2].IsPreorder);
        var download = await client.DownloadForAsync(collection[1], "flac", CancellationToken.None);
        Assert.Equal(("alac", false, "A Single"), (download.Format, download.IsZip, download.Title));
        var path = Path.Combine(Path.GetTempPath(), $"lucent-bandcamp-{Guid.NewGuid():N}");
        await client.SaveAsync(download, path, null, CancellationToken.None);
        Assert.Equal([5, 6], File.ReadAllBytes(path));
        File.Delete(path);
    }

    /// <summary>A sync finds what isn't in the library (not a pre-order), downloads the album's
    /// zip and imports it into the Bandcamp folder by its tags; the next sync finds nothing new.</summary>
    [Fact]
    public async Task SyncDownloadsNewPurchasesIntoTheLibrary()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-bandcamp-").FullName;
        try
        {
            using var server = new BandcampServer("identity=fan", [
                new(1, "First Artist", "An Album", true, false, new() { ["flac"] = AlbumZip(folder) }),
                new(3, "Third Artist", "Coming Soon", true, true, new()),
            ]);
            using var client = new BandcampClient("identity=fan", new LocalRoute(server.Address));
            var importer = new StoreImporter(Path.Combine(folder, "Music"), Path.Combine(folder, "imported.json"), [MusicStore.Bandcamp]);
            var sync = new BandcampSync(importer, Path.Combine(folder, "synced.json"));

            var found = await sync.FindNewAsync(client, CancellationToken.None);
            var result = await sync.DownloadAsync(client, found, "flac", null, CancellationToken.None);

            Assert.Equal(["p1"], found.Select(purchase => purchase.Id));
            Assert.Equal((1, 0), (result.Downloaded, result.Failed));
            Assert.True(File.Exists(Path.Combine(folder, "Music", "Bandcamp", "First Artist", "An Album", "01 Opening.wav")));
            Assert.Empty(await sync.FindNewAsync(client, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>A download once imported is recorded, so the folder watcher leaves it alone the
    /// next time Lucent starts.</summary>
    [Fact]
    public void ImportedDownloadIsSeenAfterwards()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-bandcamp-").FullName;
        try
        {
            var zip = Path.Combine(folder, "First Artist - An Album.zip");
            File.WriteAllBytes(zip, AlbumZip(folder));
            var importer = new StoreImporter(Path.Combine(folder, "Music"), Path.Combine(folder, "imported.json"), [MusicStore.Bandcamp]);

            Assert.Equal(StoreImportOutcome.Imported, importer.ImportPurchase(zip).Outcome);
            Assert.True(new StoreImporter(importer.MusicFolder, Path.Combine(folder, "imported.json"), [MusicStore.Bandcamp]).WasSeen(zip));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>An album zip as Bandcamp sends it: a track whose comment names Bandcamp.</summary>
    static byte[] AlbumZip(string folder) => TestFiles.AlbumZip(folder, tag =>
    {
        tag.Performers = ["First Artist"];
        tag.Album = "An Album";
        tag.Title = "Opening";
        tag.Comment = "Visit https://firstartist.bandcamp.com";
    });

    [Fact]
    public async Task AGoneSignInSaysSo()
    {
        using var server = new BandcampServer("identity=fan", []);
        using var client = new BandcampClient("identity=stale", new LocalRoute(server.Address));
        await Assert.ThrowsAsync<BandcampSignInException>(() => client.CollectionAsync(CancellationToken.None));
    }
}
