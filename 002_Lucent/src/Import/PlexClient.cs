using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace Lucent.Import;

/// <summary>
/// A Plex Media Server, signed in through plex.tv.
///
/// Signing in is plex.tv's PIN flow: request a PIN, send the user to
/// plex.tv's sign-in page with the code, then poll until the PIN comes back with
/// a token against it. That takes the user no account setup of our own and no
/// typed credentials here.
/// </summary>
public sealed class PlexClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _clientId;

    private const string Product = "Lucent";

    public PlexClient(string clientId, HttpMessageHandler? handler = null)
    {
        _clientId = clientId;
        _http = new HttpClient(handler ?? new SocketsHttpHandler())
        {
            // A library is large and its listing is large too; the per-request
            // timeout has to cover reading it, not just the connect.
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>The token requests carry; set once signed in (see <see cref="IsSignedIn"/>).</summary>
    public string? Token { get; private set; }
    public string? ServerName { get; private set; }
    public string? ServerUrl { get; private set; }
    public bool IsSignedIn => Token is not null;

    // ---- sign in ----------------------------------------------------------------

    /// <summary>A Plex sign-in code.</summary>
    public sealed record Pin(long Id, string Code, string SignInUrl);

    /// <summary>Ask plex.tv for a sign-in code and the page to send the user to.</summary>
    public async Task<Pin> StartSignInAsync(CancellationToken cancel)
    {
        // strong=true asks plex.tv for a long-lived PIN. No token exists yet, so none is sent.
        using var request = Request(HttpMethod.Post, "https://plex.tv/api/v2/pins?strong=true", token: null);
        using var response = await _http.SendAsync(request, cancel);
        response.EnsureSuccessStatusCode();

        using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
        var id = json.RootElement.GetProperty("id").GetInt64();
        var code = json.RootElement.GetProperty("code").GetString()
                   ?? throw new InvalidDataException("Plex didn't send a sign-in code.");

        // The product name is fixed in this URL and not taken from Product, so changing one
        // doesn't change the other.
        var url = "https://app.plex.tv/auth#?clientID=" + Uri.EscapeDataString(_clientId) +
                  "&code=" + Uri.EscapeDataString(code) +
                  "&context%5Bdevice%5D%5Bproduct%5D=Lucent";

        return new Pin(id, code, url);
    }

    /// <summary>
    /// Poll until the user has linked the PIN. Plex says nothing when they have;
    /// the pin starts carrying a token, which is the only signal there is.
    /// Gives up after ten minutes.
    /// </summary>
    public async Task WaitForSignInAsync(Pin pin, CancellationToken cancel)
    {
        var deadline = DateTime.UtcNow.AddMinutes(10);

        while (DateTime.UtcNow < deadline)
        {
            // The delay comes first, so the first check is two seconds after the PIN was issued.
            // Cancelling during the delay throws out of the wait at once.
            await Task.Delay(TimeSpan.FromSeconds(2), cancel);

            using var request = Request(HttpMethod.Get, $"https://plex.tv/api/v2/pins/{pin.Id}", token: null);
            using var response = await _http.SendAsync(request, cancel);
            // A failed poll is treated as "not yet" and polling carries on until the deadline,
            // rather than failing the sign-in.
            if (!response.IsSuccessStatusCode)
                continue;

            using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            if (json.RootElement.TryGetProperty("authToken", out var authToken) &&
                authToken.GetString() is { Length: > 0 } token)
            {
                Token = token;
                // The token is set before the server search. If that search throws, IsSignedIn is
                // still true while ServerUrl is null, and ReadLibraryAsync will refuse to run.
                await FindServerAsync(cancel);
                return;
            }
        }

        // Reached only when the deadline passes without a token. Cancellation ends the wait
        // earlier, through the delay or the request.
        throw new TimeoutException("Signing in to Plex took too long. Try again.");
    }

    public void SignOut()
    {
        // The HttpClient and client id are kept, so the same instance can sign in again.
        Token = null;
        ServerName = null;
        ServerUrl = null;
    }

    // ---- the library ------------------------------------------------------------

    /// <summary>
    /// Choose the address we read the library over.
    ///
    /// plex.tv lists every address a server has: local ones, direct public
    /// addresses and relays. Each candidate is asked, directly and quickly,
    /// whether it answers, and the first that does is the one we use. This
    /// machine's own loopback address is tried before any of them, so running
    /// on the server itself works too.
    /// </summary>
    private async Task FindServerAsync(CancellationToken cancel)
    {
        var resources = new List<(string name, string uri, string token)>();
        try
        {
            using var request = Request(HttpMethod.Get,
                "https://plex.tv/api/v2/resources?includeHttps=1&includeRelay=1", Token);
            using var response = await _http.SendAsync(request, cancel);
            response.EnsureSuccessStatusCode();

            using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            foreach (var resource in json.RootElement.EnumerateArray())
            {
                var provides = resource.TryGetProperty("provides", out var p) ? p.GetString() ?? "" : "";
                // This is an ordinal substring test on the comma-separated "provides" value, so a
                // player-only device is skipped.
                if (!provides.Contains("server", StringComparison.Ordinal))
                    continue;

                var name = resource.TryGetProperty("name", out var n) ? n.GetString() ?? "Plex" : "Plex";

                // Each server carries its own token for its own connections. Fall
                // back to the account token only if no resource token was present.
                var token = resource.TryGetProperty("accessToken", out var t) &&
                            t.GetString() is { Length: > 0 } ownToken
                    ? ownToken
                    : Token!;

                // A server with no connections adds nothing, but other servers in the listing are
                // still read.
                if (!resource.TryGetProperty("connections", out var connections))
                    continue;

                // Relays last; among the rest, local addresses before remote ones.
                foreach (var c in connections.EnumerateArray()
                             .OrderBy(c => c.TryGetProperty("relay", out var r) && r.GetBoolean())
                             .ThenBy(c => !c.TryGetProperty("local", out var l) || !l.GetBoolean()))
                {
                    if (!c.TryGetProperty("uri", out var uri) || uri.GetString() is not { Length: > 0 } address)
                        continue;
                    resources.Add((name, address, token));
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or
                                          InvalidOperationException or KeyNotFoundException)
        {
            // plex.tv is unreachable: we may still be running on the PMS itself, so
            // the local address below is still worth a try.
        }

        // The server we may be running on, tried first, with the account token.
        resources.Insert(0, ("this computer", "http://127.0.0.1:32400", Token!));

        // Try them in order, with a short leash: a server that isn't reachable
        // from here would otherwise hang for the whole of the HTTP client's timeout.
        foreach (var (name, uri, token) in resources)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // Four seconds per address, linked to the caller's token, so either the short
                // limit or the caller can end the attempt.
                cts.CancelAfter(TimeSpan.FromSeconds(4));

                using var request = Request(HttpMethod.Get, uri.TrimEnd('/') + "/identity", token);
                using var response = await _http.SendAsync(request, cts.Token);
                if (response.IsSuccessStatusCode)
                {
                    ServerName = name;
                    ServerUrl = uri.TrimEnd('/');
                    // The token that reached this address replaces the account token, so every
                    // later library request uses the server's own token.
                    Token = token;
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
            {
                // Not reachable from here; try the next address.
            }
        }

        // Reached only when every address, the loopback one included, failed or timed out.
        throw new HttpRequestException("Couldn't reach your Plex Media Server. Make sure it's running, then sign in again.");
    }

    /// <summary>
    /// Read the signed-in server's music library: tracks with their stars and
    /// play counts, plus its playlists.
    /// </summary>
    public async Task<ImportedLibrary> ReadLibraryAsync(
        IProgress<string>? progress,
        CancellationToken cancel)
    {
        // Both have to be set, and only a completed server search sets ServerUrl.
        if (ServerUrl is null || Token is null)
            throw new InvalidOperationException("Sign in to Plex first.");

        var library = new ImportedLibrary(ImportSource.Plex);
        // A playlist lists the same tracks the library does; hand those back the
        // same instance, so one song is one song and editing it carries through
        // to every playlist it's in.
        var byKey = new Dictionary<string, ImportedTrack>(StringComparer.Ordinal);

        // Music sections are of type "artist". type=10 filters the section itself
        // to tracks, which is the whole library flattened.
        var sections = await GetXmlAsync("/library/sections", cancel);
        foreach (var section in sections.Root!.Elements("Directory")
                     .Where(d => (string?)d.Attribute("type") == "artist"))
        {
            // A section with no key would make the path "/library/sections//all"; the request then
            // fails rather than being skipped.
            var key = (string?)section.Attribute("key");
            progress?.Report($"Reading {(string?)section.Attribute("title") ?? "music"} from Plex…");

            await foreach (var track in PagedAsync(
                               $"/library/sections/{key}/all?type=10", cancel))
            {
                var entry = ToTrack(track);
                library.Tracks.Add(entry);

                var ratingKey = (string?)track.Attribute("ratingKey");
                if (ratingKey is not null)
                    byKey[ratingKey] = entry;
            }
        }

        progress?.Report("Reading playlists from Plex…");
        var playlists = await GetXmlAsync("/playlists?playlistType=audio", cancel);
        foreach (var playlist in playlists.Root!.Elements("Playlist"))
        {
            var title = (string?)playlist.Attribute("title");
            var key = (string?)playlist.Attribute("ratingKey");
            // A playlist with no title or no key can't be named or listed, so it is skipped.
            if (title is null || key is null) continue;

            var tracks = new List<ImportedTrack>();
            await foreach (var item in PagedAsync($"/playlists/{key}/items", cancel))
            {
                var ratingKey = (string?)item.Attribute("ratingKey");
                // A playlist entry whose key isn't in the library, such as a track from a section
                // that isn't music, becomes its own new track. It goes into the playlist but is
                // not added to library.Tracks.
                tracks.Add(ratingKey is not null && byKey.TryGetValue(ratingKey, out var known)
                    ? known
                    : ToTrack(item));
            }

            // A playlist left with no tracks is dropped instead of being imported empty.
            if (tracks.Count > 0)
                library.Playlists.Add(new ImportedPlaylist(title, tracks));
        }

        return library;
    }

    /// <summary>One library element to one track.</summary>
    private static ImportedTrack ToTrack(XElement element)
    {
        // userRating runs 0-10 (half stars); the library is 1-5.
        var rating = double.TryParse((string?)element.Attribute("userRating"),
                                      NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
            ? r : 0;

        return new ImportedTrack
        {
            // Plex hands back the file's own path. A track can carry several
            // files; the first non-empty one is taken.
            Path = element.Elements("Media").Elements("Part")
                       .Select(part => (string?)part.Attribute("file"))
                       .FirstOrDefault(file => file is { Length: > 0 }),

            Title = (string?)element.Attribute("title"),
            Artist = (string?)element.Attribute("originalTitle")   // track artist, not album artist
                     ?? (string?)element.Attribute("grandparentTitle"),
            Album = (string?)element.Attribute("parentTitle"),

            // Plex gives the duration in milliseconds.
            Duration = long.TryParse((string?)element.Attribute("duration"), out var ms)
                ? TimeSpan.FromMilliseconds(ms) : TimeSpan.Zero,

            Plays = int.TryParse((string?)element.Attribute("viewCount"), out var views) ? views : 0,
            Rating = rating <= 0 ? 0 : Math.Clamp((int)Math.Round(rating / 2, MidpointRounding.AwayFromZero), 1, 5),

            LastPlayed = long.TryParse((string?)element.Attribute("lastViewedAt"), out var ts) && ts > 0
                ? DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime
                : null
        };
    }

    /// <summary>
    /// Every item a listing returns, a page at a time. Plex paginates with
    /// container-start and container-size, and the response may name the real
    /// total; a short page also ends the listing.
    /// </summary>
    private async IAsyncEnumerable<XElement> PagedAsync(
        string path,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel)
    {
        const int size = 1000;

        for (var start = 0; ; start += size)
        {
            var page = await GetXmlAsync(path, cancel, start, size);

            // Only Track and Metadata children count as items. Any other child neither yields nor
            // counts toward a full page.
            var elements = page.Root!.Elements().Where(e => e.Name.LocalName is "Track" or "Metadata").ToList();
            foreach (var element in elements)
                yield return element;

            // A container that reports its total ends the loop cleanly; one that
            // doesn't ends it when a page comes back short. An empty library is
            // one page with no items, which takes the short-page exit.
            var total = int.TryParse((string?)page.Root!.Attribute("totalSize"), out var t) ? t : -1;
            // Either exit ends the listing: fewer than 1000 items back, or start plus this page
            // reaching a reported totalSize. With 2500 tracks the pages start at 0, 1000 and 2000,
            // and the third returns 500 and stops. A library of exactly 1000 with no totalSize
            // costs one extra request that comes back empty.
            if (elements.Count < size || (total >= 0 && start + elements.Count >= total))
                break;
        }
    }

    private async Task<XDocument> GetXmlAsync(
        string path, CancellationToken cancel, int start = 0, int size = 0)
    {
        using var request = Request(HttpMethod.Get, ServerUrl + path, Token!);
        request.Headers.Accept.ParseAdd("application/xml");
        // Paging headers are sent only when a size is asked for, so the plain listings get the
        // server's default container.
        if (size > 0)
        {
            request.Headers.Add("X-Plex-Container-Start", start.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("X-Plex-Container-Size", size.ToString(CultureInfo.InvariantCulture));
        }

        using var response = await _http.SendAsync(request, cancel);
        response.EnsureSuccessStatusCode();
        return XDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
    }

    /// <summary>
    /// The headers every request to the server carries.
    ///
    /// Accept goes out as JSON for every call except the library and playlist
    /// listings, which are read as XML, and /identity, which gets no Accept at
    /// all. Set per request, not on the shared client, so the choice travels
    /// with the request.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string url, string? token)
    {
        var request = new HttpRequestMessage(method, url);
        // This is a plain substring match on the whole URL, so any address containing "/library/"
        // or "/playlists" also goes out without JSON Accept.
        if (!(url.Contains("/library/") || url.Contains("/playlists") ||
              url.EndsWith("/identity", StringComparison.Ordinal)))
            request.Headers.Accept.ParseAdd("application/json");

        request.Headers.Add("X-Plex-Product", Product);
        request.Headers.Add("X-Plex-Client-Identifier", _clientId);
        if (token is not null)
            request.Headers.Add("X-Plex-Token", token);

        return request;
    }

    public void Dispose() => _http.Dispose();
}
