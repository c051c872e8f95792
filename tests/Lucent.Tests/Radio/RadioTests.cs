using System.Diagnostics;
using System.Net;
using Lucent.Radio;
using Lucent.Stubs.Servers;
using Lucent.Tests.Audio;
using Xunit;

namespace Lucent.Tests.Radio;

public sealed class RadioTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("lucent-radio-").FullName;

    /// <summary>The titles the stand-in station names, one after another.</summary>
    internal static readonly string[] Songs = ["First Band - Opening", "Second Band - Middle", "Third Band - Closing"];

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>Six seconds of tone as MP3, made in the folder with libVLC's encoder.</summary>
    internal static byte[] Mp3(string folder) => File.ReadAllBytes(VlcMaker.Encode(VlcMaker.Wav(folder, 6, 44100), Path.Combine(folder, "tone.mp3"), "mp3", "raw"));

    /// <summary>Starts the stand-in program as stubs/start.sh does: its first line is its proxy's
    /// address; each line it tells on standard error goes into <paramref name="told"/>.</summary>
    internal static Process StandInProgram(List<string> told, out Uri proxy)
    {
        var project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/servers/Lucent.StandIns.csproj"));
        var program = Process.Start(new ProcessStartInfo("dotnet", ["run", "--project", project]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        program.ErrorDataReceived += (_, line) => { lock (told) if (line.Data != null) told.Add(line.Data); };
        program.BeginErrorReadLine();
        // dotnet run writes what its restore and build warn of to the same output first (one such line, a path, was once read as the proxy).
        string? line;
        while ((line = program.StandardOutput.ReadLine()) != null && !line.StartsWith("http://")) { }
        proxy = new Uri(line!);
        return program;
    }

    /// <summary>From the start: the app's radio directory, its client going out through the stand-in
    /// program's proxy (trusting the certificate it makes for the directory's host), lists the
    /// directory's stations and a genre's.</summary>
    [Fact]
    public async Task DirectoryListsItsStationsThroughTheStandInProgram()
    {
        using var program = StandInProgram([], out var proxy);
        var before = HttpClient.DefaultProxy;
        try
        {
            HttpClient.DefaultProxy = new WebProxy(proxy);
            var directory = new RadioDirectory(new HttpClient(), "Lucent test");

            var all = await directory.SearchAsync(new RadioQuery("", null, null, 0, RadioSort.Votes, 100, false), CancellationToken.None);
            Assert.Equal(["Tone Jazz Lounge", "Tone Rock Hour", "Tone Ambient Drift", "Tone Classical"], all.Select(station => station.Name));
            var jazz = await directory.SearchAsync(new RadioQuery("", "jazz", null, 0, RadioSort.Votes, 100, false), CancellationToken.None);
            Assert.Equal(["Tone Jazz Lounge", "Tone Classical"], jazz.Select(station => station.Name));
        }
        finally
        {
            HttpClient.DefaultProxy = before;
            program.Kill(true);
        }
    }

    [Fact]
    public async Task DirectorySearchFindsStationsByNameAndTagAndCountsGenres()
    {
        using var server = new RadioBrowserServer([
            new("a1", "Smooth Jazz 24/7", "http://127.0.0.1:1/a", "smooth", "Germany", "DE", "MP3", 128, 50, 900),
            new("a2", "Late Night", "http://127.0.0.1:1/b", "jazz,blues", "France", "FR", "AAC", 96, 80, 100),
            new("a3", "Smooth Jazz 24/7 128kbps", "http://127.0.0.1:1/a", "jazz", "Germany", "DE", "MP3", 128, 10, 5),
            new("a4", "Rock Radio", "http://127.0.0.1:1/c", "rock", "Germany", "DE", "MP3", 192, 99, 1000),
            new("a5", "Talk Radio", "http://127.0.0.1:2/c", "talk", "Germany", "DE", "MP3", 128, 20, 10),
        ]);
        using var http = new HttpClient(new LocalRoute(server.Address));
        var directory = new RadioDirectory(http, "Lucent test");

        var found = await directory.SearchAsync(new RadioQuery("jazz", null, null, 0, RadioSort.Votes, 10, false), CancellationToken.None);

        // By name and by tag, the copy of the same stream left out, the most voted first.
        Assert.Equal(["Late Night", "Smooth Jazz 24/7"], found.Select(station => station.Name));
        Assert.Equal("DE", found[1].CountryCode);
        // The same entries found again are equal stations.
        Assert.Equal(found, await directory.SearchAsync(new RadioQuery("jazz", null, null, 0, RadioSort.Votes, 10, false), CancellationToken.None));
        // A stream at the same path on another port is another station.
        var radio = await directory.SearchAsync(new RadioQuery("radio", null, null, 0, RadioSort.Votes, 10, false), CancellationToken.None);
        Assert.Equal(["Rock Radio", "Talk Radio"], radio.Select(station => station.Name));
        var counts = await directory.GenreCountsAsync(CancellationToken.None);
        Assert.Equal(1, counts["rock"]);
        await directory.CountPlayAsync(found[0]);
        Assert.Equal(["a2"], server.Counted);
    }

    [Fact]
    public async Task IcyStationPlaysAndNamesItsSongsAsTheyChange()
    {
        var stream = await PlaysAsync("/stream", Songs[1]);
        Assert.Equal("Local Test FM", stream.StationName);
        Assert.Equal("MP3", stream.Codec);
    }

    [Fact]
    public Task StationGivenByItsPlaylistIsFollowedToItsStream() => PlaysAsync("/listen.pls", Songs[1]);

    [Fact]
    public async Task StationThatIsNotThereSaysSo()
    {
        using var server = new StationServer(Mp3(_folder), Songs);
        var problem = await Assert.ThrowsAsync<RadioProblem>(() =>
            RadioStream.OpenAsync(new Uri(server.Address, "/gone").ToString(), "Lucent test", CancellationToken.None));
        Assert.Contains("isn't there", problem.Message);
    }

    [Fact]
    public Task LiveHlsStationPlaysItsPiecesAsTheyComeAndNamesTheirSongs() => PlaysAsync("/live.m3u8", Songs[2]);

    [Fact]
    public Task HlsStationInMp4PiecesPlaysAndNamesItsSongsFromTheirEvents() => PlaysAsync("/fmp4.m3u8", Songs[2]);

    /// <summary>Opens the station's stream at the path and plays it as the speaker would until it
    /// names the song (at most 20 seconds); something other than silence has to come out.</summary>
    async Task<RadioStream> PlaysAsync(string path, string song)
    {
        using var server = new StationServer(Mp3(_folder), Songs);
        using var stream = await RadioStream.OpenAsync(new Uri(server.Address, path).ToString(), "Lucent test", CancellationToken.None);
        var titles = new List<string>();
        stream.TitleChanged += titles.Add;

        var buffer = new byte[stream.WaveFormat.AverageBytesPerSecond / 10 / 4 * 4];
        float peak = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!titles.Contains(song) && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            int read = stream.Read(buffer, 0, buffer.Length);
            foreach (var sample in System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, read)))
                peak = Math.Max(peak, Math.Abs(sample));
            Thread.Sleep(5);
        }
        Assert.Contains(song, titles);
        Assert.Equal(song, stream.NowPlaying);
        Assert.True(peak > 0.1f, $"only silence came out (peak {peak})");
        return stream;
    }
}
