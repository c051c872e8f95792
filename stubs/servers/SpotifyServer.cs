// Stands in for Spotify's accounts service (authorize, where a browser is sent back to the app's
// redirect address with a code; api/token, the code with its PKCE verifier, or a refresh token,
// for an access token) and
// the Web API's player, profile and playlists (v1/me, v1/me/player, v1/me/player/queue, v1/me/playlists,
// v1/playlists/{id}/tracks) on 127.0.0.1, for one account whose player goes through two songs:
// pause, play, next and previous change what it answers next.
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

    static readonly object Song2 = new
    {
        id = "t2", name = "Turquoise Hexagon Sun", uri = "spotify:track:t2", duration_ms = 307000, track_number = 14, disc_number = 1,
        artists = new[] { new { name = "Boards of Canada" } },
        album = new { name = "Music Has the Right to Children", release_date = "1998-04-20", artists = new[] { new { name = "Boards of Canada" } },
            images = new[] { new { url = "https://i.scdn.co/image/large" } } },
    };

    /// <summary>The player: the song playing (of Song and Song2), 30 s in, and whether it plays.</summary>
    int _song;
    bool _playing = true;

    static readonly object Song = new
    {
        id = "t1", name = "Roygbiv", uri = "spotify:track:t1", duration_ms = 151000, track_number = 7, disc_number = 1,
        artists = new[] { new { name = "Boards of Canada" } },
        album = new { name = "Music Has the Right to Children", release_date = "1998-04-20", artists = new[] { new { name = "Boards of Canada" } },
            images = new[] { new { url = "https://i.scdn.co/image/large" }, new { url = "https://i.scdn.co/image/small" } } },
    };

    /// <summary>The codes given out at authorize, each with the PKCE challenge it was asked with.</summary>
    readonly Dictionary<string, string> _codes = [];

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        if (request.Path == "/authorize")
        {
            // The account allows the app at once: back to the redirect address with a code and the state.
            var code = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            lock (_codes) _codes[code] = request.Field("code_challenge") ?? "";
            var back = $"{request.Field("redirect_uri")}?code={code}&state={Uri.EscapeDataString(request.Field("state") ?? "")}";
            return stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.0 302 Found\r\nLocation: {back}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), cancel).AsTask();
        }
        if (request.Path == "/api/token" && request.Field("grant_type") == "authorization_code")
        {
            string? challenge;
            lock (_codes) _codes.Remove(request.Field("code") ?? "", out challenge);
            var verified = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(request.Field("code_verifier") ?? "")))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return challenge is not null && challenge == verified
                ? JsonAsync(stream, new { access_token = "access", expires_in = 3600, refresh_token = _refreshToken })
                : LocalHttpServer.AnswerAsync(stream, 400, "application/json", "{\"error\":\"invalid_grant\"}");
        }
        if (request.Path == "/api/token")
            return request.Field("refresh_token")?.StartsWith(_refreshToken) == true
                ? JsonAsync(stream, new { access_token = "access", expires_in = 3600, refresh_token = _refreshToken + "-renewed" })
                : LocalHttpServer.AnswerAsync(stream, 400, "application/json", "{\"error\":\"invalid_grant\"}");
        if (request.Headers.GetValueOrDefault("Authorization") != "Bearer access")
            return LocalHttpServer.AnswerAsync(stream, 401, "application/json", "{\"error\":{\"status\":401}}");

        object? answer = (request.Method, request.Path) switch
        {
            ("GET", "/v1/me") => new { id = "listener" },
            ("GET", "/v1/me/player") => new
            {
                is_playing = _playing, progress_ms = 30000, shuffle_state = false, repeat_state = "context", item = _song == 0 ? Song : Song2,
                device = new { name = "Desk", volume_percent = 100 }, context = new { uri = "spotify:playlist:p1" },
            },
            ("GET", "/v1/me/player/queue") => new { currently_playing = _song == 0 ? Song : Song2, queue = new[] { _song == 0 ? Song2 : Song } },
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
        switch (request.Path)
        {
            case "/v1/me/player/pause": _playing = false; break;
            case "/v1/me/player/play": _playing = true; break;
            case "/v1/me/player/next" or "/v1/me/player/previous": _song = 1 - _song; break;
        }
        return "";
    }
}
