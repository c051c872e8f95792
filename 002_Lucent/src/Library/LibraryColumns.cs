using System.IO;
using Lucent.Playlist;

namespace Lucent.Library;

public static class LibraryColumns
{
    public static IReadOnlyList<LibraryColumn> All { get; } = Enum.GetValues<LibraryColumn>();

    /// <summary>
    /// Title and Length are always shown, so they are left out of the list the user can toggle.
    /// </summary>
    public static IReadOnlyList<LibraryColumn> Choosable { get; } = All
        .Where(column => column is not (LibraryColumn.Title or LibraryColumn.Length)).ToList();

    // The full name, as the menus show it.
    public static string Label(LibraryColumn column) => column switch
    {
        LibraryColumn.AlbumArtist => "Album artist",
        LibraryColumn.Track => "Track",
        LibraryColumn.Bpm => "BPM",
        LibraryColumn.SampleRate => "Sample rate",
        LibraryColumn.LastPlayed => "Last played",
        LibraryColumn.Added => "Date added",
        LibraryColumn.FileName => "File name",
        _ => column.ToString(),
    };

    // Shorter text for the column headers, falling back to the full name.
    public static string Heading(LibraryColumn column) => column switch
    {
        LibraryColumn.AlbumArtist => "Album artist",
        LibraryColumn.Track => "#",
        LibraryColumn.SampleRate => "Rate",
        LibraryColumn.LastPlayed => "Played",
        LibraryColumn.Added => "Added",
        LibraryColumn.FileName => "File",
        _ => Label(column),
    };

    // Stored widths are keyed by the member's name.
    public static double Width(LibraryColumn column) => ColumnWidths.Of(column.ToString(), StandardWidth(column));

    /// <summary>
    /// Uses the same name key and default as Width, so both read one stored entry.
    /// </summary>
    public static ColumnSize Size(LibraryColumn column) => ColumnWidths.Size(column.ToString(), StandardWidth(column));

    public static double StandardWidth(LibraryColumn column) => column switch
    {
        LibraryColumn.Artist or LibraryColumn.AlbumArtist or LibraryColumn.Composer => 126,
        LibraryColumn.Album => 136,
        LibraryColumn.Genre => 102,
        LibraryColumn.Year or LibraryColumn.Bpm => 60,
        LibraryColumn.Track or LibraryColumn.Disc => 52,
        LibraryColumn.Key => 56,
        LibraryColumn.Bitrate => 80,
        LibraryColumn.SampleRate => 76,
        LibraryColumn.Format => 70,
        LibraryColumn.Rating => 76,
        LibraryColumn.Plays => 64,
        LibraryColumn.LastPlayed or LibraryColumn.Added => 86,
        _ => 156,
    };

    // The columns whose first click should show the largest or latest value first.
    // Everything else sorts ascending on the first click.
    public static bool DescendingFirst(LibraryColumn column) => column is LibraryColumn.Rating
        or LibraryColumn.Plays or LibraryColumn.LastPlayed or LibraryColumn.Added;

    public static string SortLabel(LibraryColumn column, bool descending)
        => Label(column) + " " + (descending ? "▼" : "▲");

    /// <summary>
    /// Numbers and dates are right-aligned so their digits line up.
    /// </summary>
    public static bool AlignRight(LibraryColumn column) => column is LibraryColumn.Year or LibraryColumn.Track
        or LibraryColumn.Disc or LibraryColumn.Bpm or LibraryColumn.Length or LibraryColumn.Bitrate
        or LibraryColumn.SampleRate or LibraryColumn.Plays or LibraryColumn.LastPlayed
        or LibraryColumn.Added;

