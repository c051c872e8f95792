/*
 * Turns playlist files of several text, XML and binary formats into ImportedPlaylist objects, each
 * holding ImportedTrack entries. Read picks a parser from the file extension, and ReadAll runs
 * Read over many files to collect the results into one ImportedLibrary. The text formats are
 * decoded by ReadText, and the XML formats are loaded by LoadXml. Entry paths are resolved against
 * the playlist's own folder through FileUri. Display names come from the file name unless an XSPF
 * or WPL title, or a line in a sibling index.txt for .fplite files, replaces it.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Lucent.Import;

/// <summary>
/// Reads user playlist files.
/// </summary>
public static class PlaylistFileReader
{
    /// <summary>
    /// The accepted extensions, with their leading dot, matched by IsPlaylist without regard to
    /// case; Read treats any extension it has no case for, including .m3u8, as M3U.
    /// </summary>
    public static IReadOnlyList<string> Extensions { get; } =
        [".m3u", ".m3u8", ".pls", ".xspf", ".wpl", ".fpl", ".fplite"];

    /// <summary>
    /// Path.GetExtension returns the dot as well, so "Mix.PLS" yields ".PLS", which matches ".pls"
    /// here.
    /// </summary>
    public static bool IsPlaylist(string path) =>
        Extensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The existing folders where foobar2000 keeps its playlists. Every known layout is probed:
    /// v2 has moved this between foobar2000-v2 and foobar2000 across builds, and the last
    /// directory is the macOS one.
    /// </summary>
    public static IReadOnlyList<string> FoobarPlaylistFolders()
    {
        // Only the candidate folders that exist are returned, in probe order, so the list can be
        // empty.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return new[]
        {
            System.IO.Path.Combine(appData, "foobar2000-v2", "playlists-v2.0"),
            System.IO.Path.Combine(appData, "foobar2000", "playlists-v2.0"),
            System.IO.Path.Combine(appData, "foobar2000", "playlists"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "foobar2000-v2", "playlists-v2.0"),
        }.Where(Directory.Exists).ToList();
    }

    public static ImportedLibrary ReadAll(IEnumerable<string> files, ImportSource source)
    {
        var library = new ImportedLibrary(source);
        foreach (var file in files)
        {
            try
            {
                // Playlists without tracks are left out of the library; Read already returns null
                // in that case, and the pattern also rejects that null.
                if (Read(file) is { Tracks: { Count: > 0 } } playlist)
                    library.Playlists.Add(playlist);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or XmlException or InvalidDataException) { }
        }
        return library;
    }

    public static ImportedPlaylist? Read(string path)
    {
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? string.Empty;
        var name = System.IO.Path.GetFileNameWithoutExtension(path);

        // Lower-casing makes ".XSPF" and ".xspf" take the same branch; XSPF and WPL can overwrite
        // name through ref with the title stored in the file.
        var tracks = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pls" => ReadPls(ReadText(path), folder),
            ".xspf" => ReadXspf(path, folder, ref name),
            ".wpl" => ReadWpl(path, folder, ref name),
            ".fpl" => ReadFpl(File.ReadAllBytes(path)),
            ".fplite" => ReadM3u(ReadText(path), folder),
            _ => ReadM3u(ReadText(path), folder),
        };

        // foobar2000 keeps its readable name in an index file rather than in the playlist.
        if (string.Equals(System.IO.Path.GetExtension(path), ".fplite", StringComparison.OrdinalIgnoreCase))
            name = FoobarPlaylistName(path) ?? name;

        // A file that yields no resolvable entries gives null rather than an empty playlist.
        return tracks.Count == 0 ? null : new ImportedPlaylist(name, tracks);
    }

    private static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The decoder is set to throw on invalid bytes, so a file that is not valid UTF-8 falls
        // back to Latin-1, which accepts every byte; a UTF-8 byte order mark survives GetString
        // and is trimmed here.
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    public static List<ImportedTrack> ReadM3u(string text, string folder)
    {
        var tracks = new List<ImportedTrack>();
        string? artist = null, title = null;
        var seconds = 0;

        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' and trimming also removes the '\r' of CRLF files.
            var line = raw.Trim();
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                var body = line[8..];
                var comma = body.IndexOf(',');
                // For "#EXTINF:215,Band - Song", the body is "215,Band - Song", giving 215 seconds
                // and ("Band", "Song"); "#EXTINF:-1,x" clamps to 0, and "123 tvg-id=..." keeps
                // only the "123" before the first space.
                seconds = int.TryParse((comma >= 0 ? body[..comma] : body).Split(' ')[0],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? Math.Max(0, s) : 0;
                (artist, title) = SplitArtist(comma >= 0 ? body[(comma + 1)..] : null);
            }
            else if (line.Length != 0 && line[0] != '#')
            {
                if (FileUri.Resolve(line, folder) is { } path)
                {
                    tracks.Add(new ImportedTrack
                    {
                        Path = path,
                        Artist = artist,
                        Title = title,
                        Duration = TimeSpan.FromSeconds(seconds),
                    });
                }
                // Metadata is reset after each path line, even one that did not resolve, so an
                // #EXTINF only applies to the entry that follows it.
                title = artist = null;
                seconds = 0;
            }
        }
        return tracks;
    }

    private static List<ImportedTrack> ReadPls(string text, string folder)
    {
        // The sorted keys put File10 after File2, so tracks come out in numeric order whatever the
        // line order; a repeated key keeps its last value.
        var files = new SortedDictionary<int, string>();
        var titles = new Dictionary<int, string>();
        var lengths = new Dictionary<int, int>();

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var split = line.IndexOf('=');
            // Lines without a key before '=', such as "[playlist]", are skipped.
            if (split <= 0)
            {
                continue;
            }
            var key = line[..split].Trim();
            var value = line[(split + 1)..].Trim();
            if (Numbered(key, "File") is { } file) files[file] = value;
            else if (Numbered(key, "Title") is { } title) titles[title] = value;
            else if (Numbered(key, "Length") is { } length && int.TryParse(value, out var seconds))
                lengths[length] = Math.Max(0, seconds);
        }

        var tracks = new List<ImportedTrack>();
        foreach (var (number, entry) in files)
        {
            if (FileUri.Resolve(entry, folder) is not { } path)
            {
                continue;
            }
            // An entry with no Title line gets null artist and title, and one with no Length line
            // gets a zero duration.
            var (artist, title) = SplitArtist(titles.GetValueOrDefault(number));
            tracks.Add(new ImportedTrack
            {
                Path = path,
                Artist = artist,
                Title = title,
                Duration = TimeSpan.FromSeconds(lengths.GetValueOrDefault(number)),
            });
        }
        return tracks;
    }

    /// <summary>
    /// "File3" gives 3; a bare "File" or "FileX" fails the integer parse and gives null.
    /// </summary>
    private static int? Numbered(string key, string prefix) =>
        key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
        && int.TryParse(key[prefix.Length..], out var n) ? n : null;

    private static List<ImportedTrack> ReadXspf(string path, string folder, ref string name)
    {
        var document = LoadXml(path);
        // Only a title that is a direct child of the root names the playlist; track titles are
        // read separately below.
        if (document.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value is { Length: > 0 } title)
            name = title.Trim();

        var tracks = new List<ImportedTrack>();
        // Matching on LocalName finds track elements whether or not the XSPF namespace is
        // declared.
        foreach (var track in document.Descendants().Where(e => e.Name.LocalName == "track"))
        {
            string? Child(string child) =>
                track.Elements().FirstOrDefault(e => e.Name.LocalName == child)?.Value.Trim() is { Length: > 0 } value ? value : null;

            if (FileUri.Resolve(Child("location"), folder) is not { } file)
                continue;
            tracks.Add(new ImportedTrack
            {
                Path = file,
                Title = Child("title"),
                Artist = Child("creator"),
                Album = Child("album"),
                Duration = long.TryParse(Child("duration"), out var ms) ? TimeSpan.FromMilliseconds(Math.Max(0, ms)) : TimeSpan.Zero,
            });
        }
        return tracks;
    }

    private static List<ImportedTrack> ReadWpl(string path, string folder, ref string name)
    {
        var document = LoadXml(path);
        // The first title element anywhere in the document is used; entries carry only a path
        // because just the src attribute is read.
        if (document.Descendants().FirstOrDefault(e => e.Name.LocalName == "title")?.Value is { Length: > 0 } title)
            name = title.Trim();

        return document.Descendants().Where(e => e.Name.LocalName == "media")
                       .Select(e => FileUri.Resolve(e.Attribute("src")?.Value, folder))
                       .OfType<string>()
                       .Select(file => new ImportedTrack { Path = file })
                       .ToList();
    }

    /// <summary>
    /// XML read here is always a file the user pointed us at, never a feed, so external
    /// entities and DTDs have no reason to be resolved.
    /// </summary>
    private static XDocument LoadXml(string path)
    {
        // With DtdProcessing.Ignore, a DOCTYPE is skipped instead of making the reader throw, and
        // a null resolver leaves external references unfetched.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// A foobar2000 .fpl is a chunked binary; its paths are stored as UTF-8 file URIs,
    /// each ended by a zero byte.
    /// </summary>
    public static List<ImportedTrack> ReadFpl(byte[] data)
    {
        var tracks = new List<ImportedTrack>();
        ReadOnlySpan<byte> scheme = "file://"u8;
        var bytes = data.AsSpan();

        var at = 0;
        while (at < bytes.Length)
        {
            // Each pass searches from the current offset; for example, a match 40 bytes in,
            // followed by its zero byte 25 bytes later, sets end to 65 and resumes at 66.
            var start = bytes[at..].IndexOf(scheme);
            if (start < 0)
            {
                break;
            }
            var begin = at + start;
            var runEnd = bytes[begin..].IndexOf((byte)0);
            // A URI with no terminating zero runs to the end of the data.
            var end = runEnd < 0 ? bytes.Length : begin + runEnd;
            if (FileUri.ToPath(Encoding.UTF8.GetString(bytes[begin..end])) is { } path)
                tracks.Add(new ImportedTrack { Path = path });
            at = end + 1;
        }
        return tracks;
    }

    private static string? FoobarPlaylistName(string path)
    {
        try
        {
            var index = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? string.Empty, "index.txt");
            if (!File.Exists(index))
            {
                return null;
            }
            // A stem of "playlist-ABC" is cut to "ABC" before the index lines are searched for it.
            var stem = System.IO.Path.GetFileNameWithoutExtension(path);
            if (stem.StartsWith("playlist-", StringComparison.OrdinalIgnoreCase))
                stem = stem["playlist-".Length..];

            foreach (var line in File.ReadLines(index, Encoding.UTF8))
            {
                var at = line.IndexOf(stem, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                {
                    continue;
                }
                // The stem is removed and separators are trimmed from both sides, so the line
                // "ABC:My Mix" yields "My Mix".
                var name = (line[..at] + line[(at + stem.Length)..]).Trim().Trim(':', '=', '\t', ',', '{', '}', ' ', '"').Trim();
                name = name.Replace(".fplite", string.Empty, StringComparison.OrdinalIgnoreCase)
                           .Replace("playlist-", string.Empty, StringComparison.OrdinalIgnoreCase)
                           .Trim(':', '=', '\t', ' ');
                // The first line containing the stem decides the name; if nothing is left after
                // trimming, the result is null and later lines are not tried.
                return name.Length > 0 ? name : null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Splits a combined "Artist - Title" string; without a separator the whole text is the title.
    /// </summary>
    public static (string? Artist, string? Title) SplitArtist(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (null, null);
        // The split needs text before the separator: "A - B - C" gives ("A", "B - C"), while " -
        // Song" has its match at index 0 and becomes the title "- Song".
        var split = text.IndexOf(" - ", StringComparison.Ordinal);
        return split > 0 ? (text[..split].Trim(), text[(split + 3)..].Trim()) : (null, text.Trim());
    }
}
