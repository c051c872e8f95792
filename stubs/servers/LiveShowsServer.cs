// Stands in for the networks' own now-playing services on 127.0.0.1: NTS's live channels
// (api/v2/live, each channel's show now and the ones after) and Radio Paradise's now playing
// (api/now_playing?chan=N).
namespace Lucent.Stubs.Servers;

public sealed class LiveShowsServer : LocalStandIn
{
    /// <summary>NTS's shows by channel ("1", "2"): now first, then the ones after, with when each starts.</summary>
    public Dictionary<string, (string Title, DateTimeOffset Start)[]> Nts { get; } = [];

    /// <summary>What each Radio Paradise mix plays, by channel number.</summary>
    public Dictionary<int, (string Artist, string Title)> Paradise { get; } = [];

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        object? answer = null;
        if (request.Path == "/api/v2/live")
            answer = new
            {
                results = Nts.Select(channel => channel.Value.Select((show, i) => (Key: i == 0 ? "now" : i == 1 ? "next" : $"next{i}", Show: (object)new
                {
                    broadcast_title = show.Title,
                    start_timestamp = show.Start.ToString("O"),
                    embeds = new { details = new { media = new { picture_large = $"https://media.nts.live/{i}.jpg" } } },
                })).Prepend((Key: "channel_name", Show: (object)channel.Key)).ToDictionary(pair => pair.Key, pair => pair.Show)),
            };
        else if (request.Path == "/api/now_playing" && int.TryParse(request.Field("chan"), out int chan) && Paradise.TryGetValue(chan, out var song))
            answer = new { artist = song.Artist, title = song.Title, cover = "https://img.radioparadise.com/covers/l/1.jpg" };
        return answer is null
            ? LocalHttpServer.AnswerAsync(stream, 404, "text/plain", "not here")
            : JsonAsync(stream, answer);
    }
}
