using System;
using System.Collections.Generic;
using System.Linq;
using Lucent.Settings;

namespace Lucent.Library;

/// <summary>How many times something has been played, when it was last played, and the stars it has been given.</summary>
/// <remarks>Kept in one JSON file, saved whole after each change.</remarks>
public sealed class TrackStats
{
    private readonly string _path;
    private readonly Dictionary<string, Entry> _entries;
    private readonly object _gate = new object();

    /// <param name="path">Where the file lives.</param>
    public TrackStats(string path)
    {
        _path = path;
        _entries = Load(path);
    }

    /// <summary>The one instance shared by the whole program, stored in the app data folder.</summary>
    public static TrackStats Shared => SharedStats.Value;
    private static readonly Lazy<TrackStats> SharedStats = new(() => new TrackStats(Path.Combine(AppDataFolder.Path, "track-stats.json")));

    public sealed class Entry
    {
        /// <summary>Plays counted here, by <see cref="CountPlay"/>.</summary>
        public int Plays { get; set; }
        /// <summary>The largest play count imported for this song from elsewhere.</summary>
        public int ImportedPlays { get; set; }
        /// <summary>0 to 5.</summary>
        public int Rating { get; set; }
        /// <summary>null if no play time is known.</summary>
        public System.DateTime? LastPlayed { get; set; }
    }

    public event System.EventHandler Changed;

    /// <summary>Plays counted here plus imported plays.</summary>
    public int PlaysOf(string path)
    {
        lock (_gate) return _entries.TryGetValue(path, out var entry) ? entry.Plays + entry.ImportedPlays : 0;
    }

    public int RatingOf(string path)
    {
        lock (_gate) return _entries.TryGetValue(path, out var entry) ? entry.Rating : 0;
    }

    /// <returns>null if no play time is known for this file.</returns>
    public System.DateTime? LastPlayedOf(string path)
    {
        lock (_gate) return _entries.TryGetValue(path, out var entry) ? entry.LastPlayed : null;
    }

    /// <summary>One more play, and <see cref="Entry.LastPlayed"/> as now.</summary>
    public void CountPlay(string path)
    {
        lock (_gate)
        {
            var entry = EntryFor(path);
            entry.Plays++;
            entry.LastPlayed = System.DateTime.UtcNow;
        }
        Save();
    }

    public void SetRating(IEnumerable<string> paths, int stars)
    {
        stars = Math.Clamp(stars, 0, 5);
        lock (_gate)
            foreach (var path in paths) EntryFor(path).Rating = stars;
        Save();
    }

    /// <summary>Merges what was imported for one file: the play count as a floor, the rating only where there is none yet, and the last-played time if it is later. Does not save.</summary>
    /// <returns>Whether anything changed.</returns>
    public bool MergeImported(string path, int plays, int rating, System.DateTime? lastPlayed)
    {
        lock (_gate)
        {
            var entry = EntryFor(path);
            var changed = false;
            if (plays > entry.ImportedPlays) { entry.ImportedPlays = plays; changed = true; }
            // An imported rating is only taken when there is none yet, and is clamped to 1 to 5 so
            // that it counts as set.
            if (rating > 0 && entry.Rating == 0) { entry.Rating = Math.Clamp(rating, 1, 5); changed = true; }
            if (lastPlayed is { } imported && (entry.LastPlayed is not { } ours || imported > ours)) { entry.LastPlayed = imported; changed = true; }
            return changed;
        }
    }

    /// <summary>A file that has been moved or renamed: its counts are added onto the new path's, keeping the higher rating and the later play time. Does not save.</summary>
    public void MoveInto(string from, string to)
    {
        lock (_gate)
        {
            // Nothing happens if `from` has no entry; an entry at `to` is created only when there
            // is something to move.
            if (!_entries.Remove(from, out var moved)) return;
            var existing = EntryFor(to);
            existing.Plays += moved.Plays;
            // Imported counts are added here, not maxed as in MergeImported, because these are two
            // separate files' histories.
            existing.ImportedPlays += moved.ImportedPlays;
            existing.Rating = Math.Max(existing.Rating, moved.Rating);
            if (moved.LastPlayed is { } time && (existing.LastPlayed is not { } current || time > current))
                existing.LastPlayed = time;
        }
    }

    public void Save()
    {
        lock (_gate)
        {
            // Entries with nothing in them are left out, so lookups made by EntryFor do not fill
            // the file.
            var json = System.Text.Json.JsonSerializer.Serialize(_entries.Where(pair => pair.Value.Plays > 0 || pair.Value.ImportedPlays > 0 || pair.Value.Rating > 0 || pair.Value.LastPlayed is not null).ToDictionary(pair => pair.Key, pair => pair.Value));
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
                var temp = _path + ".saving";
                // Writes to a side file and then moves it over the real one, so a crash mid-write
                // leaves the old file whole.
                System.IO.File.WriteAllText(temp, json);
                System.IO.File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                // The in-memory entries are kept and written on the next change.
            }
        }
        // Raised outside the lock, and also when the write failed, because the in-memory values
        // did change.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private Entry EntryFor(string path)
    {
        if (!_entries.TryGetValue(path, out var entry)) { entry = new Entry(); _entries[path] = entry; }
        return entry;
    }

    private static Dictionary<string, Entry> Load(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Entry>>(System.IO.File.ReadAllText(path));
                // Copied into a dictionary that ignores case; the deserializer's own dictionary
                // compares case, and paths are matched without it.
                if (loaded != null) return new Dictionary<string, Entry>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A file that can't be read or won't parse is treated as empty, and gets overwritten on the next Save.
        }
        return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The rating as up to five star glyphs, or empty text for none.</summary>
    public static string Stars(int rating)
    {
        return rating <= 0 ? string.Empty : new string('★', Math.Min(rating, 5));
    }
}
