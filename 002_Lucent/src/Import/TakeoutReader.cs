using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Lucent.Import;

/// <summary>
/// The YouTube Music playlists in an unzipped Google Takeout folder. Takeout lists each playlist
/// as a CSV of video IDs, so every song is looked up (by oEmbed) for the title and artist that
/// the library is matched on.
/// </summary>
public static class TakeoutReader
{
    /// <summary>Where songs are looked up; a setting so a stand-in can answer instead.</summary>
    public static string OEmbedAddress { get; set; } = "https://www.youtube.com/oembed";

    /// <summary>Looks a video ID up, giving its title and artist, or null when it can't be found.</summary>
    public static Func<string, CancellationToken, Task<(string Title, string Artist)?>> OEmbedLookup(HttpClient http) =>
        async (id, cancel) =>
        {
            var url = $"{OEmbedAddress}?format=json&url={Uri.EscapeDataString("https://music.youtube.com/watch?v=" + id)}";
            try
            {
                var answer = await http.GetFromJsonAsync<OEmbed>(url, cancel);
                if (answer?.Title is not { Length: > 0 } title) return null;
                // Music uploads are credited to "Artist - Topic".
                var artist = (answer.Author ?? string.Empty).Replace(" - Topic", string.Empty);
                return (title, artist);
            }
            catch (HttpRequestException)
            {
                return null;
            }
        };

    public static async Task<ImportedLibrary> ReadAsync(string folder,
        Func<string, CancellationToken, Task<(string Title, string Artist)?>> lookup, CancellationToken cancel)
    {
        var library = new ImportedLibrary(ImportSource.YouTubeMusic);
        var found = new Dictionary<string, ImportedTrack?>();
        var lists = Directory.EnumerateFiles(folder, "*.csv", SearchOption.AllDirectories)
            .Where(path => Path.GetDirectoryName(path)?.EndsWith("playlists", StringComparison.OrdinalIgnoreCase) == true);
        foreach (var list in lists.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var tracks = new List<ImportedTrack>();
            foreach (var id in VideoIds(await File.ReadAllLinesAsync(list, cancel)))
            {
                cancel.ThrowIfCancellationRequested();
                if (!found.TryGetValue(id, out var track))
                {
                    track = await lookup(id, cancel) is { } song
                        ? new ImportedTrack { Path = string.Empty, Title = song.Title, Artist = song.Artist, Album = string.Empty }
                        : null;
                    found[id] = track;
                    if (track is not null) library.Tracks.Add(track);
                }
                if (track is not null) tracks.Add(track);
            }
            var name = Path.GetFileNameWithoutExtension(list);
            // Takeout names each list "<name>-videos.csv".
            if (name.EndsWith("-videos", StringComparison.OrdinalIgnoreCase)) name = name[..^"-videos".Length];
            library.Playlists.Add(new ImportedPlaylist(name, tracks));
        }
        return library;
    }

    /// <summary>The video IDs of a Takeout playlist CSV: the first field of each row after the header.</summary>
    private static IEnumerable<string> VideoIds(IEnumerable<string> lines) =>
        lines.SkipWhile(line => !line.StartsWith("Video ID", StringComparison.OrdinalIgnoreCase)).Skip(1)
            .Select(line => line.Split(',')[0].Trim().Trim('"'))
            .Where(id => id.Length > 0);

    private sealed record OEmbed(
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("author_name")] string? Author);
}
