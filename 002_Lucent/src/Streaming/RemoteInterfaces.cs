using Lucent.Settings;

namespace Lucent.Streaming;

/// <summary>
/// Each interface below is one ability an app's remote can have, so a remote can offer only some of
/// them.
/// </summary>
public interface IRemoteDevices
{
    Task PlayHereAsync(CancellationToken cancel);
}

public interface IRemoteLinkPlayer
{
    /// <summary>
    /// Returns false when the link was not played.
    /// </summary>
    Task<bool> PlayLinkAsync(string link, string context, CancellationToken cancel);
}

public interface IRemoteLinks
{
    /// <summary>
    /// Builds a web link for a track without a network call.
    /// </summary>
    string WebLink(RemoteTrack track);
}

public interface IRemoteLists
{
    /// <summary>
    /// Fetches a list of tracks for the given state.
    /// </summary>
    Task<RemoteList> ListAsync(RemoteState state, CancellationToken cancel);
    Task PlayFromListAsync(RemoteList list, RemoteTrack track, CancellationToken cancel);
}

public interface IRemoteModes
{
    Task SetShuffleAsync(bool on, CancellationToken cancel);
    Task SetRepeatAsync(RepeatMode mode, CancellationToken cancel);
    /// <summary>
    /// Whether repeating the whole list makes sense for what is playing now; where it doesn't,
    /// repeat goes from off straight to one.
    /// </summary>
    bool RepeatsAll(RemoteState state) => true;
}

public interface IRemoteNotifier
{
    /// <summary>
    /// Raised when the remote app's state changes, with no details attached; read the state again.
    /// </summary>
    event EventHandler Changed;
}

public interface IRemoteOpener
{
    /// <summary>
    /// OpenAsync starts the app when IsOpen is false.
    /// </summary>
    bool IsOpen { get; }
    Task OpenAsync(CancellationToken cancel);
}

/// <summary>
/// The one ability every remote has: read what the app plays and press its buttons.
/// </summary>
public interface IRemotePlayer : IDisposable
{
    string Name { get; }
    /// <summary>
    /// Why the app's queue can't be listed, said in "Up next" instead; null when there is nothing
    /// to say.
    /// </summary>
    string? ListLimit => null;
    /// <summary>
    /// Why the app's playlists can't be added to from Lucent, said in the menu instead; null when
    /// there is nothing to say.
    /// </summary>
    string? PlaylistsLimit => null;
    /// <summary>
    /// Null when the app plays nothing it will tell of.
    /// </summary>
    Task<RemoteState?> ReadAsync(CancellationToken cancel);
    /// <summary>
    /// How long to wait before reading again when nothing asks sooner.
    /// </summary>
    TimeSpan ReadAgainAfter(RemoteState? state) => state?.IsPlaying == true ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(3);
    Task PlayAsync(CancellationToken cancel);
    Task PauseAsync(CancellationToken cancel);
    Task NextAsync(CancellationToken cancel);
    Task PreviousAsync(CancellationToken cancel);
    Task SeekAsync(TimeSpan position, CancellationToken cancel);
    /// <summary>
    /// The track's cover as picture bytes, or null when there is none.
    /// </summary>
    Task<byte[]?> ArtworkAsync(RemoteTrack track, CancellationToken cancel);
}

public interface IRemotePlaylistMaker
{
    Task<RemotePlaylist> MakePlaylistAsync(string name, CancellationToken cancel);
}

public interface IRemotePlaylists
{
    Task<IReadOnlyList<RemotePlaylist>> PlaylistsAsync(CancellationToken cancel);
    Task PlayPlaylistAsync(RemotePlaylist playlist, CancellationToken cancel);
    Task<RemoteList> SongsAsync(RemotePlaylist playlist, CancellationToken cancel);
    Task AddToPlaylistAsync(RemotePlaylist playlist, RemoteTrack track, CancellationToken cancel);
    /// <summary>
    /// Reports whether the track is already in the playlist, which is worth checking before an add.
    /// </summary>
    Task<bool> ContainsAsync(RemotePlaylist playlist, RemoteTrack track, CancellationToken cancel);
}

public interface IRemoteRating
{
    Task RateAsync(SongRating rating, CancellationToken cancel);
}

public interface IRemoteVolume
{
    /// <summary>
    /// Sets the volume of the remote app.
    /// </summary>
    Task SetVolumeAsync(double volume, CancellationToken cancel);
}
