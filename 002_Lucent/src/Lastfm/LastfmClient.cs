using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lucent.Lastfm;

/// <summary>Talks to <c>ws.audioscrobbler.com</c> for one signed-in Last.fm account.</summary>
/// <remarks>
/// Last.fm authenticates by signing requests with the application's API key and shared secret.
/// Each parameter is sorted by name, and its name and value are joined with no separator. The
/// shared secret is appended, and the MD5 hex digest goes in as <c>api_sig</c>. Every response
/// is JSON because <c>format=json</c> is in each request. Errors can still arrive with HTTP 200,
/// so the body is checked for an error before the status code is.
///
/// A session key does not expire. The client holds no login state beyond the session key and
/// user name it was handed.
/// </remarks>
public sealed class LastfmClient : IScrobbleService
{
    /// <summary>
    /// GET requests rebuild this address inline, so a change here must also be made where the GET
    /// query string is built.
    /// </summary>
    private const string ApiUrl = "https://ws.audioscrobbler.com/2.0/";

    /// <summary>The page where a reader allows Lucent to use their account.</summary>
    private const string SignInPage = "https://www.last.fm/api/auth/";

    /// <summary>Last.fm asks clients to identify themselves by application and version.</summary>
    private const string UserAgent = "Lucent (https://audioplayer.example)";

    /// <summary>
    /// How long <see cref="SignInAsync"/> waits for the reader to allow Lucent before giving up.
    /// </summary>
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How often <see cref="SignInAsync"/> asks whether the reader has answered.
    /// </summary>
    private static readonly TimeSpan AskEvery = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The HttpClient is shared and never disposed here; the caller owns its lifetime.
    /// </summary>
    private readonly HttpClient _http;
    private readonly LastfmApp _app;
    private readonly string _sessionKey;
    private readonly string _userName;

    /// <summary>The message for a build that carries no Last.fm application.</summary>
    private const string NoApp =
        "This copy of Lucent wasn't built with a Last.fm app to sign in with.";

    /// <param name="http">The shared <see cref="HttpClient"/> that requests go through.</param>
    /// <param name="sessionKey">A session key Lucent stored from a previous browser sign-in.</param>
    /// <param name="userName">The username that key was issued for.</param>
    /// <exception cref="LastfmProblem">This copy was built without a Last.fm application.</exception>
    public LastfmClient(HttpClient http, string sessionKey, string userName)
    {
        _http = http;
        // A build without an application fails here at construction, so no instance can ever call
        // without a key and secret.
        _app = App ?? throw new LastfmProblem(NoApp);
        _sessionKey = sessionKey;
        _userName = userName;
    }

    /// <summary>The application this copy was built with, or null when the build supplied none.</summary>
    public static LastfmApp? App
    {
        get
        {
            // The key and the secret must both be present; if either is missing, no application is
            // returned.
            string? key = Setting("LUCENT_LASTFM_API_KEY", "LastfmApiKey");
            string? secret = Setting("LUCENT_LASTFM_SHARED_SECRET", "LastfmSharedSecret");
            return key is null || secret is null ? null : new LastfmApp(key, secret);
        }
    }

