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
