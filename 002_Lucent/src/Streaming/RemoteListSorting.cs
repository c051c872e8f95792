// How a shared list is presented: the connector's order, or one of the read-only views.
using System.Collections.Generic;
using System.Linq;
using Lucent.Library;

namespace Lucent.Streaming;

public static class RemoteListSorting
{
    // A leading English "The", skipped when the sort is by title or artist - "The Beatles" is filed under B. Only a
    // whole word, so "Theoretical" stays where it is.
    // Leading sigils are skipped too, so that "…Hits From Paradise" sorts with the Hs and "*NSYNC" with the Ns.
    internal static string SortKey(string? text)
    {
        var trimmed = (text ?? "").TrimStart([' ', '.', '…', '"', '\'', '(', '[', '-', '#', '*']);
        // The length check keeps a bare "The " from becoming an empty key; "The" alone is shorter
        // and is left as it is.
        return trimmed.StartsWith("The ", System.StringComparison.OrdinalIgnoreCase) && trimmed.Length > 4
            ? trimmed[4..]
            : trimmed;
    }

    /// <summary>
    /// Case is ignored and the current culture decides the order of letters, so the order can
    /// differ between devices.
    /// </summary>
    static readonly System.StringComparer Comparer = System.StringComparer.CurrentCultureIgnoreCase;

    // What each order is named in the settings. "Playlist order" is the one the connector supplied, so it stays the
    // default.
    public static string Name(RemoteListOrder order) => order switch
    {
        RemoteListOrder.RecentlyAdded => "Recently added",
        RemoteListOrder.Title => "Title",
        RemoteListOrder.Artist => "Artist",
        _ => "Playlist order",
    };

    // Playlist order first; "Recently added" only where some track carries the moment it was added.
    public static IReadOnlyList<RemoteListOrder> OrdersFor(RemoteList list) => list.Tracks.Any(track => track.AddedAt is not null)
        ? [RemoteListOrder.Playlist, RemoteListOrder.RecentlyAdded, RemoteListOrder.Title, RemoteListOrder.Artist]
        : [RemoteListOrder.Playlist, RemoteListOrder.Title, RemoteListOrder.Artist];

    public static IReadOnlyList<RemoteTrack> Sort(IReadOnlyList<RemoteTrack> tracks, RemoteListOrder order) => order switch
    {
        RemoteListOrder.RecentlyAdded => [.. tracks.OrderByDescending(track => track.AddedAt ?? System.DateTime.MinValue)],
        RemoteListOrder.Title => [.. tracks.OrderBy(track => SortKey(track.Title), Comparer)],
        RemoteListOrder.Artist => [.. tracks.OrderBy(track => SortKey(track.Artist), Comparer)
            .ThenBy(track => SortKey(track.Album), Comparer)
            .ThenBy(track => SortKey(track.Title), Comparer)],
        _ => tracks,
    };
}
