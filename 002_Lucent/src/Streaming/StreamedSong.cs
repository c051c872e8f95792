using System;
using Lucent.Playlist;

namespace Lucent.Streaming;

/// <summary>A streamed song the player is holding while Spotify plays it, and the check for when it has
/// ended.</summary>
public sealed class StreamedSong
{
    public StreamedSong(PlaylistEntry entry) {
        Entry = entry;
        Song = SongOf(entry.Track);
    }

    public PlaylistEntry Entry { get; }
    public RemoteTrack Song { get; }

    /// <summary>The song seen as a one-track list, for Play-later and Add-to-playlist.</summary>
    public RemoteList List => new(null, Song.Title, new[] { Song });

    private bool _started, _ended;
    private TimeSpan _furthest;

    /// <summary>True once Spotify's current track and position show that this song is over.
    /// Latches, and never fires before the song has been seen playing.</summary>
    public bool HasEnded(RemoteState? state) {
        if (_ended || state is null) return false;
        var heard = state.Track;
        bool same = heard is not null && Song.IsSameSong(heard);

        // Until the song is seen playing, nothing counts as ended, so a skipped or not yet started
        // song can't end early.
        if (!_started) { _started = same && state.IsPlaying; return false; }
        if (heard is null) return false;
        // Spotify moving to another track ends this song.
        if (!same) return _ended = true;

        // Prefers the duration Spotify reports, then the playlist's; with neither known it can't
        // end by position.
        var total = heard.Duration > TimeSpan.Zero ? heard.Duration : Song.Duration;
        if (total <= TimeSpan.Zero) return false;
        var here = state.PositionNow;
        if (state.IsPlaying) {
            // Tracks the furthest position heard while playing, for the stopped case below.
            _furthest = here > _furthest ? here : _furthest;
            // Ends 400 ms before the reported end.
            return _ended = total - here <= EndLead; // a little early, so nobody hears the padding
        }
        // Stopped and back at the start after getting within three seconds of the end counts as the end too.
        return _ended = here < TimeSpan.FromSeconds(1) && total - _furthest <= TimeSpan.FromSeconds(3);
    }

    /// <summary>A playlist track as a remote track; its id is the last part of its path.</summary>
    public static RemoteTrack SongOf(Track track) => new(
        Id: track.Path[(track.Path.LastIndexOf(':') + 1)..],
        Title: track.Title, Artist: track.Artist, Album: track.Album,
        Duration: track.Duration, Uri: null, ArtworkUrl: track.CoverUrl);

    /// <summary>The playlist track for a remote song, or null when its uri isn't a streamed path Lucent
    /// can hold.</summary>
    public static Track? TrackOf(RemoteTrack song) => song.Uri is { } uri && Track.IsStreamedPath(uri)
        ? Track.ForSpotify(uri, song.Title, song.Artist, song.Album, song.Duration, song.ListArtUrl) : null;

    /// <summary>Advanced this much before the end, so nobody hears the padding after the song.</summary>
    private static readonly TimeSpan EndLead = TimeSpan.FromMilliseconds(400);
}
