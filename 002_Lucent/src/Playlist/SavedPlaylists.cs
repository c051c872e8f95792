using System.Text;

using Lucent.Settings;

namespace Lucent.Playlist;

/// <summary>Playlists kept as files, each with a name the user chose: an ordinary .m3u8
/// file whose entries carry their details, in a folder of the player's own.</summary>
public static class SavedPlaylists
{
    /// <summary>Shown in place of the songs when a list has none.</summary>
    public const string EmptyHint =
        "Empty. Right-click here and choose Add songs, or drop music files here.";
    /// <summary>Shown once, when a playlist has just been made and has nothing in it yet.</summary>
    public const string NewHint =
        "It starts empty. Right-click it and choose Add songs, drop music files on it, "
      + "or right-click songs anywhere and choose Add to playlist.";

    /// <summary>The folder the playlists live in.</summary>
    public static string Folder => Path.Combine(AppDataFolder.Path, "Playlists");

    public static IReadOnlyList<string> Names()
    {
        try
        {
            // A folder that is missing or unreadable means no playlists rather than an error.
            if (!Directory.Exists(Folder)) return [];
            return Directory.EnumerateFiles(Folder, "*.m3u8")
                            .Select(Path.GetFileNameWithoutExtension)
                            .OfType<string>()       // The file name is a string?, never null here.
                            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
        }
        catch (Exception) { return []; }
    }

    /// <summary>Whether a playlist by this name is already saved.</summary>
    public static bool Exists(string name) => File.Exists(PathOf(name));

    /// <summary>Reads a saved playlist, song by song, without reading the songs' own tags.
    ///
    /// A streamed song carrying its own details comes back as what it was, with its
    /// picture and album; a file that no longer exists is left out.</summary>
    public static List<SavedSong> Read(string name)
    {
        // Relative entries are resolved against the playlist's own folder.
        string file = PathOf(name);
        string? here = Path.GetDirectoryName(file);
        var songs = new List<SavedSong>();
        var note = new EntryNotes();
        foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
        {
            string line = raw.Trim();
            // Blank lines go to Take too, where they change nothing.
            if (line.Length == 0 || line.StartsWith('#')) { note.Take(line); continue; }

            // Notes belong to the next entry only, so they are cleared after every entry.
            if (note.Song(line) is Track streamed) { songs.Add(new(line, streamed)); note = new(); continue; }

            // The playlist's folder always has a parent, so here is not null.
            string song = Path.IsPathRooted(line) ? line : Path.GetFullPath(Path.Combine(here!, line));
            if (File.Exists(song)) songs.Add(new(song, null));
            note = new();
        }
        return songs;
    }

    /// <param name="tracks">Every song, with everything known about it: the picture and the
    /// album of a streamed one are kept, so the playlist shows them next time it is opened.</param>
    public static void Write(string name, IEnumerable<Track> tracks)
    {
        Directory.CreateDirectory(Folder);
        var text = new StringBuilder("#EXTM3U\n");
        foreach (Track track in tracks) AppendEntry(text, track);

        string file = PathOf(name);
        // Written beside the file and then moved over it, so a failed write leaves the old
        // playlist whole.
        string partial = file + ".saving";
        File.WriteAllText(partial, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(partial, file, overwrite: true);
    }

    /// <summary>The playlist file's record of one song.</summary>
    internal static void AppendEntry(StringBuilder text, Track track)
    {
        // -1 is the format's mark for an unknown length.
        int seconds = track.Duration > TimeSpan.Zero ? (int)Math.Round(track.Duration.TotalSeconds) : -1;
        string label = string.IsNullOrEmpty(track.Artist) ? track.Title : track.Artist + " - " + track.Title;
        text.Append("#EXTINF:").Append(seconds).Append(',').Append(OneLine(label)).Append('\n');
        // Only streamed songs need notes; a file's details come from its own tags when read.
        if (track.IsStreamed)
        {
            AppendNote(text, "#EXTART:", track.Artist);
            AppendNote(text, "#EXTALB:", track.Album);
            AppendNote(text, "#EXTIMG:", track.CoverUrl);
        }
        // The path comes last: a reader gathers notes until it meets a line that is not one.
        text.Append(track.Path).Append('\n');
    }

    /// <summary>Writes one tagged note, when there is something to write.</summary>
    private static void AppendNote(StringBuilder text, string tag, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) text.Append(tag).Append(OneLine(value)).Append('\n');
    }

