using Lucent.Mac.Streaming;
using Lucent.Streaming;
using Lucent.Stubs.Servers;
using Xunit;

namespace Lucent.Tests.Streaming;

public class SongLinkTests
{
    /// <summary>A song playing in the Music app is shared by its page in Apple Music's catalogue, found by title and artist.</summary>
    [Fact]
    public async Task AMusicAppSongIsLinkedThroughTheCatalogue()
    {
        using var server = new ITunesServer();
        server.Songs.Add((1440857781, "Blurred", "Kiasmos", 1440857000));
        server.Songs.Add((1440857782, "Blurred", "Someone Else", 1440857001));
        using var http = new HttpClient(new LocalRoute(server.Address));
        using var music = new AppleMusicRemote();
        var track = new RemoteTrack("5A1B", "Blurred", "Kiasmos", "Blurred EP", TimeSpan.FromMinutes(6));

        string? link = await SongLinks.FindAsync(http, music, track);

        Assert.Equal("https://music.apple.com/us/album/1440857000?i=1440857781&app=music", link);
    }
}
