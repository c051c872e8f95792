using System.Text;
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Settings;

namespace Lucent.Import;

/// <summary>
/// Imports stats, loved songs and playlists from another player into Lucent's own
/// format. After the import the source can be switched to - or removed - and
/// nothing is lost, because everything has been kept in Lucent's own files.
/// </summary>
public static class LibraryImporter
{
    /// <param name="library">What was read from iTunes or Apple Music.</param>
    /// <param name="matcher">Turns foreign entries into files on disk.</param>
    /// <param name="stats">Where plays, ratings and which songs are loved are kept.</param>
    /// <param name="tags">Turns <i>any</i> song on disk into a track - including one that
    /// isn't in the library. Every track in an imported playlist goes through this, not
    /// only songs that are already known, so that saving a playlist never shortens it.</param>
    public static LibraryImportResult Apply(
        ImportedLibrary library,
        LibraryMatcher matcher,
        TrackStats stats,
        Func<string, Track> tags,
        IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        // Find every song once, however many playlists it's in.
        progress?.Report("Finding your songs…");
        // Keyed by reference, so two entries with the same fields are still looked up separately,
        // and the same object showing up in several playlists is matched only once.
        var found = new Dictionary<ImportedTrack, string?>(ReferenceEqualityComparer.Instance);
        string? Find(ImportedTrack track)
        {
            if (!found.TryGetValue(track, out var path))
            {
                cancel.ThrowIfCancellationRequested();
                // A null result is stored too, so a song that wasn't found isn't searched for
                // again when it turns up in a later playlist.
                found[track] = path = matcher.Find(track);
            }
            return path;
        }

        // Songs that appear only in playlists are counted and matched as well, and each object is
        // counted once even when it shows up in the library and in several playlists.
        var tracks = library.Tracks.Concat(library.Playlists.SelectMany(p => p.Tracks))
            .Distinct(ReferenceEqualityComparer.Instance).Cast<ImportedTrack>().ToList();

        var statsUpdated = 0;
        var missing = new List<string>();
        var loved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var foundPaths = new List<string>();
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var track in tracks)
        {
            var path = Find(track);
            if (path == null) { missing.Add(track.Label); continue; }

            // The set removes duplicate paths, so two foreign entries that resolve to one file
            // don't weigh twice when choosing a folder. Only files outside the library are
            // counted, because a folder is offered only to pick up the rest.
            if (folders.Add(path) && !matcher.InLibrary(path)) foundPaths.Add(path);

            // Counted only when the merge reports a change, so importing the same source a second
            // time leaves nothing to save.
            if (track.HasStats && stats.MergeImported(path, track.Plays, track.Rating, track.LastPlayed)) statsUpdated++;
            if (track.Loved) loved.Add(path);
        }
        // Nothing is written when no stats changed.
        if (statsUpdated > 0) stats.Save();

