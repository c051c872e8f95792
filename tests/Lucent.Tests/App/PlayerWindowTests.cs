using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Lucent.Mac;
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
}
