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
using Lucent.Tests.Windows;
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

        var (title, time, paused) = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.OpenFiles([wav]);
            await Task.Delay(1500);
            Dispatcher.UIThread.RunJobs();
            // Space pressed on the player's own window pauses it.
            player.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
            var result = (player.FindControl<TextBlock>("NowPlayingText")?.Text, player.FindControl<TextBlock>("TimeText")?.Text,
                Equals(player.FindControl<Avalonia.Controls.Shapes.Path>("PlayPauseIcon")!.Data, player.FindResource("PlayIcon")));
            player.Close();
            return result;
        }, CancellationToken.None);

        Assert.Contains("Night Drive", title);
        Assert.NotEqual("0:00", time);
        Assert.True(paused);
    }

    /// <summary>A crossfade saved on is heard after a restart: with 5 s of it, the second of two 8 s songs comes in before the first has played to its end.</summary>
    [Fact]
    public async Task ASavedCrossfadeIsHeardAfterARestart()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-fade").FullName;
        string[] songs = [Path.Combine(folder, "First.wav"), Path.Combine(folder, "Second.wav")];
        foreach (var song in songs)
            NAudio.Wave.WaveFileWriter.CreateWaveFile16(song, new Lucent.Tests.Audio.Tone(44100, 2, 8.0));
        var settings = Lucent.Settings.AppSettings.Load();
        (settings.Crossfade, settings.CrossfadeSeconds) = (true, 5);
        settings.Save();

        var title = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.OpenFiles(songs);
            await Task.Delay(5000);
            Dispatcher.UIThread.RunJobs();
            var result = player.FindControl<TextBlock>("NowPlayingText")?.Text;
            player.Close();
            return result;
        }, CancellationToken.None);
        settings = Lucent.Settings.AppSettings.Load();
        settings.Crossfade = false;
        settings.Save();

        Assert.Contains("Second", title);
    }

    /// <summary>A click on the seek bar's track, away from its knob, moves the song to where it was clicked.</summary>
    [Fact]
    public async Task AClickOnTheSeekBarMovesTheSong()
    {
        string wav = Path.Combine(Directory.CreateTempSubdirectory("lucent-seek").FullName, "Long Road.wav");
        NAudio.Wave.WaveFileWriter.CreateWaveFile16(wav, new Lucent.Tests.Audio.Tone(44100, 2, 20.0));

        var time = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.OpenFiles([wav]);
            var seek = player.FindControl<Slider>("SeekBar")!;
            await Waiting.Until(() => seek.IsEnabled, 50, 100);
            var spot = seek.TranslatePoint(new Point(seek.Bounds.Width * 0.75, seek.Bounds.Height / 2), player)!.Value;
            player.MouseDown(spot, MouseButton.Left);
            player.MouseUp(spot, MouseButton.Left);
            await Task.Delay(600);
            var result = player.FindControl<TextBlock>("TimeText")!.Text!;
            player.Close();
            return result;
        }, CancellationToken.None);

        Assert.True(TimeSpan.ParseExact(time, @"m\:ss", null) >= TimeSpan.FromSeconds(12), time);
    }

    /// <summary>Layouts ▸ Save current layout… in the player's menu asks for a name, and the layout saved under it is listed there.</summary>
    [Fact]
    public async Task ASavedLayoutIsListedInTheLayoutsMenu()
    {
        var listed = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            // Closed however it ends, so no failure here leaves a player open for the next test.
            try
            {
                var menu = player.FindControl<Control>("LucentPlayer")!.ContextMenu!;
                MenuItem Entry(ItemsControl parent, string header) => parent.Items.OfType<MenuItem>().First(item => Equals(item.Header, header));
                Entry(Entry(menu, "Layouts"), "Save current layout…").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Assert.True(await Waiting.Until(() => player.OwnedWindows.OfType<PromptWindow>().Any(), 50, 20));
                var prompt = player.OwnedWindows.OfType<PromptWindow>().Single();
                prompt.FindControl<TextBox>("Answer")!.Text = "Evening desk";
                MessageWindowTests.Click(prompt, b => Equals(b.Content, "Save"));
                // A right-click on the player opens the menu, which fills its Layouts submenu again.
                var details = player.FindControl<TextBlock>("TrackDetails")!;
                var spot = details.TranslatePoint(new Point(5, 5), player)!.Value;
                var result = await Waiting.Until(() =>
                {
                    player.MouseDown(spot, MouseButton.Right);
                    player.MouseUp(spot, MouseButton.Right);
                    menu.Close();
                    return Entry(menu, "Layouts").Items.OfType<MenuItem>().Any(item => Equals(item.Header, "Evening desk"));
                }, 50, 20);
                // Deleted again, so the next run starts from the same settings.
                if (result)
                    Entry(Entry(Entry(menu, "Layouts"), "Delete layout"), "Evening desk").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                return result;
            }
            finally
            {
                player.Close();
            }
        }, CancellationToken.None);

        Assert.True(listed);
    }

    /// <summary>A switch under "Control a streaming app" in the Sources popup hands the player to that app, and a second click takes it back.</summary>
    [Fact]
    public void ASourcesSwitchControlsItsApp()
    {
        var (on, off) = HeadlessApp.Session.Dispatch(() =>
        {
            var player = new MainWindow();
            player.Show();
            var pandora = player.FindControl<CheckBox>("PandoraSwitch")!;
            pandora.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            var turnedOn = pandora.IsChecked;
            pandora.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            var result = (turnedOn, pandora.IsChecked);
            player.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(on);
        Assert.False(off);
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
