using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lucent.Stores;

/// <summary>How far a Bandcamp sync has come: purchases done of the total, the one under way
/// and how much of it has downloaded (0 to 1).</summary>
public sealed record BandcampSyncProgress(int Done, int Total, string Current, double CurrentProgress);

/// <summary>
/// A Bandcamp account, signed in with the cookies its sign-in page left: the purchases in the
/// collection, each one's download page, and the download itself in the format asked for.
/// </summary>
public sealed class BandcampClient : IDisposable
{
    private const string Site = "https://bandcamp.com/";

    /// <summary>The formats in the order they are fallen back on when the one asked for isn't offered.</summary>
    private static readonly string[] Formats = ["flac", "alac", "wav", "aiff-lossless", "mp3-320", "mp3-v0", "aac-hi", "vorbis"];

    private readonly HttpClient _http;

    /// <summary>Makes the handler for clients made without one: a local stand-in for Bandcamp when
    /// set; unset, they go to Bandcamp itself.</summary>
    public static Func<HttpMessageHandler>? Route { get; set; }

    /// <param name="cookies">The Cookie header of the signed-in session.</param>
    /// <param name="handler">Where requests go; <see cref="Route"/>, or Bandcamp itself, when none is given.</param>
    public BandcampClient(string cookies, HttpMessageHandler? handler = null)
    {
        handler ??= Route?.Invoke();
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", cookies);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Lucent");
    }

    /// <summary>The signed-in fan's username: that it comes back is what shows the cookies make a session.</summary>
    /// <exception cref="BandcampSignInException">The cookies don't sign anyone in.</exception>
    public async Task<string> GetUsernameAsync(CancellationToken cancel)
    {
        using var summary = await JsonAsync(new HttpRequestMessage(HttpMethod.Get, Site + "api/fan/2/collection_summary"), cancel);
        if (summary.RootElement.TryGetProperty("collection_summary", out var about) && Text(about, "username") is { Length: > 0 } name)
            return name;
        throw new BandcampSignInException("Bandcamp didn't sign Lucent in.");
    }

    /// <summary>Every purchase in the collection that has a download, oldest pages last.</summary>
    /// <exception cref="BandcampSignInException">The sign-in is gone.</exception>
    public async Task<IReadOnlyList<BandcampPurchase>> CollectionAsync(CancellationToken cancel)
    {
        long fanId;
        using (var summary = await JsonAsync(new HttpRequestMessage(HttpMethod.Get, Site + "api/fan/2/collection_summary"), cancel))
        {
            if (!summary.RootElement.TryGetProperty("fan_id", out var fan) || !fan.TryGetInt64(out fanId))
                throw new BandcampSignInException("Bandcamp signed Lucent out. Sign in again to sync.");
        }

        var purchases = new List<BandcampPurchase>();
        string token = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}::a::";
        for (bool more = true; more;)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Site + "api/fancollection/1/collection_items")
            {
                Content = JsonContent.Create(new { fan_id = fanId, older_than_token = token, count = 100 }),
            };
            using var page = await JsonAsync(request, cancel);
            var root = page.RootElement;
            var pages = root.TryGetProperty("redownload_urls", out var urls) && urls.ValueKind == JsonValueKind.Object ? urls : default;
            var items = root.TryGetProperty("items", out var listed) && listed.ValueKind == JsonValueKind.Array ? listed.EnumerateArray().ToList() : [];
            foreach (var item in items)
            {
                var id = $"{Text(item, "sale_item_type")}{(item.TryGetProperty("sale_item_id", out var number) ? number.ToString() : "")}";
                // Only what has a download page can be synced.
                if (pages.ValueKind != JsonValueKind.Object || !pages.TryGetProperty(id, out var download) || download.GetString() is not { } address)
                    continue;
                purchases.Add(new BandcampPurchase(id, Text(item, "band_name") ?? "", Text(item, "item_title") ?? "", address,
                    item.TryGetProperty("is_preorder", out var preorder) && preorder.ValueKind == JsonValueKind.True));
            }
            more = root.TryGetProperty("more_available", out var left) && left.ValueKind == JsonValueKind.True &&
                   Text(root, "last_token") is { } last && last != token;
            token = Text(root, "last_token") ?? token;
        }
        return purchases;
    }

    /// <summary>The purchase's download in the format asked for, or the closest one offered.</summary>
    /// <exception cref="BandcampPageException">The download page doesn't say what it offers.</exception>
    public async Task<BandcampDownload> DownloadForAsync(BandcampPurchase purchase, string format, CancellationToken cancel)
    {
        var page = await _http.GetStringAsync(purchase.DownloadPage, cancel);
        var blob = Regex.Match(page, "data-blob=\"([^\"]*)\"");
        if (!blob.Success) throw new BandcampPageException("Bandcamp's download page for " + purchase.Title + " has changed.");
        using var document = JsonDocument.Parse(WebUtility.HtmlDecode(blob.Groups[1].Value));
        if (!document.RootElement.TryGetProperty("digital_items", out var items) || items.GetArrayLength() == 0 ||
            !items[0].TryGetProperty("downloads", out var downloads) || downloads.ValueKind != JsonValueKind.Object)
            throw new BandcampPageException("Bandcamp's download page for " + purchase.Title + " offers nothing to download.");

        var item = items[0];
        // The one asked for, then the others from lossless down, then whatever is there.
        var chosen = new[] { format }.Concat(Formats).Concat(downloads.EnumerateObject().Select(each => each.Name))
            .First(name => downloads.TryGetProperty(name, out _));
        var url = Text(downloads.GetProperty(chosen), "url")
            ?? throw new BandcampPageException("Bandcamp's download page for " + purchase.Title + " has changed.");
        // An album comes as a zip; a track as the file itself.
        return new BandcampDownload(url, chosen, Text(item, "download_type") != "t",
            Text(item, "artist") ?? purchase.Artist, Text(item, "title") ?? purchase.Title);
    }

    /// <summary>Saves the download to <paramref name="path"/>, telling how much has come (0 to 1).</summary>
    public async Task SaveAsync(BandcampDownload download, string path, IProgress<double>? progress, CancellationToken cancel)
    {
        using var response = await _http.GetAsync(download.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        long? length = response.Content.Headers.ContentLength;
        await using var body = await response.Content.ReadAsStreamAsync(cancel);
        await using var file = File.Create(path);
        var buffer = new byte[81920];
        long got = 0;
        for (int read; (read = await body.ReadAsync(buffer, cancel)) > 0;)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), cancel);
            got += read;
            if (length > 0) progress?.Report(Math.Min(1, got / (double)length));
        }
        progress?.Report(1);
    }

    private async Task<JsonDocument> JsonAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        using (request)
        using (var response = await _http.SendAsync(request, cancel))
        {
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new BandcampSignInException("Bandcamp signed Lucent out. Sign in again to sync.");
            response.EnsureSuccessStatusCode();
            return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancel), cancellationToken: cancel);
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public void Dispose() => _http.Dispose();
}
