using System.Globalization;
using System.IO;
using System.Xml;

namespace Lucent.Import;

/// <summary>Reads iTunes and Apple Music's library file, the XML library file both programs keep.</summary>
/// <remarks>
/// <para>
/// The file is a plist with one entry per song, keyed by a number, and one per playlist that names the songs
/// it holds by that number.
/// </para>
/// <para>
/// The file is read with <see cref="XmlReader"/> looking at one node at a time instead of loading it whole.
/// Every method hands back with the reader on the node after what it read, which is the one invariant that has
/// to hold for all of it to compose.
/// </para>
/// </remarks>
public static class ITunesLibraryReader
{
    /// <summary>The library's file if the program is installed here, or null when it isn't.</summary>
    public static string? FindLibraryFile(ImportSource source)
    {
        // GetFolderPath returns an empty string when the Music folder isn't defined, so the
        // profile's Music folder is used in its place.
        string? music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        if (string.IsNullOrEmpty(music))
            music = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music");

        // The order matters, because the first file that exists is the one returned.
        IEnumerable<string> candidates = source == ImportSource.MusicBee
            ? new[] { Path.Combine(music, "MusicBee", "iTunes Music Library.xml"), Path.Combine(music, "MusicBee", "iTunes Library.xml") }
            : new[]
            {
                Path.Combine(music, "iTunes", "iTunes Library.xml"), Path.Combine(music, "iTunes", "iTunes Music Library.xml"),
                Path.Combine(music, "Music", "Library.xml"), Path.Combine(music, "Library.xml"),
            };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>The folder to suggest watching when the library's file is missing: the program's own folder when it exists, otherwise the Music folder.</summary>
    public static string LikelyFolder(ImportSource source)
    {
        string? music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        if (string.IsNullOrEmpty(music))
            music = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music");

        string own = Path.Combine(music, source == ImportSource.MusicBee ? "MusicBee" : "iTunes");
        return Directory.Exists(own) ? own : music;
    }

    /// <summary>Reads the library at <paramref name="path"/>.</summary>
    public static ImportedLibrary Read(string path, ImportSource source = ImportSource.AppleMusic)
    {
        using FileStream stream = File.OpenRead(path);
        return Read(stream, source);
    }

    /// <summary>Reads a library out of a stream, so the shape can be tested without a file.</summary>
    public static ImportedLibrary Read(Stream stream, ImportSource source = ImportSource.AppleMusic)
    {
        ImportedLibrary library = new ImportedLibrary(source);
        Dictionary<string, ImportedTrack> byId = new Dictionary<string, ImportedTrack>(StringComparer.Ordinal);
        XmlReaderSettings settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null, // No file this reads has a reason to fetch anything, ever.
            IgnoreWhitespace = true,
            IgnoreComments = true,
        };

        using XmlReader reader = XmlReader.Create(stream, settings);
        // On success the reader stands on the top-level dict, which DictKeys expects.
        if (!reader.ReadToFollowing("plist") || !reader.ReadToDescendant("dict"))
            throw new InvalidDataException("This isn't an iTunes or Apple Music library file.");

        bool hasTracks = false;
        // DictKeys leaves the reader on each key's value, so every branch below has to read or
        // skip that value completely.
        foreach (string key in DictKeys(reader))
        {
            // The element check sends a "Tracks" key whose value isn't a dict to Skip, which keeps
            // the reader in step.
            if (key == "Tracks" && reader.NodeType == XmlNodeType.Element && reader.Name == "dict")
            {
                hasTracks = true;
                foreach (string id in DictKeys(reader))
                {
                    // ReadValue consumes the value even when it turns out not to be a dict, so
                    // skipping it here leaves the position right.
                    if (ReadValue(reader) is not Dictionary<string, object?> fields)
                        continue;
                    if (ToTrack(fields) is not { } track)
                        continue;

                    // A playlist names the track by the key it has in the Tracks dictionary.
                    byId[id] = track;
                    library.Tracks.Add(track);
                }
            }
            else if (key == "Playlists" && reader.NodeType == XmlNodeType.Element && reader.Name == "array")
            {
                // Playlists look their songs up in byId, so this relies on "Tracks" coming before
                // "Playlists" in the file. Otherwise every lookup misses and every playlist is
                // dropped as empty.
                foreach (object? item in ArrayItems(reader))
                {
                    if (item is not Dictionary<string, object?> fields)
                        continue;
                    if (ToPlaylist(fields, byId) is { } playlist)
                        library.Playlists.Add(playlist);
                }
            }
            else
            {
                Skip(reader);
            }
        }

        if (!hasTracks)
            throw new InvalidDataException("This isn't an iTunes or Apple Music library file.");
        return library;
    }

