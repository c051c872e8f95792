// Keeps the list a streaming station is showing, on disk and in memory, so that opening one again shows it at once.
// Held for the version it was fetched under, and beside it the moment it was read, so that a copy shown without the
// network can say how old it is. Kept on the device and not signed.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Lucent.Settings;

namespace Lucent.Streaming;

// Lists are kept on disk, one file each, the most recently written first; the rest are deleted on each save.
public static class RemoteListStore
{
    private static readonly JsonSerializerOptions Options = new() { IgnoreReadOnlyProperties = true };
    private static string Folder => System.IO.Path.Combine(AppDataFolder.Path, "Streaming lists");

    // How many lists are kept on disk.
    private const int Kept = 40;

    // How many lists are held in memory; once full, a new one clears them all.
    private const int KeptInMemory = 16;
    private static readonly Dictionary<string, Stored> Memory = [];

    // Valid for the version it was asked under alone.
    public static async Task<RemoteList?> LoadAsync(string context, string? version)
    {
        var stored = await LoadStoredAsync(context);
        // A kept list fetched under another version is treated as missing, though LoadAnyAsync
        // would still return it.
        return stored is not null && stored.Version == version ? Shown(stored) : null;
    }

    // Whatever is kept, and when it was read - for when the network has nothing, so that the age of the copy can be
    // shown beside it.
    public static async Task<(RemoteList List, System.DateTime ReadAt)?> LoadAnyAsync(string context)
    {
        var stored = await LoadStoredAsync(context);
        // A list with no read moment counts as read just now and shows no age.
        return stored is null ? null : (Shown(stored), stored.ReadAt ?? System.DateTime.UtcNow);
    }

    public static void Save(string context, string? version, RemoteList list)
    {
        // An empty list is never kept.
        if (list.Tracks.Count == 0)
            return;

        // The tracks are copied into a new list, so later changes to the caller's list do not
        // reach the stored copy.
        Stored stored = new(context, version, list.Name, [.. list.Tracks], System.DateTime.UtcNow);
        // Memory is updated before the disk write starts, so a load right after Save sees the new
        // list even if the write fails or is still running.
        Remember(stored);

        // Not awaited; a failed write is dropped silently and the list then lives only in memory
        // until it is cleared.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(Folder);
                Write(PathOf(context), JsonSerializer.Serialize(stored, Options));

                // Only "*.json" files are pruned, so ".saving" and ".playlists" files are never
                // counted against the 40.
                foreach (var file in new System.IO.DirectoryInfo(Folder).GetFiles("*.json")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Skip(Kept))
                    file.Delete();
            }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException or System.NotSupportedException)
            {
            }
        });
    }

    // The playlists a connector offers, kept per connector in the same folder.
    public static void SavePlaylists(string app, IReadOnlyList<RemotePlaylist> playlists)
    {
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(Folder);
                Write(PlaylistsPathOf(app), JsonSerializer.Serialize<List<RemotePlaylist>>([.. playlists], Options));
            }
            catch (System.Exception exception) when
                (exception is System.IO.IOException or System.UnauthorizedAccessException or System.NotSupportedException)
            {
            }
        });
    }

    /// <summary>Forgets every list and playlist kept, on disk and in memory, as when the account they came from signs out.</summary>
    public static void ForgetAll()
    {
        lock (Memory) Memory.Clear();
        try { System.IO.Directory.Delete(Folder, recursive: true); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static System.Threading.Tasks.Task<IReadOnlyList<RemotePlaylist>?> LoadPlaylistsAsync(string app) =>
        System.Threading.Tasks.Task.Run<IReadOnlyList<RemotePlaylist>?>(async () =>
        {
            try
            {
                var path = PlaylistsPathOf(app);

                if (!System.IO.File.Exists(path))
                    return null;

                await using var file = System.IO.File.OpenRead(path);
                var loaded = await JsonSerializer.DeserializeAsync<List<RemotePlaylist>>(file, Options);
                // An empty playlist file gives null, the same as a missing one.
                return loaded is { Count: > 0 } ? loaded : null;
            }
            catch (System.Exception exception) when
                (exception is System.IO.IOException or JsonException or System.UnauthorizedAccessException or System.NotSupportedException)
            {
                return null;
            }
        });

    private static RemoteList Shown(Stored stored) =>
        new(stored.Context, stored.Name, stored.Tracks);

    private static async Task<Stored?> LoadStoredAsync(string context)
    {
        // The lock is released before the await below; two callers missing together both read the
        // file, and the later one's Remember wins.
        lock (Memory)
            if (Memory.TryGetValue(context, out var kept))
                return kept;

        var loaded = await System.Threading.Tasks.Task.Run<Stored?>(async () =>
        {
            try
            {
                var path = PathOf(context);

                if (!System.IO.File.Exists(path))
                    return null;

                Stored? read;
                await using (var file = System.IO.File.OpenRead(path))
                    read = await JsonSerializer.DeserializeAsync<Stored>(file, Options);

                // Another context's under the same file name is one that does not exist.
                if (read is null || read.Context != context || read.Tracks is null)
                    return null;

                // A list kept without the moment it was read takes the file's last write for it; the file is then
                // touched, so that it stays among those kept.
                var writtenAt = System.IO.File.GetLastWriteTimeUtc(path);
                // Touching the file moves it to the front of the pruning in Save, which keeps the
                // newest 40 by last write; the old write time was read first so it is not lost.
                System.IO.File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow);
                // With the write time from just before the touch, a list saved at 10:00 and opened
                // at 12:00 still shows as two hours old.
                return read.ReadAt is null ? read with { ReadAt = writtenAt } : read;
            }
            catch (System.Exception exception) when (exception is System.IO.IOException or JsonException or System.UnauthorizedAccessException or System.NotSupportedException)
            {
                return null;
            }
        });

        if (loaded is not null)
            Remember(loaded);

        return loaded;
    }

    private static void Remember(Stored stored)
    {
        lock (Memory)
        {
            // Replacing a context already held never clears; only a seventeenth distinct context
            // empties all sixteen.
            if (Memory.Count >= KeptInMemory && !Memory.ContainsKey(stored.Context))
                Memory.Clear();
            Memory[stored.Context] = stored;
        }
    }
    // Never the file as it is being written - a player switched on just as it is being rewritten would read a half one
    // back.
    private static void Write(string path, string json)
    {
        var saving = path + ".saving";
        System.IO.File.WriteAllText(saving, json);
        // The move replaces the old file in one step, so a reader finds either the old whole file
        // or the new one.
        System.IO.File.Move(saving, path, overwrite: true);
    }

    private static string PathOf(string context) =>
        System.IO.Path.Combine(Folder, System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context)))[..24].ToLowerInvariant() + ".json");

    // In the same folder as the lists, under a name the pruning of "*.json" leaves alone.
    private static string PlaylistsPathOf(string app) => System.IO.Path.Combine(Folder, app.ToLowerInvariant() + ".playlists");

    // A list as last seen from the connector, with the version it was fetched under and when it was read.
    internal sealed record Stored(string Context, string? Version, string? Name, List<RemoteTrack> Tracks, System.DateTime? ReadAt = null);
}
