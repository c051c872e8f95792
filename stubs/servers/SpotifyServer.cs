// Stands in for Spotify's accounts service (authorize, where a browser is sent back to the app's
// redirect address with a code; api/token, the code with its PKCE verifier, or a refresh token,
// for an access token) and
// the Web API's player, profile, liked songs and playlists (v1/me, v1/me/player, v1/me/player/queue,
// v1/me/tracks, v1/me/playlists, v1/playlists/{id}/tracks) on 127.0.0.1, for one account whose player
// goes through two songs: pause, play, next, previous, shuffle, repeat, volume and seek change what
// it answers next. Its lists (the liked songs, its own playlist Mine and another's, Theirs) are read
// page by page with their totals; a song liked (PUT v1/me/tracks?ids=) or added to Mine (POST
// v1/playlists/p1/tracks, uris in the JSON body) is in them from then on.
using System.Text.Json;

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

    /// <summary>The player: the song playing (of Song and Song2), where in it (30 s in until a seek),
    /// whether it plays, and its shuffle, repeat and volume.</summary>
    int _song;
    bool _playing = true;
    long _progress = 30000;
    bool _shuffle;
    string _repeat = "context";
    int _volume = 100;

    static readonly object Song = new
    {
        id = "t1", name = "Roygbiv", uri = "spotify:track:t1", duration_ms = 151000, track_number = 7, disc_number = 1,
        artists = new[] { new { name = "Boards of Canada" } },
        album = new { name = "Music Has the Right to Children", release_date = "1998-04-20", artists = new[] { new { name = "Boards of Canada" } },
            images = new[] { new { url = "https://i.scdn.co/image/large" }, new { url = "https://i.scdn.co/image/small" } } },
    };

    /// <summary>The songs the lists are made of, by id.</summary>
    static readonly Dictionary<string, object> Catalogue = new() { ["t1"] = Song, ["t2"] = Song2 };

    /// <summary>A playlist the account lists: its owner's id and name, and its songs with when each was added.</summary>
    sealed record Playlist(string Id, string Name, string Owner, string OwnerName, List<(string Added, object Track)> Songs);

    /// <summary>The liked songs, newest first, and the playlists, Mine the account's own.</summary>
    readonly List<(string Added, object Track)> _liked = [("2026-09-20T08:00:00Z", Song2)];
    readonly Playlist[] _playlists =
    [
        new("p1", "Mine", "listener", "Me", [("2026-10-01T12:00:00Z", Song)]),
        new("p2", "Theirs", "other", "Someone", [("2026-08-03T17:30:00Z", Song2), ("2026-08-03T17:35:00Z", Song)]),
    ];

    /// <summary>Held while the player or the lists are read or changed, as requests come at once.</summary>
    readonly Lock _state = new();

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

        // The answer is made whole under the lock, so what it holds can't change while it is written.
        object? answer;
        lock (_state)
        {
            var playlist = request.Path.Split('/') is ["", "v1", "playlists", var id, "tracks"] ? _playlists.FirstOrDefault(list => list.Id == id) : null;
            answer = (request.Method, request.Path) switch
            {
                ("GET", "/v1/me") => new { id = "listener" },
                ("GET", "/v1/me/player") => new
                {
                    is_playing = _playing, progress_ms = _progress, shuffle_state = _shuffle, repeat_state = _repeat, item = _song == 0 ? Song : Song2,
                    device = new { name = "Desk", volume_percent = _volume }, context = new { uri = "spotify:playlist:p1" },
                },
                ("GET", "/v1/me/player/queue") => new { currently_playing = _song == 0 ? Song : Song2, queue = new[] { _song == 0 ? Song2 : Song } },
                ("GET", "/v1/me/playlists") => new
                {
                    items = _playlists.Select(list => new
                    {
                        uri = "spotify:playlist:" + list.Id, name = list.Name, tracks = new { total = list.Songs.Count },
                        owner = new { id = list.Owner, display_name = list.OwnerName }, collaborative = false,
                    }).ToArray(),
                    next = (string?)null,
                },
                ("GET", "/v1/me/tracks") => Page(_liked, request),
                ("PUT", "/v1/me/tracks") => Like(request),
                ("GET", _) when playlist is not null => Page(playlist.Songs, request),
                ("POST", _) when playlist is not null => Add(playlist, request),
                _ when request.Path.StartsWith("/v1/me/player/") => Command(request),
                _ => null,
            };
        }
        return answer switch
        {
            null => LocalHttpServer.AnswerAsync(stream, 404, "application/json", "{\"error\":{\"status\":404}}"),
            "" => LocalHttpServer.AnswerAsync(stream, 204, "application/json", ""),
            (int status, object body) => JsonAsync(stream, body, status),
            _ => JsonAsync(stream, answer),
        };
    }

    /// <summary>A page of a list's songs: limit of them (20 unless asked) from offset, with the
    /// list's total and the next page's address while songs are left.</summary>
    static object Page(List<(string Added, object Track)> songs, LocalRequest request)
    {
        int offset = int.TryParse(request.Field("offset"), out var from) ? Math.Max(from, 0) : 0;
        int limit = int.TryParse(request.Field("limit"), out var most) ? Math.Clamp(most, 1, 50) : 20;
        return new
        {
            items = songs.Skip(offset).Take(limit).Select(song => new { added_at = song.Added, track = song.Track }).ToArray(),
            total = songs.Count,
            next = offset + limit < songs.Count ? $"https://api.spotify.com{request.Path}?offset={offset + limit}&limit={limit}" : null,
        };
    }

    /// <summary>Likes the songs of the ids (comma-separated), newest first; one liked already stays once.</summary>
    object Like(LocalRequest request)
    {
        var songs = (request.Field("ids") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(id => Catalogue.GetValueOrDefault(id)).ToList();
        if (songs.Count == 0 || songs.Contains(null)) return Problem(400, "Invalid id");
        foreach (var song in songs)
            if (!_liked.Exists(liked => liked.Track == song)) _liked.Insert(0, (Now(), song!));
        return "";
    }

    /// <summary>Adds the songs of the JSON body's uris at a playlist's end, again if there already;
    /// only to the account's own.</summary>
    static object Add(Playlist playlist, LocalRequest request)
    {
        if (playlist.Owner != "listener") return Problem(403, "You cannot add tracks to a playlist you don't own.");
        using var body = JsonDocument.Parse(request.Body);
        var songs = body.RootElement.GetProperty("uris").EnumerateArray()
            .Select(uri => uri.GetString() is { } text && text.StartsWith("spotify:track:") ? Catalogue.GetValueOrDefault(text[14..]) : null).ToList();
        if (songs.Count == 0 || songs.Contains(null)) return Problem(400, "Invalid track uri");
        playlist.Songs.AddRange(songs.Select(song => (Now(), song!)));
        return (201, new { snapshot_id = $"{playlist.Id}-{playlist.Songs.Count}" });
    }

    /// <summary>An error as the Web API answers one, with its status.</summary>
    static (int, object) Problem(int status, string message) => (status, new { error = new { status, message } });

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

    string Command(LocalRequest request)
    {
        lock (Commands) Commands.Add($"{request.Method} {request.Path}");
        switch (request.Path)
        {
            case "/v1/me/player/pause": _playing = false; break;
            case "/v1/me/player/play": _playing = true; break;
            case "/v1/me/player/next" or "/v1/me/player/previous": _song = 1 - _song; break;
            case "/v1/me/player/shuffle" when bool.TryParse(request.Field("state"), out var on): _shuffle = on; break;
            case "/v1/me/player/repeat" when request.Field("state") is "track" or "context" or "off": _repeat = request.Field("state")!; break;
            case "/v1/me/player/volume" when int.TryParse(request.Field("volume_percent"), out var percent): _volume = Math.Clamp(percent, 0, 100); break;
            case "/v1/me/player/seek" when long.TryParse(request.Field("position_ms"), out var position): _progress = Math.Max(position, 0); break;
        }
        return "";
    }
}
