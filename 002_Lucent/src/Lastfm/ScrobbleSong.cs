using Lucent.Streaming;

namespace Lucent.Lastfm;

/// <summary>
/// A song as Last.fm is told about it, whether it plays from the library or from a
/// streaming service.
/// </summary>
public sealed record ScrobbleSong(
    string Artist,
    string Title,
    string Album = "",
    TimeSpan Duration = default,
    string AlbumArtist = "",
    bool ChosenByUser = true)
{
    /// <summary>
    /// Returns what to tell Last.fm about this track, or null when the track should not be
    /// scrobbled.
    /// </summary>
    /// <remarks>
    /// A YouTube track without an album is taken to be a video rather than a song. Its artist
    /// is often a channel rather than the performer, so it is not scrobbled. A YouTube track
    /// with an album is one the service reported as a song, and it is taken as it stands.
    /// </remarks>
    public static ScrobbleSong? FromApp(RemoteApp app, RemoteTrack track)
    {
        // An album of spaces alone counts as no album.
        if (app == RemoteApp.YouTube && track.Album.Trim().Length == 0)
            return null;

        // AlbumArtist is left empty and ChosenByUser keeps its default of true, so remote plays
        // are reported as chosen by the user.
        return new ScrobbleSong(track.Artist, track.Title, Album: track.Album, Duration: track.Duration);
    }

    /// <summary>
    /// Whether <paramref name="other"/> is the same song. The titles must match, ignoring case
    /// and surrounding spaces. One artist must also contain the other, ignoring case.
    /// </summary>
    public bool IsSameSong(ScrobbleSong other) =>
        string.Equals(Title.Trim(), other.Title.Trim(), StringComparison.OrdinalIgnoreCase)
        && (Artist.Contains(other.Artist.Trim(), StringComparison.OrdinalIgnoreCase)
            || other.Artist.Contains(Artist.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Describes what a remote player is playing, whether it is playing, and how far into the
/// song it is.
/// </summary>
public readonly record struct Listening(
    ScrobbleSong Song,
    bool IsPlaying,
    TimeSpan? Position);
