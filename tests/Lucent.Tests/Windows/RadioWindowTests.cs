using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Radio;
using Lucent.Settings;
using Lucent.Stubs.Servers;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

public class RadioWindowTests
{
    [Fact]
    public void ListsTheDirectorysStationsFindsThemByNameAndGenreAndPlaysOne()
    {
        using var server = new RadioBrowserServer([
            new("a1", "Smooth Jazz 24/7", "http://127.0.0.1:1/a", "jazz", "Germany", "DE", "MP3", 128, 50, 900),
            new("a2", "Rock Radio", "http://127.0.0.1:1/c", "rock", "Germany", "DE", "MP3", 192, 99, 1000),
        ]);
        using var http = new HttpClient(new LocalRoute(server.Address));
        var played = HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            typeof(MainWindow).GetField("_radioDirectory", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(player, new RadioDirectory(http, "Lucent test"));
            player.Show();
            RadioWindow.Open(player, new AppSettings { RadioSection = "All stations" });
            var radio = (RadioWindow)RadioWindow.Current!;
            // Headless, the window counts as loaded once a frame has been drawn.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            var rows = radio.FindControl<StackPanel>("StationRows")!;
            IReadOnlyList<string> Shown() => rows.Children.OfType<Button>().Select(row => ((RadioStation)row.Tag!).Name).ToList();
            for (int i = 0; i < 300 && Shown().Count != 2; i++) await Task.Delay(20);
            Assert.Equal(["Rock Radio", "Smooth Jazz 24/7"], Shown());

            radio.FindControl<TextBox>("SearchBox")!.Text = "jazz";
            for (int i = 0; i < 300 && Shown().Count != 1; i++) await Task.Delay(20);
            rows.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            string? tuned = player.CurrentStation?.Name;

            // A genre is the directory's tag.
            radio.FindControl<TextBox>("SearchBox")!.Text = "";
            radio.FindControl<StackPanel>("Sections")!.Children.OfType<Button>()
                .First(section => section.Content is DockPanel { Children: [.., TextBlock { Text: "Rock" }] })
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            for (int i = 0; i < 300 && Shown() is not ["Rock Radio"]; i++) await Task.Delay(20);
            Assert.Equal(["Rock Radio"], Shown());
            radio.Close();
            player.Close();
            return tuned;
        }, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal("Smooth Jazz 24/7", played);
    }
}
