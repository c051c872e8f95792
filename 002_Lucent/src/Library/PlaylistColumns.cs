using System.Globalization;
using Lucent.Streaming;

namespace Lucent.Library;

/// <summary>
/// The columns a remote playlist's songs show, how each one looks in the list and how the songs sort by it.
/// Order is the first column, the playlist's own order as its provider lists it; reversing it flips that order
/// rather than re-sorting. Order shows the position's 1 based number.
/// </summary>
public static class PlaylistColumns
{
    private const double OrderWidth = 52;

    /// <summary>
    /// Follows the enum's declaration order, so Order comes first only when it is declared first.
    /// </summary>
    public static IReadOnlyList<PlaylistColumn> All { get; } = Enum.GetValues<PlaylistColumn>();

    /// <summary>The columns a user can choose to show or hide; Title and Length are always shown.</summary>
    public static IReadOnlyList<PlaylistColumn> Choosable { get; } = All.Where(column => column is not (PlaylistColumn.Title or PlaylistColumn.Length)).ToList();

    /// <summary>
    /// The columns on offer for a playlist: order and title always, the rest only when some song has a value for them.
    /// </summary>
    public static IReadOnlyList<PlaylistColumn> For(RemoteList list)
        => All.Where(column => column is PlaylistColumn.Order or PlaylistColumn.Title || list.Tracks.Any(track => SortValue(column, track, 0) != null))
            .ToList();

    public static string Label(PlaylistColumn column) => column == PlaylistColumn.Order ? "Playlist order" : LibraryColumns.Label(Same(column));

    /// <summary>The column's header text.</summary>
    public static string Heading(PlaylistColumn column) => column == PlaylistColumn.Order ? "#" : LibraryColumns.Heading(Same(column));

    /// <summary>
    /// Order keeps its own width under its name; the others take the library column's width.
    /// </summary>
    public static double Width(PlaylistColumn column) => column == PlaylistColumn.Order ? ColumnWidths.Of(column.ToString(), OrderWidth) : LibraryColumns.Width(Same(column));

    /// <summary>How the column is sized in the table.</summary>
    public static ColumnSize Size(PlaylistColumn column) => column == PlaylistColumn.Order ? ColumnWidths.Size(column.ToString(), OrderWidth) : LibraryColumns.Size(Same(column));

    /// <summary>
    /// Order's numbers line up on the right like the library's numeric columns.
    /// </summary>
    public static bool AlignRight(PlaylistColumn column) => column == PlaylistColumn.Order || LibraryColumns.AlignRight(Same(column));

    /// <summary>Added puts what is new first; the rest start A to Z.</summary>
    public static bool DescendingFirst(PlaylistColumn column) => column == PlaylistColumn.Added;

    /// <summary>How a column reads in the sort menus, with its direction's arrow or word. Order reads its playlist's own direction.</summary>
    public static string SortLabel(PlaylistColumn column, bool descending)
        => column == PlaylistColumn.Order ? descending ? "Playlist order, reversed" : Label(column)
            : Label(column) + " " + (descending ? "▼" : "▲");

    /// <summary>The library's column of the same name.</summary>
    private static LibraryColumn Same(PlaylistColumn column)
        => Enum.Parse<LibraryColumn>(column.ToString());

    /// <summary>
    /// One cell for each shown column, in the order they are shown.
    /// </summary>
    public static IReadOnlyList<LibraryCell> Cells(IReadOnlyList<PlaylistColumn> shown, RemoteTrack track, int order)
        => shown.Select(column => new LibraryCell(Text(column, track, order), Size(column), AlignRight(column))).ToList();

