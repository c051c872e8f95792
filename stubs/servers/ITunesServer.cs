// Stands in for Apple's public catalogue search on 127.0.0.1 (itunes.apple.com's /search and
// /lookup), answering from the songs it is given.
namespace Lucent.Stubs.Servers;

public sealed class ITunesServer : LocalStandIn
{
    /// <summary>The catalogue: id, title, artist, and the album page's id.</summary>
    public List<(long Id, string Title, string Artist, long Album)> Songs { get; } = [];

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        IEnumerable<(long Id, string Title, string Artist, long Album)> found = request.Path switch
        {
            "/search" => Songs.Where(song => (request.Field("term") ?? "").Contains(song.Title, StringComparison.OrdinalIgnoreCase)),
            "/lookup" => Songs.Where(song => song.Id.ToString() == request.Field("id")),
            _ => [],
        };
        var results = found.Select(song => new
        {
            trackId = song.Id, trackName = song.Title, artistName = song.Artist,
            trackViewUrl = $"https://music.apple.com/us/album/{song.Album}?i={song.Id}&uo=4",
            collectionViewUrl = $"https://itunes.apple.com/us/album/{song.Album}?uo=4",
        }).ToList();
        return JsonAsync(stream, new { resultCount = results.Count, results });
    }
}
