using System.Collections;

using Lucent.Audio;
using Lucent.Video;

namespace Lucent.Playlist;

/// <summary>What loading the music has found so far. Just numbers: showing where the
/// reading is up to is the player's way of saying it is not stuck — a big Music folder
/// takes a while to read.</summary>
/// <param name="Found">Songs on the way to the list, or on it already.</param>
/// <param name="Read">Songs whose details are read.</param>
/// <param name="Reading">false while the disk is still being searched; true once reading the songs.</param>
public readonly record struct MusicLoadProgress(int Found, int Read, bool Reading)
{
    /// <summary>0 to 1 while reading, otherwise nothing — searching the disk has no end in sight.</summary>
    public double Fraction => Reading && Found > 0 ? (double)Read / Found : 0;

    /// <summary>What a bar would say about it.</summary>
    public string Text => Reading ? $"Adding songs… {Read:N0} of {Found:N0}"
                                  : Found == 0 ? "Looking for music…"
                                  : $"Looking for music… {Found:N0} found";
}

/// <summary>Turns paths the user chose into song lists, without deciding what that
/// song list is used for.</summary>
public static class MusicFiles
{
    /// <summary>How long the loading lets go before saying how far it has got.
    /// Short enough that the numbers really do move, long enough not to matter.</summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>Is there at least one folder to read a music library from?</summary>
    public static bool AnyFolder(IEnumerable<string> paths) => paths.Any(Directory.Exists);

    /// <summary>Every file inside the given folders, and the given files themselves.</summary>
    /// <param name="found">How many songs have been found — called as folders are read, not
    /// only at the end, because reading them can be the slow part.</param>
    public static List<string> Find(IEnumerable<string> paths, Action<int>? found = null)
    {
        var files = new List<string>();
        // Measures time since the last report, not since the start.
        var said = System.Diagnostics.Stopwatch.StartNew();
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                // One unreadable folder must not end the reading of the others.
                var folder = new List<string>();
                // An exception drops that folder's files found so far, but the folders after it
                // are still read.
                try
                {
                    foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    {
                        if (!VideoFiles.IsPlayable(file)) continue;
                        folder.Add(file);
                        // Not on every file: telling someone costs a repaint, and a
                        // library of ten thousand songs would be repainted that many times.
                        if (found == null || said.Elapsed < ReportEvery) continue;
                        // The count includes earlier folders, so it never goes back between
                        // folders.
                        found(files.Count + folder.Count);
                        said.Restart();
                    }
                }
                catch (Exception) { continue; }
                // Sorted per folder, so the folders keep the order they were given in.
                folder.Sort(StringComparer.OrdinalIgnoreCase);
                files.AddRange(folder);
            }
            else if (File.Exists(path) && VideoFiles.IsPlayable(path))
                files.Add(path);
        }
        return files;
    }

    /// <summary>Reads every file's tags, reporting how far it has got along the way.</summary>
    public static List<Track> Load(IEnumerable<string> paths, Action<MusicLoadProgress>? report = null)
    {
        // Searching reports Reading false; reading the tags starts its own count from zero.
        List<string> files = Find(paths, report == null ? null
            : count => report(new MusicLoadProgress(count, 0, Reading: false)));
        var tracks = new List<Track>(files.Count);
        var said = System.Diagnostics.Stopwatch.StartNew();
        // Said once before any tag is read, so the bar switches to reading even for a short list.
        report?.Invoke(new MusicLoadProgress(files.Count, 0, Reading: true));
        foreach (string file in files)
        {
            tracks.Add(Track.FromFile(file));
            if (report == null || said.Elapsed < ReportEvery) continue;
            report(new MusicLoadProgress(files.Count, tracks.Count, Reading: true));
            said.Restart();
        }
        return tracks;
    }

    /// <summary>A path with a trailing slash or other inconsistency is still the same path.</summary>
    public static string Key(string path)
    {
        // A path that cannot be made full is kept as given rather than failing.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception) { return path; }
    }
}
