/*
 * Finds library tracks that are the same recording and decides which copy of each should rank
 * first. Find keeps only real, local items with a known duration, buckets them by a folded
 * artist-and-title key, and splits each bucket into runs of close durations, each sorted
 * best-first by CompareCopies. Plan turns groups whose rows are marked for removal into a list of
 * paths plus a map from each removed path to its surviving copy. CarryOver then uses that map to
 * move play statistics, favourites and playlist entries onto the survivors.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Lucent.Playlist;

namespace Lucent.Library;

// Finds tracks that ARE the same recording, which is not the same as the same
// file sitting twice. It works on tags and duration and ignores where the file
// came from, so a tidied copy in the library and the original elsewhere count.
public static class DuplicateFinder
{
    /// <summary>
    /// Applied between neighbours in duration order, so clusters chain: 200 s, 202 s and 204.5 s
    /// form one group although the ends are 4.5 s apart.
    /// </summary>
    public static readonly TimeSpan LengthTolerance = TimeSpan.FromSeconds(3);

    static readonly HashSet<string> LosslessExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".flac", ".wav", ".aif", ".aiff", ".ape", ".wv", ".alac",
    };

    // Groups that turn out to hold more than one track.
    public static List<DuplicateGroup> Find(IEnumerable<LibraryItem> items)
    {
        List<DuplicateGroup> groups = new();
        // A null Track makes the duration test null, which counts as false. DistinctBy keeps one
        // entry per path, case-insensitively, so one file listed twice is not reported.
        var tracks = items
            .Where(item => item.IsPlaceholder is false && item.RemotePlaylist is null
                && item.Track?.Duration.Ticks > 0)
            .DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase);

        // The length test drops the bare "\n" key that an item with no artist and no foldable file
        // name produces. Skip(1).Any requires at least two items.
        foreach (var matched in tracks.GroupBy(MatchKey).Where(group => group.Key.Length > 1
            && group.Skip(1).Any()))
        {
            var ordered = matched.OrderBy(item => item.Track.Duration).ToList();
            var cluster = new List<LibraryItem> { ordered[0] };
            // The loop runs one step past the end so that the last cluster is flushed.
            for (int index = 1; index <= ordered.Count; index++)
            {
                // Example with durations 180, 182 and 190 s: 182 joins 180, then 190 is 8 s past
                // 182, so [180, 182] is emitted and 190 starts a cluster that is later dropped as
                // a single.
                if (index < ordered.Count
                    && ordered[index].Track.Duration - cluster[^1].Track.Duration
                        <= LengthTolerance)
                {
                    cluster.Add(ordered[index]);
                    continue;
                }
                if (cluster.Count > 1)
                {
                    cluster.Sort(CompareCopies);
                    groups.Add(new DuplicateGroup(cluster));
                }
                if (index < ordered.Count)
                {
                    cluster = new List<LibraryItem> { ordered[index] };
                }
            }
        }

        // false sorts before true, so groups with no artist come last.
        return groups
            .OrderBy(group => group.Artist.Length == 0)
            .ThenBy(group => group.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(group => group.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    // Artist and title only; the album is left out deliberately, so the same
    // recording on a compilation still matches.
    public static string MatchKey(LibraryItem item)
    {
        string artist = Fold(item.Artist);
        // Fold has already lowercased the artist, so an ordinal match on "the " is enough, and
        // "The Beatles" matches "Beatles".
        if (artist.StartsWith("the ", StringComparison.Ordinal))
        {
            artist = artist[4..];
        }
        // Artist keys start with a non-empty artist, so a key that begins with "\n" can never
        // collide with one.
        return artist.Length == 0 ? "\n" + Fold(item.FileName) : artist + "\n" + Fold(item.Title);
    }

    // Which copy sorts first. Lossless beats lossy whatever the bitrate says.
    public static int CompareCopies(LibraryItem a, LibraryItem b)
    {
        Track trackA = a.Track, trackB = b.Track;
        // b is compared to a, so true (lossless) ranks first.
        int order = IsLossless(b).CompareTo(IsLossless(a));
        // Lossless copies rank by sample rate and then bitrate; lossy ones by bitrate and then
        // sample rate; higher wins in both.
        order = order != 0 ? order
            : IsLossless(a) ? FirstOf(trackB.SampleRate.CompareTo(trackA.SampleRate),
                                      trackB.Bitrate.CompareTo(trackA.Bitrate))
                            : FirstOf(trackB.Bitrate.CompareTo(trackA.Bitrate),
                                      trackB.SampleRate.CompareTo(trackA.SampleRate));
        order = order != 0 ? order : (b.Plays + b.Rating).CompareTo(a.Plays + a.Rating);
        order = order != 0 ? order : TagsFilledIn(b).CompareTo(TagsFilledIn(a));
        order = order != 0 ? order : a.Added.CompareTo(b.Added);
        // The path is the last tiebreak, so two distinct copies never compare as equal.
        return order != 0 ? order : string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLossless(LibraryItem item)
    {
        string extension = Path.GetExtension(item.Path);
        // An .m4a counts as lossless only at 700 kbps or more; with no track the test is false.
        return LosslessExtensions.Contains(extension)
            || (extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
                && item.Track?.Bitrate >= 700);
    }

    public static DuplicateRemoval Plan(IEnumerable<DuplicateGroup> groups)
    {
        List<string> remove = new();
        Dictionary<string, string> keptCopy = new(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            // Null when every row is marked; those paths are still removed but get no KeptCopy
            // entry.
            string keeper = group.Rows.FirstOrDefault(row => row.Remove is false)?.Item.Path;
            foreach (var copy in group.Rows.Where(row => row.Remove))
            {
                remove.Add(copy.Item.Path);
                if (keeper is not null)
                {
                    keptCopy[copy.Item.Path] = keeper;
                }
            }
        }

        return new DuplicateRemoval(remove, keptCopy);
    }

    // The listening history and the favourites star hang off the path, so they
    // move to the copy that stays. Returns the favourites that moved.
    public static List<string> CarryOver(DuplicateRemoval removal,
        IEnumerable<string> removed, IReadOnlyCollection<string> favorites)
    {
        // A working copy, so the caller's collection is never changed.
        var marked = new HashSet<string>(favorites, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> moved = new(StringComparer.OrdinalIgnoreCase);
        List<string> carried = new();
        foreach (string path in removed)
        {
            if (removal.KeptCopy.TryGetValue(path, out string keeper) is false)
            {
                continue;
            }

            moved[path] = keeper;
            TrackStats.Shared.MoveInto(path, keeper);
            // The keeper is added to marked, so two removed favourites sharing one keeper add it
            // to the result only once.
            if (marked.Contains(path) && marked.Contains(keeper) is false)
            {
                marked.Add(keeper);
                carried.Add(keeper);
            }
        }
        // Saved once after all moves; playlists are rewritten in a single pass over the map.
        TrackStats.Shared.Save();
        SavedPlaylists.ReplacePaths(moved);
        return carried;
    }

    public static string QualityText(LibraryItem item)
    {
        var parts = new List<string> { LibraryColumns.FormatOf(item) };
        if (item.Track is { Bitrate: > 0 } track)
        {
            parts.Add($"{track.Bitrate:N0} kbps");
        }
        if (item.Track is { SampleRate: > 0 } rated)
        {
            // 44100 gives "44.1 kHz", 48000 gives "48 kHz".
            parts.Add($"{rated.SampleRate / 1000.0:0.#} kHz");
        }
        // A path with no extension gives an empty format, which is left out.
        return string.Join("  ·  ", parts.Where(part => part.Length > 0));
    }

    static int FirstOf(int first, int second) => first != 0 ? first : second;

    /// <summary>
    /// Counts up to seven filled fields: four text tags and three non-zero numbers.
    /// </summary>
    static int TagsFilledIn(LibraryItem item)
    {
        var tags = item.Track.Tags;
        int count = 0;
        foreach (string text in new[] { item.Album, tags.AlbumArtist, tags.Genre, tags.Key })
        {
            count += text.Length > 0 ? 1 : 0;
        }
        foreach (uint number in new[] { tags.Year, tags.TrackNumber, tags.Bpm })
        {
            count += number != 0 ? 1 : 0;
        }
        return count;
    }

    // Lower case with the accents out and every run of punctuation reduced to a
    // single space, so "Artist_Name" and "Artist Name" end up the same string.
    static string Fold(string text)
    {
        var builder = new StringBuilder(text.Length);
        // FormD splits "é" into "e" plus a non-spacing mark; the mark is skipped without adding a
        // space.
        string decomposed = text.Normalize(NormalizationForm.FormD);
        for (int index = 0; index < decomposed.Length; index++)
        {
            char character = decomposed[index];
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(character)
                     is not UnicodeCategory.NonSpacingMark
                && builder.Length > 0 && builder[^1] != ' ')
            {
                builder.Append(' ');
            }
        }
        return builder.ToString().TrimEnd();
    }
}
