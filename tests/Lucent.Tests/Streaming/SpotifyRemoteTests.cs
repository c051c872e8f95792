using Lucent.Settings;
using Lucent.Streaming;
using Lucent.Stubs.Servers;
using Xunit;

namespace Lucent.Tests.Streaming;

public class SpotifyRemoteTests
{
    /// <summary>Signed in with the saved refresh token (and keeping the one Spotify hands back),
    /// the remote reads what plays, presses a button, and lists the account's playlists and a
    /// playlist's songs and what plays after the song, reading again at once after the press, and adds a song to
    /// the account's own playlist, where it is found then. Then its own check of how it keeps to Spotify's limits passes; that one
    /// leaves Spotify waited on for half a minute, so it comes after.</summary>
    [Fact]
    public async Task ReadsWhatPlaysPressesListsAndAddsToPlaylistsAndKeepsToTheLimits()
    {
        // The app's self-test mode, run by another test in this process, leaves the same wait behind.
        if (SpotifyWait.IsWaiting) await Task.Delay(SpotifyWait.Left + TimeSpan.FromSeconds(1));
        var yourId = Environment.GetEnvironmentVariable("LUCENT_SPOTIFY_CLIENT_ID");
        Environment.SetEnvironmentVariable("LUCENT_SPOTIFY_CLIENT_ID", "test-client");
        try
        {
            using var server = new SpotifyServer("refresh");
            using var http = new HttpClient(new LocalRoute(server.Address));
            string? saved = null;
            using var spotify = new SpotifyRemote(http, "refresh", token => saved = token);

            var state = await spotify.ReadAsync(CancellationToken.None);
            await spotify.NextAsync(CancellationToken.None);
            // A press has what plays read again at once, not the answer read before it.
            var next = await spotify.ReadAsync(CancellationToken.None);
            var upNext = await spotify.ListAsync(next!, CancellationToken.None);
            var playlists = await spotify.PlaylistsAsync(CancellationToken.None);
            var songs = await spotify.SongsAsync(playlists[1], CancellationToken.None);
            await spotify.AddToPlaylistAsync(playlists[1], next!.Track!, CancellationToken.None);
            bool added = await spotify.ContainsAsync(playlists[1], next.Track!, CancellationToken.None);

            Assert.Equal(("Roygbiv", "Boards of Canada", true, RepeatMode.All, "Desk"),
                (state!.Track!.Title, state.Track.Artist, state.IsPlaying, state.Repeat, state.Device));
            Assert.Equal(TimeSpan.FromSeconds(30), state.Position);
            Assert.Equal("Turquoise Hexagon Sun", next!.Track!.Title);
            Assert.Equal(["Roygbiv"], upNext.Tracks.Select(track => track.Title));
            Assert.Equal("refresh-renewed", saved);
            Assert.Equal(["POST /v1/me/player/next"], server.Commands);
            Assert.Equal(["Liked Songs", "Mine", "Theirs"], playlists.Select(playlist => playlist.Name));
            Assert.Equal((true, false, "Someone"), (playlists[1].CanAdd, playlists[2].CanAdd, playlists[2].Owner));
            Assert.Equal(new DateTime(2026, 10, 1, 12, 0, 0, DateTimeKind.Utc), songs.Tracks.Single().AddedAt);
            Assert.True(added);

            SelfTestRun.Passes(SpotifyLimitSelfTest.Run);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LUCENT_SPOTIFY_CLIENT_ID", yourId);
        }
    }
}
