/*
 * Runs a Plex import against a local server started from plex.py and fed a JSON library. The
 * client signs in with a PIN and learns the server's name, and the import reads tracks and a
 * playlist, matches them to local files, copies play counts and ratings, and saves the playlist in
 * the server's order.
 */
using System.Text.Json;
using Lucent.Import;
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Stubs.Servers;
using Xunit;

namespace Lucent.Tests.Library;

[Collection("App data")]
public class PlexImportTests
{
    /// <summary>Signs in to the Plex stand-in, reads its music and playlist, and imports them onto the files here.</summary>
    [Fact]
    public async Task APlexLibraryIsSignedInToReadAndImported()
    {
        string music = TestFiles.Folder("plex");
        string atlas = TestFiles.Wav(Path.Combine(music, "Atlas.wav"));
        string saku = TestFiles.Wav(Path.Combine(music, "Saku.wav"));
        string library = Path.Combine(music, "library.json");
        // The third track's file does not exist here, so it is reported missing. Saku has zero
        // views and no rating, so only Atlas's stats are checked.
        File.WriteAllText(library, JsonSerializer.Serialize(new
        {
            tracks = new object[]
            {
                new { ratingKey = "1", title = "Atlas", artist = "Bicep", file = atlas, duration = 1000, viewCount = 9, userRating = 8 },
                new { ratingKey = "2", title = "Saku", artist = "Bicep", file = saku, duration = 1000, viewCount = 0, userRating = 0 },
                new { ratingKey = "3", title = "Gone", artist = "Nobody", file = "/srv/music/gone.flac", duration = 1000, viewCount = 1, userRating = 0 },
            },
            playlists = new[] { new { title = "Plex night", items = new[] { "2", "1" } } },
        }));
        // The library file's path is handed to the server, and address is where it listens.
        using var stub = StandIn.Start("plex/plex.py", out string address, library);
        try
        {
            // LocalRoute directs the client's requests to that address.
            using var plex = new PlexClient("lucent-test", new LocalRoute(new Uri(address)));
            var pin = await plex.StartSignInAsync(CancellationToken.None);
            Assert.Contains("code=STANDIN", pin.SignInUrl);
            // The server name is known only once this wait for the PIN has finished.
            await plex.WaitForSignInAsync(pin, CancellationToken.None);
            Assert.Equal("Stand-in", plex.ServerName);

            var result = await ImportRunner.RunAsync(cancel => plex.ReadLibraryAsync(null, cancel), [atlas, saku],
                Track.FromFile, new Progress<string>(), CancellationToken.None);

            Assert.Equal(ImportSource.Plex, result.Source);
            Assert.Equal((3, 2), (result.Songs, result.Found));
            Assert.Equal(["Nobody – Gone"], result.Missing);
            Assert.Equal(9, TrackStats.Shared.PlaysOf(atlas));
            // A userRating of 8 is stored as a rating of 4, half the value.
            Assert.Equal(4, TrackStats.Shared.RatingOf(atlas));
            // The playlist lists item 2 before 1, so Saku comes first.
            Assert.Equal([saku, atlas], SavedPlaylists.Read(Assert.Single(result.Playlists)).Select(song => song.Path));
        }
        finally
        {
            stub.Kill();
        }
    }
}
