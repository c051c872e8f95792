using System.Net.Http;
using System.Text.Json;

namespace Lucent.Radio;

/// <summary>Finds pictures on the web for radio stations and the songs they play.
/// Every picture is optional: if nothing is found, the window keeps the art that is
/// already on screen.</summary>
public sealed class StationArt
{
    /// <summary>
    /// Checked twice: once against the declared length before reading, and again on the bytes
    /// themselves, because a response may declare no length at all.
    /// </summary>
    private const int MaxBytes = 4000000;

    /// <summary>Songs kept in memory. A song comes back every time the player returns
    /// to the same station, so there is no reason to fetch one twice.</summary>
    private const int KeptSongs = 64;

    private readonly HttpClient _http;
    /// <summary>
    /// One shared table for every caller, started by whoever asks first; a task that ended with
    /// null is replaced on the next request.
    /// </summary>
    private Task<Dictionary<string, string>>? _somaChannels;
    private readonly int _coverSize;
    private readonly Dictionary<string, byte[]?> _songs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys in the order they were first stored, oldest at the front; only this queue decides which
    /// song is dropped once more than 64 are kept.
    /// </summary>
    private readonly Queue<string> _songOrder = new();
    private readonly Dictionary<string, byte[]?> _logos = new(StringComparer.OrdinalIgnoreCase);

    public StationArt(HttpClient http, int coverSize = 600)
    {
        _http = http;
        _coverSize = coverSize;
    }

    /// <summary>The cover of the song that is playing, at the station, right now.
    /// The album, when it is known, picks between covers of the same track on different records.</summary>
    public async Task<byte[]?> SongCoverAsync(string? artist, string? title, CancellationToken cancel,
        string? album = null)
    {
        string? term = SearchTerm(artist, title);
        if (term == null) return null;

        // Album in the key, so that the same song from another record cannot
        // hand back the wrong cover.
        string key = album is { Length: > 0 } ? term + "\n" + album : term;
        // Read and written under the same lock, because several requests can finish at once on
        // different threads.
        lock (_songs)
            if (_songs.TryGetValue(key, out byte[]? known)) return known;

        byte[]? cover = null;
        try
        {
            string request = "https://itunes.apple.com/search?media=music&entity=song&limit=10" +
                "&term=" + Uri.EscapeDataString(term);
            using HttpResponseMessage response = await _http.GetAsync(request, cancel);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync(cancel);
                // Size and the album go with the search results; a null address means no result
                // matched closely enough.
                string? address = BestCover(json, artist, title, album, _coverSize);
                if (address != null) cover = await DownloadAsync(address, cancel);
            }
        }
        catch (Exception) when (!cancel.IsCancellationRequested) { return null; }