    public static string Text(PlaylistColumn column, RemoteTrack track, int order) => column switch
    {
        PlaylistColumn.Order => (order + 1).ToString("N0", CultureInfo.CurrentCulture),
        PlaylistColumn.Title => track.Title,
        PlaylistColumn.Artist => track.Artist,
        PlaylistColumn.Album => track.Album,
        PlaylistColumn.AlbumArtist => track.AlbumArtist,
        PlaylistColumn.Genre => track.Genre,
        PlaylistColumn.Year => Number(track.Year),
        PlaylistColumn.Track => Number(track.TrackNumber),
        PlaylistColumn.Disc => Number(track.Disc),
        PlaylistColumn.Added => track.AddedAt is { } added ? added.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) : string.Empty,
        _ => track.DurationText,
    };

    /// <summary>The playlist's songs in the column's order; Order is the list's own, reversed instead of re-sorted.</summary>
    public static IReadOnlyList<(RemoteTrack Track, int Order)> Sort(IReadOnlyList<RemoteTrack> tracks, PlaylistColumn column, bool descending)
    {
        // Each song is paired with its zero based place on the playlist before sorting, so a
        // sorted row still knows its own number for the Order column.
        var songs = tracks.Select((track, order) => (track, order)).ToList();
        if (column == PlaylistColumn.Order)
        {
            // Order is never re-sorted: descending just flips the list, so for four songs the
            // places run 3, 2, 1, 0.
            if (descending) songs.Reverse();
            return songs;
        }

        // Songs with no value in the column are split off first, so they stay at the end whichever
        // way the column runs; only the present values are flipped.
        var sorted = songs.OrderBy(entry => SortValue(column, entry.track, entry.order) == null)
            .ThenBy(entry => SortValue(column, entry.track, entry.order), new Flipped(descending));

        // Ties among artists, albums and years fall back to the album's name, then disc and place on it.
        if (column is PlaylistColumn.Artist or PlaylistColumn.Album or PlaylistColumn.AlbumArtist or PlaylistColumn.Year)
        {
            // These tie-breaks always run ascending, whichever direction the column itself was
            // chosen in.
            sorted = sorted
                .ThenBy(entry => RemoteListSorting.SortKey(entry.track.Album), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(entry => entry.track.Disc)
                .ThenBy(entry => entry.track.TrackNumber);
        }

        // Enumerable ordering is stable, so songs equal on every key keep their playlist order.
        return sorted.ToList();
    }

    /// <summary>A song's value in a column for ordering: its position on the playlist, its folded text, its date or its number.</summary>
    private static IComparable? SortValue(PlaylistColumn column, RemoteTrack track, int order) => column switch
    {
        PlaylistColumn.Order => order,
        PlaylistColumn.Year => NumberOrNull(track.Year),
        PlaylistColumn.Track => NumberOrNull(track.TrackNumber),
        PlaylistColumn.Disc => NumberOrNull(track.Disc),
        PlaylistColumn.Added => track.AddedAt,
        PlaylistColumn.Length => track.Duration > TimeSpan.Zero ? track.Duration : null,
        _ => Text(column, track, order) is { Length: > 0 } text ? RemoteListSorting.SortKey(text) : null,
    };

    /// <summary>
    /// A zero year, track or disc shows as blank, not as 0.
    /// </summary>
    private static string Number(uint value) => value == 0 ? string.Empty : value.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Zero counts as no value, so an untagged number sorts last and leaves the column off the
    /// playlist's offer.
    /// </summary>
    private static IComparable? NumberOrNull(uint value) => value == 0 ? null : value;

    /// <summary>
    /// Compares values in either direction. A missing value sorts after a present one, and strings compare
    /// ignoring case in the current culture.
    /// </summary>
    private sealed class Flipped(bool descending) : IComparer<IComparable?>
    {
        public int Compare(IComparable? a, IComparable? b)
        {
            // Nulls compare as false before true, so a present value ranks first; Sort already
            // moves the missing ones to the end.
            int cmp = a is null || b is null ? (a is null).CompareTo(b is null)
                : a is string left && b is string right ? string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase)
                : a.CompareTo(b);
            // The sign flip covers every kind of value alike, strings, dates, numbers and
            // durations.
            return descending ? -cmp : cmp;
        }
    }
}
