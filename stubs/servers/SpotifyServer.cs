// Stands in for Spotify's accounts service (api/token, a refresh token for an access token) and
// the Web API's player, profile and playlists (v1/me, v1/me/player, v1/me/playlists,
// v1/playlists/{id}/tracks) on 127.0.0.1, for one account playing one song.
namespace Lucent.Stubs.Servers;

public sealed class SpotifyServer : LocalStandIn
{
    readonly string _refreshToken;

    public SpotifyServer(string refreshToken)
    {
        _refreshToken = refreshToken;
    }

    /// <summary>The commands the player was given, as "METHOD path".</summary>
    public List<string> Commands { get; } = [];

    static readonly object Song = new
    {
        id = "t1", name = "Roygbiv", uri = "spotify:track:t1", duration_ms = 151000, track_number = 7, disc_number = 1,
        artists = new[] { new { name = "Boards of Canada" } },
        album = new { name = "Music Has the Right to Children", release_date = "1998-04-20", artists = new[] { new { name = "Boards of Canada" } },
            images = new[] { new { url = "https://i.scdn.co/image/large" }, new { url = "https://i.scdn.co/image/small" } } },
    };

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        if (request.Path == "/api/token")
            return request.Field("refresh_token") == _refreshToken
                ? JsonAsync(stream, new { access_token = "access", expires_in = 3600, refresh_token = _refreshToken + "-renewed" })
                : LocalHttpServer.AnswerAsync(stream, 400, "application/json", "{\"error\":\"invalid_grant\"}");
        if (request.Headers.GetValueOrDefault("Authorization") != "Bearer access")
            return LocalHttpServer.AnswerAsync(stream, 401, "application/json", "{\"error\":{\"status\":401}}");

        object? answer = (request.Method, request.Path) switch
        {
            ("GET", "/v1/me") => new { id = "listener" },
            ("GET", "/v1/me/player") => new
            {
                is_playing = true, progress_ms = 30000, shuffle_state = false, repeat_state = "context", item = Song,
                device = new { name = "Desk", volume_percent = 100 }, context = new { uri = "spotify:playlist:p1" },
            },
            ("GET", "/v1/me/playlists") => new
            {
                items = new object[]
                {
                    new { uri = "spotify:playlist:p1", name = "Mine", tracks = new { total = 1 }, owner = new { id = "listener", display_name = "Me" }, collaborative = false },
                    new { uri = "spotify:playlist:p2", name = "Theirs", tracks = new { total = 9 }, owner = new { id = "other", display_name = "Someone" }, collaborative = false },
                },
                next = (string?)null,
            },
            ("GET", "/v1/playlists/p1/tracks") => new { items = new[] { new { added_at = "2026-10-01T12:00:00Z", track = Song } }, next = (string?)null },
            _ when request.Path.StartsWith("/v1/me/player/") => Command(request),
            _ => null,
        };
        return answer is null
            ? LocalHttpServer.AnswerAsync(stream, 404, "application/json", "{\"error\":{\"status\":404}}")
            : answer is "" ? LocalHttpServer.AnswerAsync(stream, 204, "application/json", "") : JsonAsync(stream, answer);
    }

    string Command(LocalRequest request)
    {
        lock (Commands) Commands.Add($"{request.Method} {request.Path}");
        return "";
    }
}
