/*
 * Serves made-up NTS schedules and a Radio Paradise song from LiveShowsServer. LiveShows reads
 * them over an HttpClient routed to that server, and the test checks the show on air, what follows
 * it, and the song.
 */
using Lucent.Radio;
using Lucent.Stubs.Servers;
using Xunit;

namespace Lucent.Tests.Radio;

public class LiveShowsTests
{
    /// <summary>An NTS channel's show on air with its picture, and the shows after it on the
    /// schedule; a Radio Paradise mix's song.</summary>
    [Fact]
    public async Task StationsSayTheirShowOrSongAndWhatComesNext()
    {
        var now = DateTimeOffset.UtcNow;
        using var server = new LiveShowsServer();
        // Morning Mix began thirty minutes ago, so it is the show on air; the other two start
        // later.
        server.Nts["1"] = [("Morning Mix", now.AddMinutes(-30)), ("Afternoon Talk", now.AddMinutes(90)), ("Evening Set", now.AddMinutes(210))];
        // Channel 2's show must not leak into nts:1's results.
        server.Nts["2"] = [("Elsewhere", now)];
        server.Paradise[1] = ("Some Band", "A Mellow Song");
        using var http = new HttpClient(new LocalRoute(server.Address));
        var shows = new LiveShows(http);
        var nts = FeaturedStations.Stations.First(station => station.Id == "nts:1");
        var mellow = FeaturedStations.Stations.First(station => station.Id == "radioparadise:mellow");

        var show = await shows.NowAsync(nts, CancellationToken.None);
        var song = await shows.NowAsync(mellow, CancellationToken.None);

        // A show comes with its picture and IsSong false.
        Assert.Equal(new LiveShow("Morning Mix", "https://media.nts.live/0.jpg", false), show);
        // Upcoming lists the show on air first, then the later ones in schedule order.
        Assert.Equal(["Morning Mix", "Afternoon Talk", "Evening Set"], shows.Upcoming(nts).Select(each => each.Title));
        // Artist and title are joined with " - ", and IsSong is true.
        Assert.Equal(("Some Band - A Mellow Song", true), (song!.Title, song.IsSong));
        Assert.True(RadioGuide.IsLiveDj(nts) && !RadioGuide.IsLiveDj(mellow));
    }
}
