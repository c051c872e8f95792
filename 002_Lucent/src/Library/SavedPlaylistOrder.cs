using System.Collections;
using Lucent.Settings;

namespace Lucent.Library;

/// <summary>
/// Which order saved playlists are listed in: each playlist keeps its place, and its songs are sorted within it
/// by the chosen column. Rows are tied to their playlist by <see cref="LibraryItem.Heading"/>.
/// </summary>
public static class SavedPlaylistOrder
{
    /// <summary>A comparer that keeps each playlist's place and sorts its songs by the column.</summary>
    public static IComparer Comparer(IReadOnlyList<LibraryItem> items, LibraryColumn column, bool descending) => new Order(items, column, descending);

    /// <summary>
    /// The header's sort after a click: the first click sorts in the column's first direction, clicking again
    /// reverses it, and the third click clears it back to the playlists' own order.
    /// </summary>
    public static (LibraryColumn? Sorted, bool Descending) Next(LibraryColumn? sorted, bool descending, LibraryColumn clicked)
    {
        bool first = LibraryColumns.DescendingFirst(clicked);
        // Clicking a different column always starts it in that column's own first direction.
        if (sorted != clicked) return (clicked, first);
        // Only the second direction was showing, so this click clears the sort.
        if (descending != first) return (null, false);
        return (clicked, !first);
    }

    /// <summary>Whether sorting by the column needs the saved songs' play statistics.</summary>
    public static bool NeedsStats(LibraryColumn? column) => column is LibraryColumn.Plays or LibraryColumn.Rating or LibraryColumn.LastPlayed;

    private sealed class Order : IComparer
    {
        private readonly Dictionary<LibraryItem, int> _place = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<string, int> _playlistPlace = new(StringComparer.Ordinal);
        private readonly LibraryColumn _column;
        private readonly bool _descending;

        public Order(IReadOnlyList<LibraryItem> items, LibraryColumn column, bool descending)
        {
            _column = column;
            _descending = descending;
            for (int i = 0; i < items.Count; i++)
            {
                _place[items[i]] = i;
                // TryAdd keeps the first row seen, so a playlist's place is where its first row
                // stood.
                _playlistPlace.TryAdd(items[i].Heading, i);
            }
        }

        public int Compare(object? x, object? y)
        {
            var a = (LibraryItem)x!;
            var b = (LibraryItem)y!;
            // Rows of different playlists never mix; the column only orders rows within one
            // playlist.
            int cmp = PlaylistPlace(a).CompareTo(PlaylistPlace(b));
            // Placeholders and remote playlist rows keep their listed place rather than being
            // sorted like songs.
            if (cmp == 0 && IsSong(a) && IsSong(b)) cmp = LibraryColumns.Compare(_column, a, b, _descending);
            // Falling back on the listed place keeps the sort stable when List.Sort, which is not
            // stable, finds a tie.
            return cmp != 0 ? cmp : Place(a).CompareTo(Place(b));
        }

        /// <summary>
        /// Rows under a heading that was not in the list given go after all known playlists.
        /// </summary>
        private int PlaylistPlace(LibraryItem item) => _playlistPlace.TryGetValue(item.Heading, out var p) ? p : int.MaxValue;

        /// <summary>Unknowns go last.</summary>
        private int Place(LibraryItem item) => _place.TryGetValue(item, out var i) ? i : int.MaxValue;

        /// <summary>A row that is neither a placeholder nor a remote playlist.</summary>
        private static bool IsSong(LibraryItem item) => !item.IsPlaceholder && item.RemotePlaylist is null;
    }
}
