using System.Globalization;
using System.IO;
using System.Text;

namespace Lucent.Recording;

/// <summary>
/// Reads and writes the sheet that sits next to a recording. Each point
/// becomes a track. Offsets use the CD clock of 75 frames per second.
/// </summary>
public static class CueSheet
{
    public static void Write(string path, string audioPath, IReadOnlyList<TrackMark> tracks, string title)
    {
        var text = new StringBuilder();
        text.AppendLine("REM COMMENT \"Recorded with Lucent\"");
        text.AppendLine(CultureInfo.InvariantCulture, $"REM DATE {DateTime.Now:yyyy}");
        if (!string.IsNullOrWhiteSpace(title)) text.AppendLine(CultureInfo.InvariantCulture, $"TITLE \"{Quote(title)}\"");
        text.AppendLine(CultureInfo.InvariantCulture, $"FILE \"{Quote(Path.GetFileName(audioPath))}\" WAVE");
        // Whatever precedes the first point becomes an intro track, so the
        // sheet always starts at zero.
        if (tracks.Count > 0 && tracks[0].Start > TimeSpan.Zero)
        {
            // The new list leaves the caller's list as it was, and the intro is numbered track 01.
            tracks = [new(TimeSpan.Zero, "Intro"), .. tracks];
        }
        for (var i = 0; i < tracks.Count; i++)
        {
            text.AppendLine(CultureInfo.InvariantCulture, $"  TRACK {i + 1:00} AUDIO");
            text.AppendLine(CultureInfo.InvariantCulture, $"    TITLE \"{Quote(tracks[i].Title)}\"");
            if (!string.IsNullOrWhiteSpace(tracks[i].Performer)) text.AppendLine(CultureInfo.InvariantCulture, $"    PERFORMER \"{Quote(tracks[i].Performer!)}\"");
            // Offsets round to the nearest frame: 83.52 s is 6264 frames, written 01:23:39.
            // Minutes can pass 99.
            var frames = (long)Math.Round(tracks[i].Start.TotalSeconds * 75);
            text.AppendLine(CultureInfo.InvariantCulture, $"    INDEX 01 {frames / 75 / 60:00}:{frames / 75 % 60:00}:{frames % 75:00}");
        }
        // No byte order mark, so the file starts with the REM line itself.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Reads the points back. Only the first FILE is read, and each track
    /// starts at its INDEX 01.
    /// </summary>
    public static IReadOnlyList<TrackMark> Read(string path)
    {
        List<TrackMark> tracks = [];
        string? title = null, performer = null;
        var inTrack = false;
        var files = 0;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase) && ++files > 1) break;  // a second file is a different recording
            if (line.StartsWith("TRACK ", StringComparison.OrdinalIgnoreCase))
            {
                // Title and performer start over with each track.
                (title, performer) = (null, null);
                inTrack = true;
            }
            else if (inTrack && line.StartsWith("PERFORMER ", StringComparison.OrdinalIgnoreCase)) performer = line[10..].Trim().Trim('"');
            else if (line.StartsWith("TITLE ", StringComparison.OrdinalIgnoreCase)) title = line[6..].Trim().Trim('"');
            else if (line.StartsWith("INDEX 01 ", StringComparison.OrdinalIgnoreCase))
            {
                // Minutes, seconds and frames must all be bare digits. NumberStyles.None rejects
                // signs and spaces, so a malformed INDEX adds no track.
                var parts = line[9..].Trim().Split(':');
                if (parts.Length == 3 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) &&
                    int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) &&
                    int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var frames))
                {
                    // Unnamed tracks are numbered by how many were read before, not by their TRACK
                    // number.
                    var fallback = string.IsNullOrWhiteSpace(title) ? $"Track {tracks.Count + 1}" : title;
                    // 01:23:39 reads back as 83 + 39/75 = 83.52 s. A performer is folded into the
                    // name as "Performer - Title".
                    tracks.Add(new(TimeSpan.FromSeconds(minutes * 60 + seconds + frames / 75.0), string.IsNullOrWhiteSpace(performer) ? fallback : performer + " - " + fallback));
                }
            }
        }
        // Sorted by start, since the order in the sheet is not checked.
        return tracks.OrderBy(t => t.Start).ToList();
    }

    /// <summary>
    /// Values sit inside double quotes and Read trims quotes from both ends, so inner double quotes
    /// become single ones.
    /// </summary>
    static string Quote(string text) => text.Replace('"', '\'');
}