        // Each playlist is matched on its own, so that a song that's in the library
        // more than once ends up in the playlist it came from. The result is memoised,
        // so this costs next to nothing beyond what's done above.
        progress?.Report("Saving playlists…");
        var record = ImportRecord.Load();
        var names = new List<string>();
        // Playlists share tracks, and reading a file's tags twice would be the slowest
        // part of this.
        var tracksByPath = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
        // How many of the source's playlists so far had each name, so that two of the same name
        // are remembered apart. Counted before the skip below, so each keeps its own record.
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var playlist in library.Playlists)
        {
            cancel.ThrowIfCancellationRequested();
            var copy = seen[playlist.Name] = seen.GetValueOrDefault(playlist.Name) + 1;

            // Songs that weren't found are dropped from the playlist rather than kept as gaps. A
            // playlist with none found isn't written at all, and its remembered name stays as it
            // was.
            var paths = playlist.Tracks.Select(Find).OfType<string>().ToList();
            if (paths.Count == 0) continue;

            // The name is chosen before the playlist is written, so the Exists check in NameFor
            // never sees this run's own file.
            var name = record.NameFor(library.Source, playlist.Name, copy);
            var list = paths.Select(path => tracksByPath.TryGetValue(path, out var track) ? track
                : tracksByPath[path] = tags(path) ?? Track.FromFile(path)).ToList();

            SavedPlaylists.Write(name, list);
            // Remembered after the write, so a playlist that fails to save never gets a record
            // that points at it.
            record.Remember(library.Source, playlist.Name, copy, name);
            names.Add(name);
        }
        // Saved once, after every playlist has been written. A cancellation partway through leaves
        // the record as it was before.
        record.Save();

        // The folder is worked out only from songs outside the library. When everything was
        // already in the library, there is no folder to offer.
        var (folder, folderSongs) = CommonFolder(foundPaths);

        return new LibraryImportResult
        {
            Source = library.Source,
            Songs = tracks.Count,
            Found = tracks.Count - missing.Count,
            StatsUpdated = statsUpdated,
            Playlists = names,
            Missing = missing.Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(m => m, StringComparer.CurrentCultureIgnoreCase).ToList(),
            Loved = loved.ToList(),
            FolderToLink = folder,
            FolderToLinkSongs = folderSongs
        };
    }

    /// The folder that most of the songs found this time live in, which is worth
    /// offering to add to the library: it's where the rest of the library is too, so
    /// the songs that weren't found are there as well, waiting.
    ///
    /// It is taken as the folder above the artist and album folders. A drive root or
    /// the whole user profile is never offered.
    static (string? Folder, int Songs) CommonFolder(IReadOnlyList<string> paths)
    {
        // An empty list means every song that was found is already in the library.
        if (paths.Count == 0) return (null, 0);

        // Three levels up from the file. For example, Music/Artist/Album/song.mp3 gives Music. At
        // a drive root, GetDirectoryName returns null, so the `?? folder` keeps the level above
        // it.
        var folders = paths.Select(path => Path.GetDirectoryName(Path.GetDirectoryName(path)))
            .OfType<string>()
            .Select(folder => Path.GetDirectoryName(folder) ?? folder)
            .GroupBy(folder => folder, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ToList();
        // All the paths were too shallow to have two folders above them.
        if (folders.Count == 0) return (null, 0);

        var top = folders[0].Key;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var root = Path.GetPathRoot(top);

        // A drive or the whole profile: there's nothing to add.
        if (root != null && (string.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(top), StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.TrimEndingDirectorySeparator(top), Path.TrimEndingDirectorySeparator(profile), StringComparison.OrdinalIgnoreCase)
            || top.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Length < 2))
            return (null, 0);

        // The separator is appended so that a sibling folder such as "Music2" isn't counted as
        // being under "Music".
        var songs = paths.Count(path => path.StartsWith(Path.TrimEndingDirectorySeparator(top) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        return (top, songs);
    }

    /// <summary>
    /// A plain list of what wasn't found, for copying somewhere else.
    /// </summary>
    public static string WriteMissingList(LibraryImportResult result)
    {
        var folder = Path.Combine(AppDataFolder.Path, "Imports");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"Not found from {ImportSources.Label(result.Source)}.txt");

        var text = new StringBuilder()
            .AppendLine($"Songs from {ImportSources.Label(result.Source)} that Lucent couldn't find on this computer ({result.Missing.Count:N0}).")
            .AppendLine("Add the folders they're in to the library, then import again.").AppendLine();
        foreach (var song in result.Missing) text.AppendLine(song);
        // Written with a byte order mark so that plain text editors recognise the file as UTF-8
        // and show accented names correctly.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// Which of Lucent's playlists an import put a given source's playlist in.
    /// </summary>
    /// <remarks>
    /// Kept in its own file next to the playlists rather than as a mark inside one.
    /// </remarks>
    sealed class ImportRecord
    {
        static string FilePath => Path.Combine(AppDataFolder.Path, "imported-playlists.json");

        // "source/name" to what Lucent called it.
        readonly Dictionary<string, string> _names;

        // Names already given to a playlist during this import.
        readonly HashSet<string> _given = new(StringComparer.OrdinalIgnoreCase);

        ImportRecord(Dictionary<string, string> names) => _names = names;

        public static ImportRecord Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                    // Loaded case-insensitively, because the serializer's dictionary compares
                    // case-sensitively. Without this, one playlist could end up with two entries
                    // that differ only in case.
                    if (saved != null) return new ImportRecord(new Dictionary<string, string>(saved, StringComparer.OrdinalIgnoreCase));
                }
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // carry on with an empty record rather than failing the import
            }
            return new ImportRecord(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        /// What this playlist is called this time. The last name, as long as that playlist
        /// still exists; otherwise the source's own name, with the source added when a
        /// playlist of that name is already there.
        public string NameFor(ImportSource source, string playlist, int copy)
        {
            var key = Key(source, playlist, copy);
            // A remembered name is used only while that playlist still exists. Once the user has
            // deleted it, a fresh name is chosen instead of bringing the old one back.
            // Nor is one that another playlist took during this import.
            if (_names.TryGetValue(key, out var remembered) && SavedPlaylists.Exists(remembered) && !_given.Contains(remembered)) return remembered;

            var taken = SavedPlaylists.CleanName(playlist);
            // A name that cleans down to nothing falls back to the source's label.
            if (taken.Length == 0) taken = ImportSources.Label(source);

            return SavedPlaylists.Exists(taken) ? TakenName(taken, source) : taken;
        }

        // Keeping out of reach of a playlist of the user's own - which would otherwise be
        // overwritten without anyone being asked a thing.
        static string TakenName(string playlist, ImportSource source)
        {
            var affix = ImportSources.Label(source);
            var name = SavedPlaylists.CleanName(playlist + " (" + affix + ")");
            var n = 2;
            while (SavedPlaylists.Exists(name)) name = SavedPlaylists.CleanName($"{playlist} ({affix} {n++})");
            return name;
        }

        public void Remember(ImportSource source, string playlist, int copy, string name)
        {
            _names[Key(source, playlist, copy)] = name;
            _given.Add(name);
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder.Path);
                File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(_names));
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { /* it's a convenience; the playlists on disk are the record */ }
        }

        /// <summary>
        /// The key holds the source's own playlist name, not the cleaned one. The second and later
        /// playlists of one name have their count after the source, as in "AppleMusic#2/Night".
        /// </summary>
        static string Key(ImportSource source, string playlist, int copy)
            => copy == 1 ? $"{source}/{playlist}" : $"{source}#{copy}/{playlist}";
    }
}
