using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Mac;
using Lucent.Mac.Windows;
using Xunit;

namespace Lucent.Tests.App;

[Collection("App data")]
public class PlayerWindowTests
{
    /// <summary>The app's own App starts headless and opens the player window, built from its view with the player in it.</summary>
    [Fact]
    public void ThePlayerWindowOpens()
    {
        var (shown, title, volume) = HeadlessApp.Session.Dispatch(() =>
        {
            var player = new MainWindow();
            player.Show();
            Dispatcher.UIThread.RunJobs();
            var result = (player.IsVisible, player.FindControl<TextBlock>("NowPlayingText")?.Text, player.FindControl<Slider>("VolumeSlider")?.Value);
            player.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(shown);
        Assert.Equal("Nothing playing", title);
        Assert.NotNull(volume);
    }

    /// <summary>A file opened from outside plays in the player through the audio stand-in: its name shows and the clock moves.</summary>
    [Fact]
    public async Task AnOpenedFilePlays()
    {
        string wav = Path.Combine(Directory.CreateTempSubdirectory("lucent-open").FullName, "Night Drive.wav");
        NAudio.Wave.WaveFileWriter.CreateWaveFile16(wav, new Lucent.Tests.Audio.Tone(44100, 2, 3.0));

        var (title, time) = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.OpenFiles([wav]);
            await Task.Delay(1500);
            Dispatcher.UIThread.RunJobs();
            var result = (player.FindControl<TextBlock>("NowPlayingText")?.Text, player.FindControl<TextBlock>("TimeText")?.Text);
            player.Close();
            return result;
        }, CancellationToken.None);

        Assert.Contains("Night Drive", title);
        Assert.NotEqual("0:00", time);
    }

    /// <summary>An Options switch, clicked on and off again, draws as it stands: on, its knob sits on the right of a track in the accent colour.</summary>
    [Fact]
    public void AnOptionsSwitchDrawsAsItStands()
    {
        var seen = HeadlessApp.Session.Dispatch(() =>
        {
            var player = new MainWindow();
            player.Show();
            player.FindControl<ToggleButton>("OptionsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            var frameRate = player.FindControl<CheckBox>("FrameRateSwitch")!;
            var result = new List<(bool On, bool KnobRight, bool Accent)>();
            for (int click = 0; click < 2; click++)
            {
                var root = TopLevel.GetTopLevel(frameRate)!;
                var at = frameRate.TranslatePoint(new Point(frameRate.Bounds.Width - 10, frameRate.Bounds.Height / 2), root)!.Value;
                root.MouseDown(at, MouseButton.Left);
                root.MouseUp(at, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
                var parts = frameRate.GetVisualDescendants().OfType<Border>().ToList();
                var track = parts.Single(part => part.Name == "Track");
                var thumb = parts.Single(part => part.Name == "Thumb");
                result.Add((frameRate.IsChecked == true, thumb.Bounds.X > track.Bounds.Width / 2, Equals(track.Background, player.FindResource("AccentBrush"))));
            }
            player.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.NotEqual(seen[0].On, seen[1].On);
        Assert.All(seen, switched => Assert.Equal((switched.On, switched.On), (switched.KnobRight, switched.Accent)));
    }

    /// <summary>The classic look, put on from Options, is taken off again from the classic player's own right-click menu.</summary>
    [Fact]
    public void TheClassicPlayersMenuGoesBackToLucentsOwnPlayer()
    {
        var (classic, shown, back) = HeadlessApp.Session.Dispatch(() =>
        {
            var player = new MainWindow();
            player.Show();
            player.FindControl<ToggleButton>("OptionsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            player.FindControl<WrapPanel>("ClassicSkinSwatches")!.Children.OfType<RadioButton>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            var view = player.GetVisualDescendants().OfType<ClassicPlayerView>().Single();
            bool wearing = view.IsEffectivelyVisible && !player.FindControl<StackPanel>("LucentPlayer")!.IsVisible;

            // The first right-click only closes Options, as any click outside it does.
            var at = view.TranslatePoint(new Point(40, 60), player)!.Value;
            for (int click = 0; click < 2; click++)
            {
                player.MouseDown(at, MouseButton.Right);
                player.MouseUp(at, MouseButton.Right);
                Dispatcher.UIThread.RunJobs();
            }
            var item = ((MenuFlyout)view.ContextFlyout!).Items.OfType<MenuItem>().Single(entry => (string?)entry.Header == "Lucent's own player");
            bool onScreen = item.GetVisualRoot() is not null;
            if (onScreen)
            {
                var menuRoot = TopLevel.GetTopLevel(item)!;
                var on = item.TranslatePoint(new Point(20, item.Bounds.Height / 2), menuRoot)!.Value;
                menuRoot.MouseDown(on, MouseButton.Left);
                menuRoot.MouseUp(on, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
            }
            var result = (wearing, onScreen, player.FindControl<StackPanel>("LucentPlayer")!.IsVisible && !view.IsEffectivelyVisible);
            player.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(classic);
        Assert.True(shown, "the classic player's menu opened without its items");
        Assert.True(back);
    }
}