    public static string Text(LibraryColumn column, LibraryItem item)
    {
        // TrackTagValues.None lets a missing track read as all tags unset instead of throwing.
        TrackTagValues tags = item.Track?.Tags ?? TrackTagValues.None;
        return column switch
        {
            LibraryColumn.Title => item.Title,
            LibraryColumn.Artist => item.Artist,
            LibraryColumn.Album => item.Album,
            LibraryColumn.AlbumArtist => tags.AlbumArtist,
            LibraryColumn.Genre => tags.Genre,
            LibraryColumn.Year => Number(tags.Year),
            LibraryColumn.Track => Number(tags.TrackNumber),
            LibraryColumn.Disc => Number(tags.Disc),
            LibraryColumn.Composer => tags.Composer,
            LibraryColumn.Bpm => Number(tags.Bpm),
            LibraryColumn.Key => tags.Key,
            LibraryColumn.Length => item.DurationText,
            LibraryColumn.Bitrate => item.Track is { Bitrate: > 0 } track ? $"{track.Bitrate} kbps" : string.Empty,
            LibraryColumn.SampleRate => item.Track is { SampleRate: > 0 } track ? $"{track.SampleRate / 1000.0:0.#} kHz" : string.Empty,
            LibraryColumn.Format => FormatOf(item),
            LibraryColumn.Rating => TrackStats.Stars(item.Rating),
            LibraryColumn.Plays => item.Plays > 0 ? item.Plays.ToString("N0") : string.Empty,
            LibraryColumn.LastPlayed => item.LastPlayed?.ToLocalTime().ToString("d")
                ?? string.Empty,
            LibraryColumn.Added => item.Added == DateTime.MinValue ? string.Empty : item.Added.ToString("d"),
            LibraryColumn.FileName => item.FileName,
            _ => tags.Comment,
        };
    }

    // Separate from Text because sorting a column of strings puts "256" ahead of
    // "64", and sorting dates by their written form reorders them by day of month.
    public static int Compare(LibraryColumn column, LibraryItem a, LibraryItem b, bool descending)
    {
        IComparable left = SortValue(column, a), right = SortValue(column, b);
        bool leftMissing = left is null, rightMissing = right is null;
        // Empty always goes last, whatever the direction of the click. Otherwise
        // "sort by Rating" opens on a wall of unrated tracks.
        if (leftMissing || rightMissing)
        {
            // false sorts before true, so the missing side goes after; this runs before the
            // descending flip so it is not reversed.
            return leftMissing.CompareTo(rightMissing);
        }
        int comparison = left is string text
            ? string.Compare(text, right as string, StringComparison.CurrentCultureIgnoreCase)
            : left.CompareTo(right);
        // Negating is valid here because CompareTo results are never int.MinValue in practice for
        // these types.
        return descending ? -comparison : comparison;
    }

    // Missing is null rather than zero or an empty string, so that one rule can
    // push it to the bottom in either direction instead of at the top.
    static IComparable SortValue(LibraryColumn column, LibraryItem item)
    {
        Track track = item.Track;
        TrackTagValues tags = track?.Tags ?? TrackTagValues.None;
        return column switch
        {
            LibraryColumn.Year => NumberOrNull(tags.Year),
            LibraryColumn.Track => NumberOrNull(tags.TrackNumber),
            LibraryColumn.Disc => NumberOrNull(tags.Disc),
            LibraryColumn.Bpm => NumberOrNull(tags.Bpm),
            LibraryColumn.Length => track is { Duration.Ticks: > 0 } ? track.Duration : null,
            LibraryColumn.Bitrate => track is { Bitrate: > 0 } ? track.Bitrate : null,
            LibraryColumn.SampleRate => track is { SampleRate: > 0 } ? track.SampleRate : null,
            LibraryColumn.Rating => item.Rating > 0 ? item.Rating : null,
            LibraryColumn.Plays => item.Plays > 0 ? item.Plays : null,
            LibraryColumn.LastPlayed => item.LastPlayed,
            LibraryColumn.Added => item.Added == DateTime.MinValue ? null : item.Added,
            _ => Text(column, item) is { Length: > 0 } text ? text : null,
        };
    }

    // Blank reads as an unset tag rather than the number zero.
    static string Number(uint value) => value > 0 ? value.ToString() : string.Empty;

    /// <summary>
    /// Boxed as uint, so two sides of one column always compare with the same type.
    /// </summary>
    static IComparable NumberOrNull(uint value) => value > 0 ? value : null;

    // The columns the library currently shows.
    public static IReadOnlyList<LibraryColumn> Shown { get; set; } = Array.Empty<LibraryColumn>();

    // What the shown columns add up to.
    public static double ShownWidth => Shown.Sum(Width);

    /// <summary>
    /// Yields an empty string for a path without an extension; QualityText drops that part.
    /// </summary>
    public static string FormatOf(LibraryItem item) => Path.GetExtension(item.Path).TrimStart('.').ToUpperInvariant();
}