    /// <param name="environment">
    /// An environment variable that is checked first. It lets someone who builds their own copy
    /// supply their own Last.fm application without changing the project.
    /// </param>
    /// <param name="metadata">
    /// The key of the assembly metadata that a build may carry the value under.
    /// </param>
    private static string? Setting(string environment, string metadata)
    {
        // A non-blank environment variable always wins over the value built into the assembly.
        string? value = Environment.GetEnvironmentVariable(environment);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = typeof(LastfmClient).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == metadata)
                ?.Value;
        }
        // A blank or whitespace-only value counts as absent, and the value is trimmed, so stray
        // spaces never reach the signature.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Asks for a request token and waits for the reader to allow Lucent on Last.fm's page.
    /// It then exchanges the token for a permanent session.
    /// </summary>
    /// <remarks>
    /// The session cannot exist until the reader has granted permission. The session is asked
    /// for every few seconds until the reader has clicked Allow. Error 14, an unauthorised
    /// token, keeps the loop going until the deadline.
    /// </remarks>
    /// <exception cref="LastfmProblem">The reader never allowed Lucent in time, or the answer was refused.</exception>
    public static async Task<LastfmSession> SignInAsync(
        HttpClient http, Action<string> openBrowser, CancellationToken cancel)
    {
        LastfmApp app = App ?? throw new LastfmProblem(NoApp);

        JsonElement answer = await CallAsync(http, app, new Dictionary<string, string>
        {
            ["method"] = "auth.getToken",
        }, post: false, cancel);
        // A missing "token" property throws from GetProperty as a KeyNotFoundException, not as a
        // LastfmProblem.
        string token = answer.GetProperty("token").GetString()
            ?? throw new LastfmProblem("Last.fm didn't start the sign-in. Try again.");

        // Last.fm's own sign-in page, carrying the token the reader is asked to authorise.
        openBrowser($"{SignInPage}?api_key={Uri.EscapeDataString(app.Key)}&token={Uri.EscapeDataString(token)}");

        // The deadline is checked only in the catch filter below. Asking every 3 seconds for 5
        // minutes gives about 100 attempts.
        DateTime giveUpAt = DateTime.UtcNow + GiveUpAfter;
        while (true)
        {
            // The wait comes before each request, so the first ask is never sent before the reader
            // has had a moment on the page. Cancelling here ends sign-in with a
            // TaskCanceledException.
            await Task.Delay(AskEvery, cancel);
            // The filters are tried in order. Code 14 before the deadline loops, and 14 after it
            // falls to the second filter. Any other code, or any non-Last.fm error, leaves the
            // method unchanged.
            try
            {
                answer = await CallAsync(http, app, new Dictionary<string, string>
                {
                    ["method"] = "auth.getSession",
                    ["token"] = token,
                }, post: false, cancel);
                // A missing "session" or "name" property throws KeyNotFoundException rather than a
                // LastfmProblem.
                JsonElement session = answer.GetProperty("session");
                return new LastfmSession(
                    session.GetProperty("name").GetString() ?? string.Empty,
                    session.GetProperty("key").GetString()
                        ?? throw new LastfmProblem("Last.fm signed in but didn't say how to stay signed in. Try again."));
            }
            catch (LastfmProblem problem) when (problem.Code == 14 && DateTime.UtcNow < giveUpAt)
            {
                // Not allowed yet, because the reader hasn't answered the page. Try again rather
                // than treating a legitimate wait as a failure.
            }
            catch (LastfmProblem problem) when (problem.Code is 4 or 14 or 15)
            {
                // Either the deadline has passed (14), or the token was refused or expired (4/15).
                throw new LastfmProblem(
                    "Last.fm's sign-in page wasn't answered in time. Try again.",
                    problem.Code, problem);
            }
        }
    }

    public async Task NowPlayingAsync(ScrobbleSong song, CancellationToken cancel)
    {
        Dictionary<string, string> fields = new()
        {
            ["method"] = "track.updateNowPlaying",
            ["artist"] = song.Artist.Trim(),
            ["track"] = song.Title.Trim(),
            ["sk"] = _sessionKey,
        };
        AddIfKnown(fields, "album", song.Album);
        AddIfKnown(fields, "albumArtist", song.AlbumArtist);
        // A zero or negative duration means the length is unknown, so the field is left out.
        if (song.Duration > TimeSpan.Zero)
        {
            // The value is rounded to whole seconds, so 209.6 s is sent as 210. Invariant culture
            // keeps the digits free of locale formatting.
            fields["duration"] = ((int)Math.Round(song.Duration.TotalSeconds))
                .ToString(CultureInfo.InvariantCulture);
        }
        await CallAsync(_http, _app, fields, post: true, cancel);
    }

    /// <summary>
    /// Scrobbles up to fifty plays in one request. Last.fm numbers batched tracks
    /// <c>[0]</c> to <c>[49]</c>, so plays past the fiftieth are left out.
    /// </summary>
    public async Task ScrobbleAsync(IReadOnlyList<Scrobble> scrobbles, CancellationToken cancel)
    {
        Dictionary<string, string> fields = new()
        {
            ["method"] = "track.scrobble",
            ["sk"] = _sessionKey,
        };
        // Only indices 0 to 49 are written; a 60-item list sends its first 50 and silently drops
        // the other 10. An empty list still sends a request with no tracks.
        for (int i = 0; i < scrobbles.Count && i < Scrobbler.MaxBatch; i++)
        {
            Scrobble scrobble = scrobbles[i];
            fields[$"artist[{i}]"] = scrobble.Artist;
            fields[$"track[{i}]"] = scrobble.Title;
            // Invariant culture keeps the timestamp a plain digit string whatever the user's
            // locale.
            fields[$"timestamp[{i}]"] = scrobble.StartedAt.ToString(CultureInfo.InvariantCulture);
            // Last.fm expects "1" or "0" for this flag, not "true" or "false".
            fields[$"chosenByUser[{i}]"] = scrobble.ChosenByUser ? "1" : "0";
            AddIfKnown(fields, $"album[{i}]", scrobble.Album);
            AddIfKnown(fields, $"albumArtist[{i}]", scrobble.AlbumArtist);
            if (scrobble.DurationSeconds > 0)
            {
                fields[$"duration[{i}]"] = scrobble.DurationSeconds.ToString(CultureInfo.InvariantCulture);
            }
        }
        await CallAsync(_http, _app, fields, post: true, cancel);
    }

    public async Task<bool?> IsLovedAsync(string artist, string title, CancellationToken cancel)
    {
        try
        {
            JsonElement info = await CallAsync(_http, _app, new Dictionary<string, string>
            {
                ["method"] = "track.getInfo",
                ["artist"] = artist,
                ["track"] = title,
                ["username"] = _userName,
                ["autocorrect"] = "1",
            }, post: false, cancel);
            // ToString matches both the string "1" and the number 1. Any other value means not
            // loved, and an absent property means unknown.
            return info.GetProperty("track").TryGetProperty("userloved", out var loved)
                ? loved.ToString() == "1"
                : null;
        }
        catch (LastfmProblem problem) when (problem.Code == 6)
        {
            // Last.fm doesn't know the track, so whether it is loved is unknown.
            return null;
        }
    }

    public async Task LoveAsync(string artist, string title, bool love, CancellationToken cancel) =>
        await CallAsync(_http, _app, new Dictionary<string, string>
        {
            ["method"] = love ? "track.love" : "track.unlove",
            ["artist"] = artist,
            ["track"] = title,
            ["sk"] = _sessionKey,
        }, post: true, cancel);

    /// <summary>
    /// MD5 over every parameter except <c>format</c>, sorted by name. Each parameter is written
    /// as its name followed by its value, and the shared secret is appended at the end. This is
    /// exposed separately so the convention can be checked on its own, because a wrong signature
    /// reads exactly like a wrong password.
    /// </summary>
    public static string Sign(IReadOnlyDictionary<string, string> fields, string secret)
    {
        var material = new StringBuilder();
        foreach (var (name, value) in fields.Where(field => field.Key != "format")
                                            .OrderBy(field => field.Key, StringComparer.Ordinal))
        {
            // Sorting is ordinal, so case and symbols order by code point. "albumArtist[0]" sorts
            // before "album[0]" because 'A' (65) is below '[' (91), and culture-aware sorting
            // could order them differently and break the signature.
            material.Append(name).Append(value);
        }
        material.Append(secret);
        // Last.fm expects a lowercase hex digest.
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(material.ToString())));
    }

    private static void AddIfKnown(Dictionary<string, string> fields, string name, string value)
    {
        // Whitespace-only values are treated as unknown and skipped.
        if (value.Trim().Length > 0)
        {
            fields[name] = value.Trim();
        }
    }

    private static async Task<JsonElement> CallAsync(
        HttpClient http,
        LastfmApp app,
        Dictionary<string, string> fields,
        bool post,
        CancellationToken cancel)
    {
        // The order here matters. api_key must be present before signing, because it is part of
        // the signed material. api_sig is added after Sign, so it is never signed itself. format
        // comes last and is excluded from the signature anyway. Because api_sig is added in place,
        // callers must pass a fresh dictionary that doesn't already contain api_sig.
        fields["api_key"] = app.Key;
        fields["api_sig"] = Sign(fields, app.Secret);
        fields["format"] = "json";

        using HttpRequestMessage request = post
            ? new(HttpMethod.Post, ApiUrl) { Content = new FormUrlEncodedContent(fields) }
            : new(HttpMethod.Get, ApiUrl + "?" +
                string.Join("&", fields.Select(field => Uri.EscapeDataString(field.Key) + "=" + Uri.EscapeDataString(field.Value))));
        // TryAddWithoutValidation lets the parenthesised text through, which the strict
        // product-token parser could reject.
        request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);

        using HttpResponseMessage response = await http.SendAsync(request, cancel);
        // The body is read whatever the status, because error details arrive in the body even on
        // non-2xx responses.
        string text = await response.Content.ReadAsStringAsync(cancel);

        JsonElement body;
        try
        {
            using var document = JsonDocument.Parse(text);
            // Clone detaches the element from the document, which is disposed when this block
            // ends.
            body = document.RootElement.Clone();
        }
        catch (JsonException problem)
        {
            // A non-JSON body, such as a proxy's HTML page, surfaces as an HTTP failure carrying
            // the status code.
            throw new HttpRequestException($"Last.fm answered {(int)response.StatusCode} with something that isn't JSON.", problem);
        }

        // The body's error is checked before the status. Last.fm may report an error with HTTP
        // 200, and an error code is more useful than a bare status.
        if (body.ValueKind == JsonValueKind.Object
            && body.TryGetProperty("error", out var errorElement)
            && errorElement.TryGetInt32(out int errorCode))
        {
            string? message = body.TryGetProperty("message", out var messageElement)
                ? messageElement.GetString()
                : null;
            throw new LastfmProblem(Explain(errorCode, message), errorCode);
        }

        // This is reached only when the body carried no numeric error code.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Last.fm answered {(int)response.StatusCode}.");
        }
        return body;
    }

    /// <summary>
    /// Gives its own wording for the codes a player can still act on, and Last.fm's wording for the rest.
    /// </summary>
    private static string Explain(int code, string? message) => code switch
    {
        9 => "Last.fm signed Lucent out. Sign in again to keep scrobbling.",
        16 or 11 or 8 => "Last.fm isn't answering right now.",
        29 => "Last.fm asked Lucent to slow down.",
        10 or 26 => "Last.fm turned down Lucent's app key. An update to Lucent should fix it.",
        _ => "Last.fm said: " + (message?.Trim().TrimEnd('.') ?? $"error {code}") + ".",
    };
}

/// <summary>The application a copy of Lucent identifies itself to Last.fm as.</summary>
public sealed record LastfmApp(string Key, string Secret);
