using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Mac.Windows;
using Xunit;

namespace Lucent.Tests.App;

[Collection("App data")]
public class SingleWindowTests
{
    /// <summary>With the player in single-window mode, the queue and the equalizer opened from their keys become panels inside the player.</summary>
    [Fact]
    public async Task AQueueOpenedInTheSingleWindowIsTiledInIt()
    {
        var held = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.ToggleSingleWindow();
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Q });
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.E });
            Dispatcher.UIThread.RunJobs();
            var queue = player.OwnedWindows.OfType<QueueWindow>().Single();
            var result = SingleWindow.IsOn!() && SingleWindow.Holds(queue);
            var equalizer = SingleWindow.PaneOf!(EqualizerWindow.Current)!.Bounds;
            // With the library and the visuals opened too, a window sized as a 1600x900 screen allows still places them all,
            // the equalizer as whole as before.
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.L });
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.W });
            player.Width = 1600;
            player.Height = 900;
            player.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            var visuals = (player.Bounds.Height, SingleWindow.PaneOf!(player.OwnedWindows.OfType<VisualizerWindow>().Single())!.IsVisible,
                SingleWindow.PaneOf!(EqualizerWindow.Current)!.Bounds.Size == equalizer.Size);
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.W });
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.L });
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.E });
            player.ToggleSingleWindow();
            // The queue is closed again, since the player now remembers it open for the next run.
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Q });
            Dispatcher.UIThread.RunJobs();
            player.Close();
            // The equalizer's delayed save lands here, not in a later test's settings.
            await Task.Delay(600);
            return (result, equalizer, visuals);
        }, CancellationToken.None);

        Assert.True(held.result);
        // The equalizer opened there keeps its own size, not a strip squeezed in beside the player.
        Assert.True(held.equalizer.Width >= 300 && held.equalizer.Height >= 200, $"the equalizer's panel is {held.equalizer}");
        Assert.Equal((900d, true, true), held.visuals);
    }

    /// <summary>Leaving the single window brings a column of two panels that reaches lower up to the player's column's
    /// bottom: its lower panel gives what it can, the one above the rest, and the two close up with no gap.</summary>
    [Fact]
    public async Task LeavingLinesTheColumnsUpOnThePlayersBottom()
    {
        var bottoms = await HeadlessApp.Session.Dispatch(() =>
        {
            var player = new MainWindow();
            player.Show();
            var (queue, upper, lower) = (new Window(), new Window { MinHeight = 100 }, new Window { MinHeight = 100 });
            var places = new Dictionary<Window, Rect>
            {
                [player] = new Rect(0, 0, 400, 300),
                [queue] = new Rect(0, 300, 400, 200),
                [upper] = new Rect(400, 0, 500, 600),
                [lower] = new Rect(400, 600, 500, 300),
            };
            typeof(MainWindow).GetMethod("LineUpBottoms", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(player, [places]);
            player.Close();
            return (places[upper].Bottom, places[lower].Top, places[lower].Bottom);
        }, CancellationToken.None);

        Assert.Equal((400d, 400d, 500d), bottoms);
    }
}
