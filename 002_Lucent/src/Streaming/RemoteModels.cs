namespace Lucent.Streaming;

/// <summary>
/// None is zero, so an unset app means no remote app.
/// </summary>
public enum RemoteApp { None, Spotify, AppleMusic, YouTube, Tidal, SoundCloud, Pandora }

public enum RemoteListOrder { Playlist, RecentlyAdded, Title, Artist }

/// <summary>
/// None clears a rating; Up and Down set one.
/// </summary>
public enum SongRating { None, Up, Down }

/// <summary>
/// A playlist in the remote app. <paramref name="Songs"/> is null where the app doesn't count them,
/// as for the liked songs; <paramref name="Owner"/> is null for the person's own playlists and names
/// whoever made one they follow. <paramref name="CanAdd"/> says whether songs can be added to it.
/// </summary>
public sealed record RemotePlaylist(string Uri, string Name, int? Songs, string? Owner, bool CanAdd)
{
    /// <summary>The liked songs: the person's own list with no count of its own.</summary>
    public bool IsLiked => Songs is null && Owner is null;
}

/// <summary>
/// Something that went wrong with a remote app, in words for the person.
/// </summary>
public sealed class RemoteProblem(string message, Exception? inner = null) : Exception(message, inner);
