using Avalonia.Input;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Mac.Windows;
using Xunit;

namespace Lucent.Tests.App;

[Collection("App data")]
public class SingleWindowTests
{
    /// <summary>With the player in single-window mode, the queue opened from its key becomes a panel inside the player.</summary>
    [Fact]
    public async Task AQueueOpenedInTheSingleWindowIsTiledInIt()
    {
        var held = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.ToggleSingleWindow();
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Q });
            Dispatcher.UIThread.RunJobs();
            var queue = player.OwnedWindows.OfType<QueueWindow>().Single();
            var result = SingleWindow.IsOn!() && SingleWindow.Holds(queue);
            player.ToggleSingleWindow();
            // The queue is closed again, since the player now remembers it open for the next run.
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Q });
            Dispatcher.UIThread.RunJobs();
            player.Close();
            // The equalizer's delayed save lands here, not in a later test's settings.
            await Task.Delay(600);
            return result;
        }, CancellationToken.None);

        Assert.True(held);
    }
}
