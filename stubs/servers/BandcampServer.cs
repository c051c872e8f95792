// Stands in for Bandcamp on 127.0.0.1 for a signed-in fan: the collection summary and collection
// pages (the fan API the site's own pages use), each purchase's download page with its data-blob,
// and the downloads themselves. A request without the session cookie is refused.
using System.Net;
using System.Text.Json;

namespace Lucent.Stubs.Servers;

/// <summary>One purchase: its formats, each with the bytes it downloads as.</summary>
public sealed record BandcampItem(long Id, string Artist, string Title, bool Album, bool Preorder, Dictionary<string, byte[]> Downloads);

public sealed class BandcampServer : LocalStandIn
{
    readonly List<BandcampItem> _items;
    readonly string _cookie;

    /// <param name="cookie">The session cookie a signed-in request carries, e.g. "identity=...".</param>
    public BandcampServer(string cookie, IEnumerable<BandcampItem> items)
    {
        _cookie = cookie;
        _items = items.ToList();
    }

    /// <summary>How many purchases a collection page holds.</summary>
    public int PageSize { get; set; } = 2;

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        if (!request.Headers.TryGetValue("Cookie", out var cookies) || !cookies.Contains(_cookie))
            return LocalHttpServer.AnswerAsync(stream, 401, "application/json", "{\"error\":true}");
        if (request.Path == "/api/fan/2/collection_summary")
            return JsonAsync(stream, new { fan_id = 4242, collection_summary = new { username = "listener" } });
        if (request.Path == "/api/fancollection/1/collection_items")
        {
            // The token is where the last page ended: the number of purchases already given.
            using var body = JsonDocument.Parse(request.Body);
            var token = body.RootElement.GetProperty("older_than_token").GetString()!;
            int from = token.StartsWith("page:") ? int.Parse(token[5..]) : 0;
            var page = _items.Skip(from).Take(PageSize).ToList();
            return JsonAsync(stream, new
            {
                items = page.Select(item => new { sale_item_type = "p", sale_item_id = item.Id, band_name = item.Artist, item_title = item.Title, is_preorder = item.Preorder }),
                redownload_urls = page.ToDictionary(item => $"p{item.Id}", item => $"https://bandcamp.com/download?id={item.Id}"),
                more_available = from + page.Count < _items.Count,
                last_token = $"page:{from + page.Count}",
            });
        }
        if (request.Path == "/download" && Find(request.Field("id")) is { } found)
        {
            var blob = JsonSerializer.Serialize(new
            {
                digital_items = new[]
                {
                    new
                    {
                        artist = found.Artist, title = found.Title, download_type = found.Album ? "a" : "t",
                        downloads = found.Downloads.ToDictionary(pair => pair.Key, pair => new { url = $"https://popplers5.bandcamp.com/get?id={found.Id}&enc={pair.Key}" }),
                    },
                },
            });
            return LocalHttpServer.AnswerAsync(stream, 200, "text/html",
                $"<html><body><div id=\"pagedata\" data-blob=\"{WebUtility.HtmlEncode(blob)}\"></div></body></html>");
        }
        if (request.Path == "/get" && Find(request.Field("id")) is { } item && item.Downloads.TryGetValue(request.Field("enc") ?? "", out var bytes))
            return LocalHttpServer.AnswerAsync(stream, 200, "application/octet-stream", bytes);
        return LocalHttpServer.AnswerAsync(stream, 404, "text/plain", "not found");
    }

    BandcampItem? Find(string? id) => _items.FirstOrDefault(item => item.Id.ToString() == id);
}
