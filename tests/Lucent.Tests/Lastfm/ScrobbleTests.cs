using System.Net;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Lastfm;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Stubs.Servers;
using Lucent.Tests.Radio;
using Xunit;

namespace Lucent.Tests.Lastfm;

[Collection("App data")]
public class ScrobbleTests : IDisposable
{
    /// <summary>A sign-in kept from before scrobbles again once the player starts: Options tells how songs are scrobbled.</summary>
    [Fact]
    public void ASavedSignInScrobblesAfterARestart()
    {
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_SHARED_SECRET", "test-secret");
        Lucent.Mac.Lastfm.LastfmAccount.Save("session");
        var settings = AppSettings.Load();
        settings.LastfmUser = "listener";
        settings.Save();

        var status = HeadlessApp.Session.Dispatch(() =>
        {
            var player = new Lucent.Mac.MainWindow();
            player.Show();
            player.FindControl<ToggleButton>("OptionsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            var text = player.FindControl<TextBlock>("LastfmStatusText")!;
            var result = text.IsVisible ? text.Text : null;
            player.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();
        Lucent.Mac.Lastfm.LastfmAccount.Clear();
        settings = AppSettings.Load();
        settings.LastfmUser = null;
        settings.Save();

        Assert.StartsWith("Songs are scrobbled", status);
    }

    /// <summary>The test's Last.fm application is taken away again, so nothing else runs with it.</summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_API_KEY", null);
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_SHARED_SECRET", null);
        Environment.SetEnvironmentVariable("HTTPS_PROXY", null);
        Environment.SetEnvironmentVariable("NO_PROXY", null);
    }

    /// <summary>From the start: signing in hands Last.fm's page to the browser (the browser stand-in,
    /// approving it through the stand-in program's proxy), and a song heard past half its length is
    /// then scrobbled with the session; the stand-in tells it took the song. Loving it (the heart)
    /// is then told as loved, and taking the love back as not.</summary>
    [Fact]
    public async Task SignsInThroughTheBrowserAndScrobbles()
    {
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_SHARED_SECRET", "test-secret");
        var told = new List<string>();
        using var program = RadioTests.StandInProgram(told, out var proxy);
        var before = HttpClient.DefaultProxy;
        try
        {
            HttpClient.DefaultProxy = new WebProxy(proxy);
            // The browser is a process of its own: it finds the proxy where the start puts it.
            Environment.SetEnvironmentVariable("HTTPS_PROXY", proxy.ToString());
            Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1,localhost");
            using var http = new HttpClient();
            var openInBrowser = typeof(Lucent.Mac.MainWindow).GetMethod("OpenInBrowser", BindingFlags.NonPublic | BindingFlags.Static)!;
            var session = await LastfmClient.SignInAsync(http, url => openInBrowser.Invoke(null, [url]), CancellationToken.None);
            Assert.Equal("listener", session.UserName);

            var waiting = Path.Combine(Path.GetTempPath(), $"lucent-scrobbles-{Guid.NewGuid():N}.json");
            var now = DateTime.UtcNow;
            var scrobbler = new Scrobbler(new LastfmClient(http, session.Key, session.UserName), waiting, () => now);
            var song = new ScrobbleSong("The Band", "The Song", "The Album", TimeSpan.FromMinutes(3));
            for (int look = 0; look <= 19; look++, now += TimeSpan.FromSeconds(5))
                scrobbler.Observe(new Listening(song, true, TimeSpan.FromSeconds(look * 5)));
            Assert.True(await Waiting.Until(() => { lock (told) return told.Contains("Last.fm scrobbled: The Band – The Song"); }, 100, 50));

            Assert.True(await scrobbler.LoveAsync("The Band", "The Song", true));
            Assert.True(await scrobbler.IsLovedAsync("The Band", "The Song", CancellationToken.None));
            Assert.True(await scrobbler.LoveAsync("The Band", "The Song", false));
            Assert.False(await scrobbler.IsLovedAsync("The Band", "The Song", CancellationToken.None));
        }
        finally
        {
            HttpClient.DefaultProxy = before;
            program.Kill(true);
        }
    }

    /// <summary>A song heard past half its length is scrobbled; while Last.fm is down it is kept,
    /// on disk too, and sent once Last.fm is back and the wait after the failure has passed.</summary>
    [Fact]
    public async Task ScrobblesAreKeptWhileLastfmIsDownAndSentWhenItIsBack()
    {
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("LUCENT_LASTFM_SHARED_SECRET", "test-secret");
        using var server = new LastfmServer("test-secret") { Down = true };
        using var http = new HttpClient(new LocalRoute(server.Address));
        var waiting = Path.Combine(Path.GetTempPath(), $"lucent-scrobbles-{Guid.NewGuid():N}.json");
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var scrobbler = new Scrobbler(new LastfmClient(http, "session", "listener"), waiting, () => now);
        var song = new ScrobbleSong("The Band", "The Song", "The Album", TimeSpan.FromMinutes(3));

        // 95 seconds of a three-minute song, looked at every five seconds.
        for (int look = 0; look <= 19; look++, now += TimeSpan.FromSeconds(5))
            scrobbler.Observe(new Listening(song, true, TimeSpan.FromSeconds(look * 5)));
        Assert.True(await Waiting.Until(() => scrobbler.Problem != null, 100, 50));
        Assert.Equal(1, scrobbler.Waiting);
        Assert.True(File.Exists(waiting));

        server.Down = false;
        now += TimeSpan.FromMinutes(5);
        scrobbler.Observe(null);
        Assert.True(await Waiting.Until(() => scrobbler.Sent == 1, 100, 50));
        Assert.Equal(["The Band – The Song"], server.Scrobbled);
        Assert.Equal(0, scrobbler.Waiting);
        Assert.Null(scrobbler.Problem);
        Assert.False(File.Exists(waiting));
    }
}
