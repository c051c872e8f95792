using System.Text.Json;

namespace Lucent.Stores;

/// <summary>What a sync's downloads came to: how many landed in the library, how many didn't,
/// and why not.</summary>
public sealed record BandcampSyncResult(int Downloaded, int Failed, IReadOnlyList<string> Problems);

/// <summary>
/// Brings a Bandcamp collection into the library: what isn't in it yet (neither synced nor
/// skipped before, nor a pre-order still to come), and downloading those through the store
/// importer, which files them in the Bandcamp folder. What was synced or skipped is written down
/// so it isn't asked about again.
/// </summary>
public sealed class BandcampSync(StoreImporter importer, string recordPath)
{
    /// <summary>The purchases in the collection not synced or skipped before.</summary>
    public async Task<IReadOnlyList<BandcampPurchase>> FindNewAsync(BandcampClient client, CancellationToken cancel)
    {
        var done = Load();
        return (await client.CollectionAsync(cancel))
            .Where(purchase => !purchase.IsPreorder && !done.Contains(purchase.Id)).ToList();
    }

    /// <summary>Marks purchases so later syncs neither download nor ask about them.</summary>
    public void Skip(IEnumerable<BandcampPurchase> purchases)
    {
        var done = Load();
        done.UnionWith(purchases.Select(purchase => purchase.Id));
        Save(done);
    }

    /// <summary>Downloads each purchase in the format asked for and imports it. One that fails is
    /// told of and tried again next sync; the others go on.</summary>
    public async Task<BandcampSyncResult> DownloadAsync(BandcampClient client, IReadOnlyList<BandcampPurchase> purchases,
        string format, IProgress<BandcampSyncProgress>? progress, CancellationToken cancel)
    {
        int downloaded = 0;
        var problems = new List<string>();
        var staging = Path.Combine(Path.GetTempPath(), "lucent-bandcamp-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(staging);
        try
        {
            for (int i = 0; i < purchases.Count; i++)
            {
                var purchase = purchases[i];
                var name = $"{purchase.Artist} - {purchase.Title}";
                progress?.Report(new BandcampSyncProgress(i, purchases.Count, name, 0));
                try
                {
                    var download = await client.DownloadForAsync(purchase, format, cancel);
                    var path = Path.Combine(staging, StoreImporter.SafeName(name) + (download.IsZip ? ".zip" : Extension(download.Format)));
                    int done = i;
                    await client.SaveAsync(download, path,
                        new Progress<double>(part => progress?.Report(new BandcampSyncProgress(done, purchases.Count, name, part))), cancel);
                    var result = importer.ImportPurchase(path, MusicStore.Bandcamp);
                    File.Delete(path);
                    if (result.Outcome is not (StoreImportOutcome.Imported or StoreImportOutcome.AlreadyImported))
                    {
                        problems.Add($"{name} wasn't music Lucent could import.");
                        continue;
                    }
                    downloaded++;
                    Skip([purchase]);
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or BandcampPageException or JsonException)
                {
                    problems.Add($"{name}: {ex.Message}");
                }
            }
            progress?.Report(new BandcampSyncProgress(purchases.Count, purchases.Count, string.Empty, 0));
        }
        finally
        {
            try { Directory.Delete(staging, recursive: true); }
            catch (IOException) { }
        }
        return new BandcampSyncResult(downloaded, problems.Count, problems);
    }

    /// <summary>A single track's file name ending for its format.</summary>
    private static string Extension(string format) => format switch
    {
        "flac" => ".flac",
        "alac" or "aac-hi" => ".m4a",
        "vorbis" => ".ogg",
        "wav" => ".wav",
        "aiff-lossless" => ".aiff",
        _ => ".mp3",
    };

    private HashSet<string> Load()
    {
        try
        {
            return File.Exists(recordPath)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(recordPath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Save(HashSet<string> done)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(recordPath))!);
        File.WriteAllText(recordPath, JsonSerializer.Serialize(done.Order()));
    }
}
