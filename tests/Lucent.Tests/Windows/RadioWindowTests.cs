/*
 * Opens the player and its radio window on the headless UI thread against a stub station
 * directory, then drives the window as a user would: typing a search, picking a genre section or a
 * country from the filter menu, and clicking a station row. The second test also serves a stream,
 * so the player's title can be watched as the station's songs change. Each wait polls with a
 * bound.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Radio;
using Lucent.Settings;
using Lucent.Stubs.Servers;
using Lucent.Tests.App;
using Lucent.Tests.Radio;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class RadioWindowTests
{
    /// <summary>The player, with its directory on the stand-in, and the radio window open on all stations.</summary>
    private static (MainWindow Player, RadioWindow Radio, StackPanel Rows) OpenRadio(HttpClient http)
    {
        var player = new MainWindow();
        // The private _radioDirectory is replaced by reflection before the radio window opens, so
        // stations are read through the given client.
        typeof(MainWindow).GetField("_radioDirectory", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(player, new RadioDirectory(http, "Lucent test"));
        player.Show();
        RadioWindow.Open(player, new AppSettings { RadioSection = "All stations" });
        var radio = (RadioWindow)RadioWindow.Current!;
        // Headless, the window counts as loaded once a frame has been drawn.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // RunJobs then runs the dispatcher work that tick queued, so the window is loaded before
        // its rows are looked up.
        Dispatcher.UIThread.RunJobs();
        return (player, radio, radio.FindControl<StackPanel>("StationRows")!);
    }

    [Fact]
    public void ListsTheDirectorysStationsFindsThemByNameAndGenreAndPlaysOne()
    {
        // Only the stations' names and tags matter here; the clicked station is read back from the
        // player, not listened to.
        using var server = new RadioBrowserServer([
            new("a1", "Smooth Jazz 24/7", "http://127.0.0.1:1/a", "jazz", "Germany", "DE", "MP3", 128, 50, 900),
            new("a2", "Rock Radio", "http://127.0.0.1:1/c", "rock", "Germany", "DE", "MP3", 192, 99, 1000),
        ]);
        using var http = new HttpClient(new LocalRoute(server.Address));
        var played = HeadlessApp.Session.Dispatch(async () =>
        {
            var (player, radio, rows) = OpenRadio(http);
            // Each station row is a Button whose Tag holds the RadioStation it stands for.
            IReadOnlyList<string> Shown() => rows.Children.OfType<Button>().Select(row => ((RadioStation)row.Tag!).Name).ToList();
            await Waiting.Until(() => Shown().Count == 2, 300, 20);
            Assert.Equal(["Rock Radio", "Smooth Jazz 24/7"], Shown());

            radio.FindControl<TextBox>("SearchBox")!.Text = "jazz";
            await Waiting.Until(() => Shown().Count == 1, 300, 20);
            rows.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Read straight after the click with no wait, so clicking is expected to set
            // CurrentStation at once.
            string? tuned = player.CurrentStation?.Name;

            // A genre is the directory's tag.
            radio.FindControl<TextBox>("SearchBox")!.Text = "";
            // A section button is found by the last TextBlock in its DockPanel reading "Rock";
            // with the search cleared, only the genre narrows the rows.
            radio.FindControl<StackPanel>("Sections")!.Children.OfType<Button>()
                .First(section => section.Content is DockPanel { Children: [.., TextBlock { Text: "Rock" }] })
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Waiting.Until(() => Shown() is ["Rock Radio"], 300, 20);
            Assert.Equal(["Rock Radio"], Shown());
            radio.Close();
            player.Close();
            return tuned;
        }, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal("Smooth Jazz 24/7", played);
    }

    /// <summary>A country chosen from the filter's menu narrows the directory to its stations; the one
    /// played names its songs in the player as the station's titles change.</summary>
    [Fact]
    public void FindsStationsByCountryAndShowsTheSongsOfTheOnePlayed()
    {
        // The temp folder holds the MP3 that the station server streams along with the song names;
        // it is deleted after the dispatch returns.
        string folder = Directory.CreateTempSubdirectory("lucent-radio-").FullName;
        string[] songs = RadioTests.Songs;
        using var station = new StationServer(RadioTests.Mp3(folder), songs);
        using var server = new RadioBrowserServer([
            new("a1", "Radio Berlin", "http://127.0.0.1:1/a", "pop", "Germany", "DE", "MP3", 128, 50, 900),
            new("a2", "Radio Paris", new Uri(station.Address, "/stream").ToString(), "pop", "France", "FR", "MP3", 128, 10, 5),
        ]);
        using var http = new HttpClient(new LocalRoute(server.Address));
        var items = new List<MenuItem>();
        // Catches every MenuItem whose header is set, which is how the test reaches the country
        // menu that CountryButton opens; disposing it removes the handler.
        using var watching = MenuItem.HeaderProperty.Changed.AddClassHandler<MenuItem>((item, _) => items.Add(item));
        var titles = HeadlessApp.Session.Dispatch(async () =>
        {
            var (player, radio, rows) = OpenRadio(http);
            IReadOnlyList<string> Shown() => rows.Children.OfType<Button>().Select(row => ((RadioStation)row.Tag!).Name).ToList();
            await Waiting.Until(() => Shown().Count == 2, 300, 20);

            radio.FindControl<Button>("CountryButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Country headers are matched by prefix, so "France" finds its item whatever follows
            // the name.
            await Waiting.Until(() => items.Any(item => item.Header is string h && h.StartsWith("France")), 300, 20);
            items.First(item => item.Header is string h && h.StartsWith("France")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Waiting.Until(() => Shown() is ["Radio Paris"], 300, 20);
            Assert.Equal(["Radio Paris"], Shown());

            rows.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var seen = new List<string>();
            // Polls the player's title every 20 ms, at most 1000 times (about 20 seconds), until a
            // title starting with the second song has been seen. A title is added only when it
            // differs from the last one, so the list records each change once.
            for (int i = 0; i < 1000 && !seen.Any(title => title.StartsWith(songs[1])); i++)
            {
                if (seen.LastOrDefault() != player.Title) seen.Add(player.Title!);
                await Task.Delay(20);
            }
            radio.Close();
            player.Close();
            return seen;
        }, CancellationToken.None).GetAwaiter().GetResult();
        Directory.Delete(folder, true);
        // Matched by prefix, since the player's title may carry more than the song's name.
        Assert.Contains(titles, title => title.StartsWith(songs[0]));
        Assert.Contains(titles, title => title.StartsWith(songs[1]));
    }
}
