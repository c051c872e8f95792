/*
 * Builds a Takeout folder holding one playlist CSV, serves two of its three video IDs from a local
 * oEmbed stub, and checks that TakeoutReader names the playlist and keeps only the songs it could
 * look up.
 */
using Lucent.Import;
using Lucent.Stubs.Servers;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class ImportTakeoutTests
{
    /// <summary>A Takeout folder's YouTube Music playlists come in with each song looked up; a song that can't be found is left out.</summary>
    [Fact]
    public async Task TakeoutPlaylistsAreReadWithTheirSongsLookedUp()
    {
        using var server = new OEmbedServer { Videos = { ["abc"] = ("Song One", "Band - Topic"), ["def"] = ("Song Two", "Other") } };
        // The reader's static oEmbed address is pointed at the stub before ReadAsync runs.
        TakeoutReader.OEmbedAddress = new Uri(server.Address, "/oembed").ToString();
        var lists = Path.Combine(TestFiles.Folder("takeout"), "Takeout", "YouTube and YouTube Music", "playlists");
        Directory.CreateDirectory(lists);
        // The CSV has a header block with the playlist title, a blank line, then one row per
        // video; "gone" has no stub entry, so it is expected to be dropped.
        File.WriteAllLines(Path.Combine(lists, "Road trip-videos.csv"),
            ["Playlist Id,Title", "PL1,Road trip", "", "Video ID,Playlist Video Creation Timestamp", "abc,2024-01-01", "gone,2024-01-02", "def,2024-01-03"]);

        using var http = new HttpClient();
        // Two GetDirectoryName calls climb from the playlists folder to the one that holds
        // "Takeout".
        var library = await TakeoutReader.ReadAsync(Path.GetDirectoryName(Path.GetDirectoryName(lists))!, TakeoutReader.OEmbedLookup(http), CancellationToken.None);

        var playlist = Assert.Single(library.Playlists);
        Assert.Equal("Road trip", playlist.Name);
        // The stub's author "Band - Topic" is expected back as the artist "Band", in the CSV's
        // order.
        Assert.Equal([("Band", "Song One"), ("Other", "Song Two")], playlist.Tracks.Select(track => (track.Artist, track.Title)));
    }
}