    /// <summary>Builds a track, or null for everything there is no music in.</summary>
    private static ImportedTrack? ToTrack(Dictionary<string, object?> fields)
    {
        if (Bool(fields, "Has Video") || Bool(fields, "Movie") || Bool(fields, "TV Show") || Bool(fields, "Podcast") ||
            Bool(fields, "Music Video") || StringField(fields, "Kind") is { } kind && kind.Contains("audiobook", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A computed rating is one the program derived rather than one the person gave, so it
        // counts as no rating.
        int rating = Bool(fields, "Rating Computed") ? 0 : ImportedTrack.StarsFromPercent(Number(fields, "Rating"));
        return new ImportedTrack
        {
            Path = FileUri.ToPath(StringField(fields, "Location")),
            Title = StringField(fields, "Name"),
            Artist = StringField(fields, "Artist") ?? StringField(fields, "Album Artist"),
            Album = StringField(fields, "Album"),
            Duration = TimeSpan.FromMilliseconds(Number(fields, "Total Time")),
            Plays = (int)Math.Max(0, Number(fields, "Play Count")),
            Rating = rating,
            LastPlayed = fields.TryGetValue("Play Date UTC", out object? played) && played is DateTime date ? date : null,
            Loved = Bool(fields, "Loved") || Bool(fields, "Favorited"),
        };
    }

    /// <summary>Builds a playlist, or null for the ones that aren't one: the library itself, a folder, one of the program's own lists, a hidden one, or one with none of the songs.</summary>
    private static ImportedPlaylist? ToPlaylist(Dictionary<string, object?> fields, Dictionary<string, ImportedTrack> byId)
    {
        // "Master" is the library itself, a folder is a container, and the "distinguished" kinds are the ones
        // a program writes for its own lists.
        if (Bool(fields, "Master") || fields.ContainsKey("Distinguished Kind") || Bool(fields, "Folder"))
            return null;

        // Playlists marked as not visible are left out.
        if (fields.TryGetValue("Visible", out object? visible) && visible is bool shown && !shown)
            return null;

        // A playlist without a name or without an item list is left out.
        if (StringField(fields, "Name") is not { } name || fields.GetValueOrDefault("Playlist Items") is not List<object?> items)
            return null;

        // Track IDs are written as integers, so a long of 42 becomes "42", which is the text of
        // the key in Tracks. IDs of tracks that were filtered out or are missing are dropped.
        List<ImportedTrack> tracks = items.OfType<Dictionary<string, object?>>()
            .Select(item => item.GetValueOrDefault("Track ID")?.ToString())
            .Select(id => id is not null && byId.TryGetValue(id, out ImportedTrack? track) ? track : null)
            .OfType<ImportedTrack>()
            .ToList();
        // A playlist whose songs were all filtered out, such as one holding only videos, is
        // dropped.
        return tracks.Count > 0 ? new ImportedPlaylist(name, tracks) : null;
    }

    // ---- The plist's own grammar. ----

    /// <summary>A string field, with empty strings treated as absent.</summary>
    private static string? StringField(Dictionary<string, object?> fields, string key)
    {
        // Whitespace-only text counts as absent, so "  " gives null and " Abba " gives "Abba".
        return fields.GetValueOrDefault(key) is string text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;
    }

    /// <summary>A number field, whether it was written as an integer, a real or a string.</summary>
    private static double Number(Dictionary<string, object?> fields, string key)
    {
        // For example, integer 3 gives 3, the string "3.5" gives 3.5, and an absent field or
        // unparsable text gives 0.
        return fields.GetValueOrDefault(key) switch
        {
            long whole => whole,
            double fraction => fraction,
            string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => parsed,
            _ => 0,
        };
    }

    /// <summary>A flag field, which an absent field means false rather than being unknown.</summary>
    private static bool Bool(Dictionary<string, object?> fields, string key)
    {
        return fields.GetValueOrDefault(key) is bool value && value;
    }

    /// <summary>The key of each entry of a plist dictionary the reader is standing on, one at a time, with the reader left on that entry's value.</summary>
    /// <remarks>
    /// Everything that reads a plist composes out of this and <see cref="ArrayItems"/>, and whatever reads a value
    /// either one hands out has to take the reader all the way through it, because the next step starts wherever
    /// the reader was left.
    /// </remarks>
    private static IEnumerable<string> DictKeys(XmlReader reader)
    {
        // A self-closing <dict/> has no end tag, so one Read moves past it and the loop below is
        // never entered.
        if (reader.IsEmptyElement)
        {
            reader.Read();
            yield break;
        }

        // Nested dicts close at a deeper depth, so only an end tag at this depth ends this
        // dictionary.
        int depth = reader.Depth;
        reader.Read();
        // The EOF check stops a truncated file from looping forever.
        while ((reader.NodeType != XmlNodeType.EndElement || reader.Depth != depth) && !reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "key")
            {
                // This moves past </key>. MoveToContent then lands on the value's element, which
                // is where the caller expects to be.
                string key = reader.ReadElementContentAsString();
                MoveToContent(reader);
                yield return key;
            }
            else
            {
                reader.Read();
            }
        }

        // This steps past this dict's own end tag, so the caller resumes on the next node.
        reader.Read();
    }

    /// <summary>Each item of a plist array the reader is standing on the middle of.</summary>
    private static IEnumerable<object?> ArrayItems(XmlReader reader)
    {
        if (reader.IsEmptyElement)
        {
            reader.Read();
            yield break;
        }

        int depth = reader.Depth;
        reader.Read();
        while ((reader.NodeType != XmlNodeType.EndElement || reader.Depth != depth) && !reader.EOF)
        {
            // ReadValue always advances past the element. Any other node is stepped over here, so
            // the loop can't stall.
            if (reader.NodeType == XmlNodeType.Element)
                yield return ReadValue(reader);
            else
                reader.Read();
        }

        reader.Read();
    }

    /// <summary>One plist value, whatever it is.</summary>
    private static object? ReadValue(XmlReader reader)
    {
        switch (reader.Name)
        {
            case "dict":
                Dictionary<string, object?> dictionary = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (string key in DictKeys(reader))
                {
                    // Null values, such as unparsable dates or skipped data, are left out, so they
                    // read the same as a missing key.
                    if (ReadValue(reader) is { } value)
                        dictionary[key] = value;
                }
                return dictionary;
            case "array":
                // ToList runs the lazy iterator now. Without it the reader wouldn't have moved
                // through the array by the time this returns, and the next read would start in the
                // wrong place.
                return ArrayItems(reader).OfType<object?>().ToList();
            case "true":
                // <true/> and <false/> are empty elements, and Skip moves past them.
                Skip(reader);
                return true;
            case "false":
                Skip(reader);
                return false;
            case "integer":
                // Unparsable integers and reals become zero instead of failing the whole import.
                return long.TryParse(reader.ReadElementContentAsString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole) ? whole : 0L;
            case "real":
                return double.TryParse(reader.ReadElementContentAsString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double fraction) ? fraction : 0d;
            case "date":
                // Dates without a zone are taken as UTC and kept in UTC. An unparsable date
                // becomes null, which the caller drops.
                return DateTime.TryParse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime date) ? date : null;
            case "string":
                return reader.ReadElementContentAsString();
            default: // Anything else, such as "data", is skipped.
                Skip(reader);
                return null;
        }
    }

    private static void Skip(XmlReader reader)
    {
        // Skip passes the whole element including its children. MoveToContent then leaves the
        // reader on an element or end tag, as the loops expect.
        reader.Skip();
        MoveToContent(reader);
    }

    /// <summary>Moves to the next element or end tag, stepping over any other nodes in between.</summary>
    private static void MoveToContent(XmlReader reader)
    {
        // Stopping at EOF keeps this from spinning at the end of a truncated file.
        while (!reader.EOF && reader.NodeType is not XmlNodeType.Element and not XmlNodeType.EndElement)
            reader.Read();
    }
}
