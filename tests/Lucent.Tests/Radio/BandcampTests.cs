using Lucent.Stores;
using Lucent.Stubs.Servers;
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

    [Fact]
    public async Task AGoneSignInSaysSo()
    {
        using var server = new BandcampServer("identity=fan", []);
        using var client = new BandcampClient("identity=stale", new LocalRoute(server.Address));
        await Assert.ThrowsAsync<BandcampSignInException>(() => client.CollectionAsync(CancellationToken.None));
    }
}
