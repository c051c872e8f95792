// Stands in for YouTube's oEmbed endpoint on 127.0.0.1 (/oembed?format=json&url=...watch?v=ID),
// which the YouTube Music import asks for each song's title and channel.
namespace Lucent.Stubs.Servers;

public sealed class OEmbedServer : LocalStandIn
{
    /// <summary>The videos it knows: title and channel by video ID.</summary>
    public Dictionary<string, (string Title, string Author)> Videos { get; } = [];

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        var url = request.Field("url") ?? string.Empty;
        var id = url.Contains("v=") ? url[(url.IndexOf("v=", StringComparison.Ordinal) + 2)..] : string.Empty;
        return request.Path == "/oembed" && Videos.TryGetValue(id, out var video)
            ? JsonAsync(stream, new { title = video.Title, author_name = video.Author, type = "video" })
            : LocalHttpServer.AnswerAsync(stream, 404, "text/plain", "Not Found");
    }
}
