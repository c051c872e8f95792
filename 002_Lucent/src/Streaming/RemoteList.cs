using Lucent.Settings;

namespace Lucent.Streaming;

/// <summary>
/// One slice of the remote's current context: an album, playlist, library
/// track list or the upcoming queue. <paramref name="FollowsSong"/> marks a
/// queue — a list that rewrites itself around the song rather than staying
/// put.
///
/// <para>
/// <paramref name="Total"/> and <paramref name="Rest"/> support paged
/// listings: a first page comes with the full song count and a reader for the
/// rest. Elsewhere Total is null and Rest absent. Rest is a delegate rather
/// than a URL, constructed where the client lives.
/// </para></summary>
public sealed record RemoteList(
    string Id,
    string Name,
    IReadOnlyList<RemoteTrack> Tracks,
    string? Note = null,
    bool FollowsSong = false,
    int? Total = null,
    Func<CancellationToken, Task<RemoteList>>? Rest = null)
{
    /// <summary>"Name  ·  12 songs" — or "12 of 300 songs" while more rows remain; just the name for an empty list with a note.</summary>
    public string CountText => Rest is not null && Total is { } t && t > Tracks.Count
        ? $"{Name}  ·  {Tracks.Count} of {Total} songs"
        : Tracks.Count == 0 && Note is not null
            ? Name
            : $"{Name}  ·  {Tracks.Count} {(Tracks.Count == 1 ? "song" : "songs")}";
}

/// <summary>
/// What the remote is playing right now. Snapshot semantics:
/// Track/IsPlaying/Position are the server's words at ReadAt;
/// <see cref="PositionNow"/> extrapolates while playing.
/// </summary>
public sealed record RemoteState(
    RemoteTrack? Track,
    bool IsPlaying,
    TimeSpan Position,
    DateTime ReadAt,
    string? ListId   = null,
    string? Device   = null,
    double? Volume   = null,
    bool IsElsewhere = false,
    bool? Shuffle    = null,
    RepeatMode? Repeat = null,
    SongRating? Rating = null)
{
    /// <summary>
    /// Position advanced by the time elapsed since the read, but only while
    /// playing (a paused remote's position is still true). Capped at the track
    /// duration when that is known.
    /// </summary>
    public TimeSpan PositionNow
    {
        // Each read recomputes from the clock, so two reads in a row can return different values;
        // a caller that needs one value for a whole frame should store it.
        get
        {
            // The elapsed time is DateTime.UtcNow minus ReadAt, so ReadAt must be a UTC stamp; a
            // local-time stamp would shift the estimate by the zone offset. A clock behind ReadAt
            // gives a position earlier than Position.
            var now = IsPlaying ? Position + (DateTime.UtcNow - ReadAt) : Position;
            // With a 3:00 track read at 2:50 and 15 seconds passed, the estimate is 3:05, so it is
            // held at 3:00. When the duration is zero or unknown, the estimate runs on uncapped.
            return Track is { Duration.Ticks: > 0 } track && now > track.Duration ? track.Duration : now;
        }
    }
}
