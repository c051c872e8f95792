using Lucent.Playlist;

namespace Lucent.Mac.Library;

/// <summary>What the headings of the library's playlist view stand for.</summary>
public static class LibraryFolders
{
    /// <summary>
    /// A heading that isn't one of the saved playlists, such as another app's playlists: it can be
    /// played but not renamed, deleted or added to.
    /// </summary>
    public static bool IsUnlisted(FolderHeading heading) => !SavedPlaylists.Exists(heading.Name);
}
