// Stands in for Last.fm's web service (ws.audioscrobbler.com/2.0/) on 127.0.0.1: checks each
// call's signature with the shared secret as Last.fm does, takes now-playing and scrobbles, loves
// songs and takes the love back (track.love, track.unlove) for its one account, answers a song
// (track.getInfo) with whether that account loves it (userloved), and can be told to be down
// (error 16, "temporarily unavailable"); and for the browser sign-in: a token (auth.getToken) that
// the sign-in page (www.last.fm/api/auth/) authorises when a browser opens it, and then is traded
// for a session (auth.getSession).
using System.Security.Cryptography;
using System.Text;

namespace Lucent.Stubs.Servers;

public sealed class LastfmServer : LocalStandIn
{
    readonly string _secret;

    public LastfmServer(string secret)
    {
        _secret = secret;
    }

    /// <summary>While true, every call is answered as Last.fm answers when it is down.</summary>
    public bool Down { get; set; }

    /// <summary>The scrobbles taken, as "artist – track".</summary>
    public List<string> Scrobbled { get; } = [];

    /// <summary>The songs told as now playing, as "artist – track".</summary>
    public List<string> NowPlaying { get; } = [];

    /// <summary>The tokens given out, each with whether the page has authorised it.</summary>
    readonly Dictionary<string, bool> _tokens = [];

    /// <summary>The songs the one account loves, as "artist – track"; Last.fm matches names without case.</summary>
    readonly HashSet<string> _loved = new(StringComparer.OrdinalIgnoreCase);

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        var fields = request.Fields;
        if (request.Path.StartsWith("/api/auth"))
        {
            lock (_tokens)
                if (fields.TryGetValue("token", out var asked) && _tokens.ContainsKey(asked)) _tokens[asked] = true;
                else return LocalHttpServer.AnswerAsync(stream, 400, "text/html", "<p>This sign-in link is not valid.</p>");
            return LocalHttpServer.AnswerAsync(stream, 200, "text/html", "<p>You have allowed the application to use your Last.fm account.</p>");
        }

        if (Down) return Error(stream, 503, 16, "There was a temporary error processing your request. Please try again");
        var signed = string.Concat(fields.Where(field => field.Key is not ("format" or "api_sig"))
            .OrderBy(field => field.Key, StringComparer.Ordinal).Select(field => field.Key + field.Value)) + _secret;
        if (!fields.TryGetValue("api_sig", out var sig) || sig != Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(signed))))
            return Error(stream, 403, 13, "Invalid method signature supplied");

        object answer;
        switch (fields.GetValueOrDefault("method"))
        {
            case "track.updateNowPlaying":
                lock (NowPlaying) NowPlaying.Add($"{fields["artist"]} – {fields["track"]}");
                answer = new { nowplaying = new { } };
                break;
            case "track.scrobble":
                int count = 0;
                lock (Scrobbled)
                    for (; fields.ContainsKey($"artist[{count}]"); count++)
                        Scrobbled.Add($"{fields[$"artist[{count}]"]} – {fields[$"track[{count}]"]}");
                answer = new { scrobbles = new { accepted = count, ignored = 0 } };
                break;
            case "track.love" or "track.unlove":
                if (fields.GetValueOrDefault("artist") is not { Length: > 0 } artist || fields.GetValueOrDefault("track") is not { Length: > 0 } title)
                    return Error(stream, 400, 6, "Invalid parameters - Your request is missing a required parameter");
                lock (_loved)
                    if (fields["method"] == "track.love") _loved.Add($"{artist} – {title}");
                    else _loved.Remove($"{artist} – {title}");
                answer = new { };
                break;
            case "track.getInfo":
                if (fields.GetValueOrDefault("artist") is not { Length: > 0 } infoArtist || fields.GetValueOrDefault("track") is not { Length: > 0 } infoTitle)
                    return Error(stream, 400, 6, "Track not found");
                bool loved;
                lock (_loved) loved = _loved.Contains($"{infoArtist} – {infoTitle}");
                answer = new { track = new { name = infoTitle, artist = new { name = infoArtist }, userloved = loved ? "1" : "0" } };
                break;
            case "auth.getToken":
                var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                lock (_tokens) _tokens[token] = false;
                answer = new { token };
                break;
            case "auth.getSession":
                lock (_tokens)
                    if (!_tokens.GetValueOrDefault(fields.GetValueOrDefault("token") ?? "")) return Error(stream, 403, 14, "Unauthorized Token - This token has not been authorized");
                answer = new { session = new { name = "listener", key = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(fields["token"] + _secret))), subscriber = 0 } };
                break;
            default:
                return Error(stream, 400, 3, "Invalid Method - No method with that name in this package");
        }
        return JsonAsync(stream, answer);
    }

    static Task Error(Stream stream, int status, int code, string message) =>
        JsonAsync(stream, new { error = code, message }, status);
}
