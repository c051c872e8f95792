namespace Lucent.Library;

/// <summary>The orders remote playlists can be listed in, and how each one reads.</summary>
public static class RemotePlaylistSorts
{
    public static IReadOnlyList<RemotePlaylistSort> All { get; } = Enum.GetValues<RemotePlaylistSort>();

    /// <summary>
    /// Every value besides Name and MostSongs reads as the app's own order.
    /// </summary>
    public static string Label(RemotePlaylistSort sort) => sort switch
    {
        RemotePlaylistSort.Name => "Name",
        RemotePlaylistSort.MostSongs => "Most songs",
        _ => "App's order",
    };
}
