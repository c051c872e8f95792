namespace Lucent.Mac.Library;

/// <summary>What the headings of the library's playlist view stand for.</summary>
public static class LibraryFolders
{
    /// <summary>
    /// A heading that isn't one of the saved playlists: every row under it is another app's
    /// playlist, so it can be played but not renamed, deleted or added to.
    /// </summary>
    public static bool IsUnlisted(FolderHeading heading) =>
        heading.Items.Count > 0 && heading.Items.All(item => item.RemotePlaylist is not null);
}