    /// <summary>A note is one line long, whatever the value is: a line is all the format has.</summary>
    private static string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>Adds the given songs to the end of a saved playlist.</summary>
    public static void Append(string name, IReadOnlyList<Track> tracks)
    {
        // Files that no longer exist were already left out by Read, so they are dropped here too.
        var songs = Exists(name) ? Read(name).Select(song => song.ToTrack()).ToList() : [];
        songs.AddRange(tracks);
        Write(name, songs);
    }

    /// <summary>Says what Append did.</summary>
    public static string AddedNote(int count, string name) =>
        count == 1 ? $"Added 1 song to {name}" : $"Added {count:N0} songs to {name}";

    /// <summary>Points every playlist entry that <paramref name="moves"/> names at its new path.
    ///
    /// A playlist left pointing at where a file WAS plays nothing. Handled as text, not read
    /// back into songs, so that no song's own file has to be opened.</summary>
    public static void ReplacePaths(IReadOnlyDictionary<string, string> moves)
    {
        if (moves.Count == 0 || !Directory.Exists(Folder)) return;
        foreach (string file in Directory.EnumerateFiles(Folder, "*.m3u8"))
        {
            try
            {
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                bool any = false;
                for (int i = 0; i < lines.Length; i++)
                    if (moves.TryGetValue(lines[i].Trim(), out string? after)) { lines[i] = after; any = true; }
                if (!any) continue;
                string partial = file + ".saving";
                File.WriteAllText(partial, string.Join('\n', lines) + '\n',
                                  new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                File.Move(partial, file, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static void Delete(string name) => File.Delete(PathOf(name));

    public static void Rename(string name, string newName) => File.Move(PathOf(name), PathOf(newName));

    /// <summary>A name is also the file's name, so it must be one Windows can give a file.</summary>
    public static string CleanName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Trailing dots are removed because Windows drops them from file names, which would make
        // two names share one file.
        return new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim().TrimEnd('.');
    }

    private static string PathOf(string name) => Path.Combine(Folder, CleanName(name) + ".m3u8");
}

/// <summary>One entry of a saved playlist: the path it was saved under, and — for a streamed
/// song — the details noted with it, so that the playlist can show them without
/// asking the network for those songs again.</summary>
public readonly record struct SavedSong(string Path, Track? Streamed)
{
    /// <summary>The song as the player should use it: its own details for a streamed one,
    /// the file's tags for anything that is a file.</summary>
    public Track ToTrack() => Streamed ?? Track.FromFile(Path);
}

/// <summary>The notes a saved playlist carries before an entry, gathered line by line
/// until the entry itself comes.</summary>
internal sealed class EntryNotes
{
    private int _seconds = -1;
    private string _info = string.Empty;
    private string _artist = string.Empty;
    private string _album = string.Empty;
    private string? _cover;

    /// <summary>Takes one line of the file: an entry's own tag, or one of the notes a song's
    /// details are saved under (see <see cref="SavedPlaylists.AppendEntry"/>).</summary>
    public void Take(string line)
    {
        if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
        {
            string rest = line[8..];
            int comma = rest.IndexOf(',');
            // A missing or unreadable length becomes -1.
            _seconds = comma > 0 && int.TryParse(rest[..comma].Trim(), out int s) ? s : -1;
            _info = comma >= 0 ? rest[(comma + 1)..].Trim() : string.Empty;
        }
        else if (line.StartsWith("#EXTART:", StringComparison.OrdinalIgnoreCase)) _artist = line[8..].Trim();
        else if (line.StartsWith("#EXTALB:", StringComparison.OrdinalIgnoreCase)) _album = line[8..].Trim();
        else if (line.StartsWith("#EXTIMG:", StringComparison.OrdinalIgnoreCase))
        {
            // Only https picture addresses are kept.
            string image = line[8..].Trim();
            // Any other address clears a cover noted earlier for the same entry.
            _cover = image.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? image : null;
        }
    }

    /// <summary>The song this entry is, when it is a streamed song; null for an entry that is
    /// a file on the disk. <paramref name="path"/> is where a Spotify song lives.</summary>
    public Track? Song(string path)
    {
        if (!Track.IsStreamedPath(path)) return null;

        // Saved with "Artist - " in front of the title when the artist is known; otherwise the INF tag's own text is the song's name.
        string title = _artist.Length > 0 && _info.StartsWith(_artist + " - ", StringComparison.Ordinal)
            ? _info[(_artist.Length + 3)..] : _info;
        if (title.Length == 0) title = "Spotify song";

        // Saved as -1 when unknown, so only positive lengths are kept.
        var length = _seconds > 0 ? TimeSpan.FromSeconds(_seconds) : TimeSpan.Zero;
        return Track.ForSpotify(path, title, _artist, _album, length, _cover);
    }
}