        // TryAdd rather than a plain set: if two lookups raced, the first result stays and the key
        // is queued only once, so the queue never holds duplicates.
        lock (_songs)
            if (_songs.TryAdd(key, cover))
            {
                _songOrder.Enqueue(key);
                while (_songOrder.Count > KeptSongs) _songs.Remove(_songOrder.Dequeue());
            }
        return cover;
    }

    public async Task<byte[]?> LogoAsync(RadioStation station, CancellationToken cancel)
    {
        // Looked up with the same lock that guards the write below, since logo requests can
        // overlap.
        lock (_logos)
            if (_logos.TryGetValue(station.Id, out byte[]? known)) return known;

        byte[]? logo = null;
        try
        {
            string? channel = SomaChannel(station);
            // SomaFM's own list is asked first; the station's published link is the fallback.
            if (channel != null && await SomaChannelArtAsync(channel, cancel) is { } artAddress)
                logo = await DownloadAsync(artAddress, cancel);

            // What the station itself publishes, when it publishes a link at all.
            if (logo == null && station.Logo is { } published && RadioGuide.IsStreamAddress(published))
                logo = await DownloadAsync(published.Trim(), cancel);
        }
        catch (Exception) when (!cancel.IsCancellationRequested) { return null; }

        // Nothing found counts too, so the same station is not asked about every time
        // it is looked at.
        lock (_logos) _logos[station.Id] = logo;
        return logo;
    }

    /// <summary>The words to search for: the song, nothing else. Radio metadata wraps
    /// the title in mix names and version notes that only get in the way.</summary>
    internal static string? SearchTerm(string? artist, string? title)
    {
        // Both parts lose bracketed notes first, so an artist written as "Name (Live)" searches as
        // "Name".
        title = Tidy(title);
        artist = Tidy(artist);
        // No title, no search: an artist alone would match any of their songs.
        if (title.Length == 0) return null;
        return artist.Length > 0 ? artist + " " + title : title;
    }

    /// <summary>The words a player prints in brackets that the song does not have —
    /// "Song Title (Radio Edit) [feat. Guest]" is "Song Title".</summary>
    private static string Tidy(string? text)
    {
        var result = new System.Text.StringBuilder();
        int depth = 0;
        foreach (char character in text ?? string.Empty)
        {
            // Any brackets at all: a song's title sometimes carries both, one nested inside the other.
            if (character is '(' or '[') { depth++; continue; }
            // Never below zero, so a stray closing bracket does not hide the rest of the text.
            if (character is ')' or ']') { depth = Math.Max(0, depth - 1); continue; }
            if (depth == 0) result.Append(character);
        }
        // Removing brackets leaves double spaces behind; splitting and joining collapses them,
        // e.g. "Song  (Edit) x" becomes "Song x".
        return string.Join(' ', result.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    // Pure decisions, nothing touches the network.

    internal static string? BestCover(string json, string? artist, string? title,
        string? album = null, int size = 600)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("results", out JsonElement results)
            || results.ValueKind != JsonValueKind.Array) return null;

        string wantedArtist = Simple(Tidy(artist));
        string wantedTitle = Simple(Tidy(title));
        // An empty album makes the first matching song win outright.
        string wantedAlbum = Simple(Tidy(album ?? string.Empty));
        string? firstMatch = null;
        foreach (JsonElement entry in results.EnumerateArray())
        {
            if (!entry.TryGetProperty("artworkUrl100", out JsonElement artwork)) continue;
            string? tiny = artwork.GetString();
            if (string.IsNullOrEmpty(tiny)) continue;

            string resultArtist = entry.TryGetProperty("artistName", out JsonElement resArtist)
                ? Simple(resArtist.GetString() ?? string.Empty) : string.Empty;
            string resultTitle = entry.TryGetProperty("trackName", out JsonElement res)
                ? Simple(Tidy(res.GetString() ?? string.Empty)) : string.Empty;
            // Containment either way lets "Artist" match "Artist feat. Guest"; an unknown artist
            // accepts any result.
            bool sameArtist = wantedArtist.Length == 0
                || resultArtist.Contains(wantedArtist) || wantedArtist.Contains(resultArtist);
            bool sameTitle = resultTitle.Contains(wantedTitle) || wantedTitle.Contains(resultTitle);
            // An empty result title would be contained in any wanted title, so it is rejected on
            // its own.
            if (!sameArtist || !sameTitle || resultTitle.Length == 0) continue;

            // The address names its own size; with size 600, "100x100bb" becomes "600x600bb". An
            // address without that text is used as it is.
            string cover = tiny.Replace("100x100bb", $"{size}x{size}bb");
            string resultAlbum = entry.TryGetProperty("collectionName", out JsonElement resAlbum)
                ? Simple(Tidy(resAlbum.GetString() ?? string.Empty)) : string.Empty;
            if (wantedAlbum.Length == 0 || resultAlbum == wantedAlbum) return cover;
            firstMatch ??= cover;
        }
        return firstMatch; // None from the same album: still closer than no cover at all.
    }

    /// <summary>Letters and digits only: enough to tell whether two spellings mean the same thing,
    /// whether a name is written with "and", "&amp;" or other punctuation.</summary>
    private static string Simple(string text) =>
        new string(text.ToLowerInvariant().Replace(" and ", " ").Where(char.IsLetterOrDigit).ToArray());

    /// <summary>The channel name a station's address points at. SomaFM's own address is
    /// "ice1.somafm.com/groovesalad-256-mp3" and its picture lives under the channel's name.</summary>
    internal static string? SomaChannel(RadioStation station)
    {
        if (station.Id.StartsWith("somafm:", StringComparison.OrdinalIgnoreCase))
            return station.Id["somafm:".Length..];
        if (!Uri.TryCreate(station.StreamUrl, UriKind.Absolute, out Uri? uri)
            || !uri.Host.EndsWith("somafm.com", StringComparison.OrdinalIgnoreCase)) return null;
        // "http://ice1.somafm.com/groovesalad-256-mp3" and, on some mounts, "/hls/groovesalad/128".
        string[] parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // HLS mounts put the channel second, e.g. "/hls/groovesalad/128" gives "groovesalad".
        string? channel = parts.Length > 1 && parts[0].Equals("hls", StringComparison.OrdinalIgnoreCase)
            ? parts[1] : parts.FirstOrDefault();
        if (channel == null) return null;
        // Only the leading letters are kept, so "groovesalad-256-mp3" becomes "groovesalad".
        string name = new string(channel.TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant();
        return name.Length > 0 ? name : null;
    }

    private async Task<string?> SomaChannelArtAsync(string channel, CancellationToken cancel)
    {
        Task<Dictionary<string, string>>? table = _somaChannels;
        // A failed attempt is thrown away and tried again, so one hiccup does not mean
        // that no SomaFM channel ever gets a picture again.
        if (table == null || (table.IsCompleted && table.Result == null))
            table = _somaChannels = ReadSomaChannelsAsync();

        // The table is shared, so being the last one to give up must not cancel it for
        // everyone else.
        Dictionary<string, string>? channels = await table.WaitAsync(cancel);
        // A channel missing from the list simply has no picture; it is not retried.
        return channels != null && channels.TryGetValue(channel, out string? address) ? address : null;
    }

    /// <summary>Null when the list cannot be read, so that another attempt can be made.</summary>
    private async Task<Dictionary<string, string>?> ReadSomaChannelsAsync()
    {
        // Started without the caller's token, as the table is shared by everyone who waits on it.
        try { return SomaChannelArt(await _http.GetStringAsync("https://api.somafm.com/channels.json")); }
        catch (Exception) { return null; }
    }

    internal static Dictionary<string, string> SomaChannelArt(string json)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using JsonDocument document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("channels", out JsonElement channels)
            || channels.ValueKind != JsonValueKind.Array) return result;

        foreach (JsonElement channel in channels.EnumerateArray())
        {
            if (!channel.TryGetProperty("id", out JsonElement id)) continue;
            string? name = id.GetString();
            if (string.IsNullOrEmpty(name)) continue;
            // Largest picture first; the first usable address wins.
            foreach (string field in new[] { "xlimage", "largeimage", "image" })
            {
                if (!channel.TryGetProperty(field, out JsonElement address)) continue;
                string? url = address.GetString();
                // Web addresses or nothing at all.
                if (url is { Length: > 0 } && RadioGuide.IsStreamAddress(url)) { result[name] = url; break; }
            }
        }
        return result;
    }

    /// <summary>Downloads a picture by its address — the same place that decides which
    /// pictures are allowed: no more than 4 MB.</summary>
    public Task<byte[]?> PictureAsync(string address, CancellationToken cancel) =>
        DownloadAsync(address, cancel);

    /// <summary>A picture through this finder's client, no larger than <see cref="MaxBytes"/>.</summary>
    private Task<byte[]?> DownloadAsync(string address, CancellationToken cancel) =>
        DownloadAsync(_http, address, MaxBytes, cancel);

    /// <summary>
    /// Headers only at first, so an oversized picture is turned away before its body is downloaded.
    /// Larger than <paramref name="maxBytes"/> is no picture.
    /// </summary>
    internal static async Task<byte[]?> DownloadAsync(HttpClient http, string address, int maxBytes, CancellationToken cancel)
    {
        using HttpResponseMessage response = await http.GetAsync(
            address, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (!response.IsSuccessStatusCode
            || response.Content.Headers.ContentLength > maxBytes) return null;
        byte[] data = await response.Content.ReadAsByteArrayAsync(cancel);
        // An empty body counts as no picture.
        return data.Length > 0 && data.Length <= maxBytes ? data : null;
    }
}
