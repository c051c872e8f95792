/*
 * Runs self-checks for Spotify songs in playlists and returns how many failed. The checks cover
 * three things: saving a song to a playlist and reading it back, rejecting file paths as streamed
 * songs, and turning Spotify's current track into a playlist track. They also check that
 * StreamedSong.HasEnded reports a song's end once, across several sequences of playback states.
 * Each failed Check logs one "::error::" line and adds one to the count. An exception stops the
 * remaining checks and counts as a single failure.
 */
using System.Text;
using Lucent.Playlist;

namespace Lucent.Streaming;

public static class StreamedSongSelfTest
{
    public static int Run(Action<string> log)
    {
        int failures = 0;
        DateTime now;
        // Closes over failures, so every failed condition raises the count that Run returns.
        void Check(string what, bool condition, string got)
        {
            if (!condition)
            {
                log($"::error::Spotify songs in playlists: {what}: got {got}.");
                failures++;
            }
        }
        // Every state carries the same Measured time, so only Position and IsPlaying differ between
        // the states fed to HasEnded.
        RemoteState State(RemoteTrack track, bool playing, double seconds) =>
            new(
                Track: track,
                IsPlaying: playing,
                Position: TimeSpan.FromSeconds(seconds),
                ReadAt: now,
                ListId: null,
                Device: null,
                Volume: null,
                IsElsewhere: false,
                Shuffle: null,
                Repeat: null,
                null);

        try
        {
            Track track = Track.ForSpotify(
                "spotify:track:4uLU6hMCjMI75M1A2tKUQC",
                "Never Gonna - Give You Up", "Rick Astley",
                "Whenever You Need Somebody", TimeSpan.FromSeconds(213),
                "https://i.scdn.co/image/small");

            // Save to Playlist writes the entry; reading the lines back gives the same song.
            StringBuilder lines = new();
            SavedPlaylists.AppendEntry(lines, track);
            EntryNotes notes = new();
            Track? restored = null;
            // Lines starting with '#' are passed to notes.Take before the song line. Only the
            // result from the last non-'#' line is kept as restored.
            foreach (string line in lines.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith('#')) notes.Take(line);
                else restored = notes.Song(line);
            }
            Check("read back",
                restored is { IsStreamed: true, Title: "Never Gonna - Give You Up", Artist: "Rick Astley",
                    Album: "Whenever You Need Somebody", Duration.TotalSeconds: 213 }
                    && restored.CoverUrl == track.CoverUrl && restored.Path == track.Path,
                restored is null ? "nothing" : $"{restored.Path} | {restored.Title} | {restored.Artist} | {restored.Album} | {restored.Duration} | {restored.CoverUrl}");

            // A file isn't one.
            Check("a file isn't a Spotify song",
                new EntryNotes().Song(@"C:\Music\Song.mp3") is null && !Track.IsStreamedPath("/Users/me/Music/a.flac"),
                "a Spotify song");

            // What Spotify is playing now becomes a song for the playlist.
            RemoteTrack remote = new("4uLU6hMCjMI75M1A2tKUQC", "Song", "Artist", "Album",
                TimeSpan.FromMinutes(3), null, "spotify:track:4uLU6hMCjMI75M1A2tKUQC");
            // Also checks that a remote track without a Uri gives null instead of a track.
            Check("Spotify song to track",
                StreamedSong.TrackOf(remote) is { } t && t.IsStreamed && StreamedSong.TrackOf(remote with { Uri = null }) is null,
                "wrong");

            // The song ended only once, near its end, and not just because it paused.
            PlaylistEntry entry = new(Track.ForSpotify("spotify:track:abc", "Ours", "Band", "", TimeSpan.FromMinutes(3)));
            // The State helper reads now, so now has to be assigned here before State is first
            // called.
            now = DateTime.UtcNow;
            RemoteTrack ours = new("abc", "Ours", "Band", "", TimeSpan.FromMinutes(3), null, "spotify:track:abc");
            RemoteTrack theirs = new("xyz", "Before", "Someone", "", TimeSpan.FromMinutes(4));

            // These five checks share one StreamedSong, so their order matters. The song lasts 180
            // seconds, so 179.8 counts as near its end. At 179.9 the same instance must not report
            // a second end.
            StreamedSong song = new(entry);
            // Another song still playing before ours has been seen does not count as an end.
            Check("old song still named", !song.HasEnded(State(theirs, true, 100)), "ended");
            Check("starts", !song.HasEnded(State(ours, true, 1)), "ended");
            Check("paused midway", !song.HasEnded(State(ours, false, 60)), "ended");
            Check("near its end", song.HasEnded(State(ours, true, 179.8)), "not ended");
            Check("only once", !song.HasEnded(State(ours, true, 179.9)), "ended twice");

            // Skipped on to another song first.
            song = new(entry);
            // Ours must be seen playing first. After that, a switch to a different track counts as
            // its end.
            song.HasEnded(State(ours, true, 5));
            Check("Spotify moved on", song.HasEnded(State(theirs, true, 2)), "not ended");

            // Stopped outright: back at its start, paused.
            song = new(entry);
            song.HasEnded(State(ours, true, 5));
            // Playing reaches 178.5 of 180 seconds. The later paused state at 0 is then taken as
            // an outright stop.
            song.HasEnded(State(ours, true, 178.5));
            Check("stopped back at its start", song.HasEnded(State(ours, false, 0)), "not ended");

            // Rewound by hand while paused early: nothing to count.
            song = new(entry);
            song.HasEnded(State(ours, true, 5));
            // Only 5 seconds had played before the pause at 0, so no end is reported.
            Check("rewound and paused early on", !song.HasEnded(State(ours, false, 0)), "ended");
        }
        catch (Exception e)
        {
            // Logs the exception's type name and message.
            log("::error::Spotify songs in playlists: " + e.GetType().Name + ": " + e.Message);
            failures++;
        }
        return failures;
    }
}
