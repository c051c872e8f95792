using Lucent.Settings;

namespace Lucent.Streaming;

/// <summary>
/// A song as the remote knows it: a stable <paramref name="Id"/>, display
/// strings, and whatever links the provider indexed —
/// <paramref name="ArtworkUrl"/> is the full cover, <paramref name="ThumbnailUrl"/>
/// the square thumbnail the lists prefer, <paramref name="Uri"/> a provider handoff.
/// </summary>
public sealed record RemoteTrack(
    string Id,
    string Title,
    string Artist,
    string Album,
    TimeSpan Duration,
    string? ArtworkUrl = null,
    string? Uri        = null,
    string? ThumbnailUrl = null,
    DateTime? AddedAt  = null)
{
    /// <summary>
    /// Identity check: the same <see cref="Id"/>, else the same handoff
    /// <see cref="Uri"/>, else the same title (case-insensitive, trimmed) with a
    /// matching artist. A null <paramref name="other"/> is never the same song.
    /// </summary>
    public bool IsSameSong(RemoteTrack? other)
    {
        // A null other returns false before any member of it is read.
        if (other is null)
        {
            // Callers comparing against a missing current track get "not the same" rather than an
            // exception.
            return false;
        }

        // Matching runs from strongest to weakest evidence, so two rows with different ids still
        // match when the handoff link agrees or the trimmed title and artist agree. The Uri null
        // check stops two tracks with no link from matching on null alone.
        return Id == other.Id
            || (Uri is not null && Uri == other.Uri)
            || (string.Equals(Title.Trim(), other.Title.Trim(), StringComparison.OrdinalIgnoreCase)
                && SameArtist(Artist, other.Artist));
    }

    /// <summary>
    /// Two display strings name the same artist when either carries the
    /// other's name. An empty artist on either side counts as a match.
    /// </summary>
    static bool SameArtist(string a, string b) => a.Length == 0
        || b.Length == 0
        || a.Contains(b.Trim(), StringComparison.OrdinalIgnoreCase)
        || b.Contains(a.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The square artwork the lists show (thumbnail preferred over cover).</summary>
    public string? ListArtUrl => ThumbnailUrl ?? ArtworkUrl;

    /// <summary>The duration as text, empty when the remote knows none.</summary>
    public string DurationText => Duration > TimeSpan.Zero
        ? Playlist.TimeFormat.Format(Duration)
        : string.Empty;

    /// <summary>
    /// The album artist — distinct from <see cref="Artist"/> on a compilation.
    /// Empty when the remote did not say.
    /// </summary>
    public string AlbumArtist { get; init; } = string.Empty;

    /// <summary>
    /// The genres the library filed the song under, empty when the remote did
    /// not say.
    /// </summary>
    public string Genre { get; init; } = string.Empty;

    /// <summary>
    /// The release year, zero when the remote did not say.
    /// </summary>
    public uint Year { get; init; }

    /// <summary>
    /// The position on the release, zero when the remote did not say.
    /// </summary>
    public uint TrackNumber { get; init; }

    /// <summary>
    /// Which disc of a multi-disc release has this song, zero when the remote
    /// did not say.
    /// </summary>
    public uint Disc { get; init; }
}
