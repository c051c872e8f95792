using System.IO;
using System.Text;
using Lucent.Settings;

namespace Lucent.Playlist;

/// <summary>
/// Saves the queue as an M3U8 file in the app's data folder, with a marker line before the entry
/// that was at work.
/// </summary>
public static class SavedQueue
{
    private const string CurrentMark = "#LUCENT-CURRENT";

    public static string FilePath
        => Path.Combine(AppDataFolder.Path, "Queue.m3u8");

    /// <summary>Remembers the queue, and which item is the one at work.</summary>
    /// <param name="current">
    /// The item being worked on, or <c>-1</c> when the queue has nothing at work.
    /// </param>
    public static void Write(IReadOnlyList<Track> tracks, int current)
    {
        var text = new StringBuilder("#EXTM3U\n");
        for (var i = 0; i < tracks.Count; i++)
        {
            var track = tracks[i];
            // Relative paths are dropped because they could not be found again from another
            // working folder; streamed items have no file path but are kept.
            if (!Path.IsPathRooted(track.Path) && !track.IsStreamed) continue;
            // The marker goes right before its entry, so a skipped item never carries it; a
            // current index pointing at a skipped item leaves no marker.
            if (i == current) text.Append(CurrentMark).Append('\n');
            SavedPlaylists.AppendEntry(text, track);
        }

        try
        {
            Directory.CreateDirectory(AppDataFolder.Path);
            // Writing to a side file and moving it over keeps the old queue whole if the write
            // fails partway.
            var temp = FilePath + ".saving";
            // UTF-8 with no byte order mark, so the first line is exactly the M3U header.
            File.WriteAllText(temp, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Yesterday's queue: the items it was made of, and the one at work, or <c>-1</c> when
    /// there wasn't one to remember.
    /// </summary>
    public static (List<SavedSong> Songs, int Current) Read()
    {
        var songs = new List<SavedSong>();
        var current = -1;
        try
        {
            if (!File.Exists(FilePath)) return (songs, current);
            var marked = false;
            var notes = new EntryNotes();
            foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                var line = raw.Trim();
                // The marker belongs to the next entry only; it is cleared after every entry, kept
                // or not.
                if (line == CurrentMark)
                {
                    marked = true;
                    continue;
                }

                // Blank and comment lines are handed to the entry notes, which gather what belongs
                // to the entry that follows them.
                if (line.Length == 0 || line.StartsWith('#')) { notes.Take(line); continue; }

                var streamed = notes.Song(line);
                // a file that has gone is left out of the queue it was put into
                if (streamed != null || (Path.IsPathRooted(line) && File.Exists(line)))
                {
                    // The index is taken before the add, so it counts only the kept songs and
                    // stays valid when earlier files have gone.
                    if (marked) current = songs.Count;
                    songs.Add(new SavedSong(line, streamed));
                }

                marked = false;
                // Fresh notes for each entry, so tags from one entry never spill into the next.
                notes = new EntryNotes();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        return (songs, current);
    }
}
