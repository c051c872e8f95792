using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Mac.Streaming;
using Lucent.Streaming;
using Xunit;

namespace Lucent.Tests.Host;

/// <summary>
/// The app's joins to the system, against the macOS stand-in (stubs/macos, installed by
/// stubs/install.sh): a Mac with nothing attached and no streaming apps running, whose Now Playing
/// center and remote commands answer.
/// </summary>
public class HostTests
{
    /// <summary>What macOS does when a media key is pressed: the MediaPlayer stand-in calls each enabled command's targets.</summary>
    [DllImport("/System/Library/Frameworks/MediaPlayer.framework/MediaPlayer")]
    private static extern int MPStandInSendRemoteCommand(string command, double positionTime);

    /// <summary>
    /// A song playing in the player shows in Now Playing, read back through the app's own media
    /// controls; next-track sent from the system's side moves the player on to the next song.
    /// </summary>
    [Fact]
    public async Task NowPlayingShowsTheSongAndItsNextTrackCommandMovesThePlayerOn()
    {
        string folder = Directory.CreateTempSubdirectory("lucent-nowplaying").FullName;
        string[] songs = ["Night Drive", "Morning Run"];
        foreach (var song in songs)
            NAudio.Wave.WaveFileWriter.CreateWaveFile16(Path.Combine(folder, song + ".wav"), new Lucent.Tests.Audio.Tone(44100, 2, 20));

        var (shown, handled, nowPlaying, playing) = await Lucent.Tests.App.HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.OpenFiles(songs.Select(song => Path.Combine(folder, song + ".wav")).ToList());
            var controls = (MediaControls)typeof(MainWindow).GetField("_mediaControls", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(player)!;
            var readBack = typeof(MediaControls).GetMethod("ReadBack", BindingFlags.NonPublic | BindingFlags.Instance)!;
            string? Title() => (((string Title, bool, bool?))readBack.Invoke(controls, null)!).Title;
            await Waiting.Until(() => Title() == songs[0], 50, 100);
            var shown = Title();
            int handled = MPStandInSendRemoteCommand("nextTrackCommand", 0);
            await Waiting.Until(() => Title() == songs[1], 50, 100);
            var result = (shown, handled, Title(), player.FindControl<TextBlock>("NowPlayingText")?.Text);
            player.Close();
            return result;
        }, CancellationToken.None);

        Assert.Equal(songs[0], shown);
        Assert.Equal(1, handled);
        Assert.Equal(songs[1], nowPlaying);
        Assert.Contains(songs[1], playing);
    }

    /// <summary>The Spotify app is a host program that isn't running: reading it says to open it.</summary>
    [Fact]
    public async Task SpotifyAppRemoteSaysSpotifyIsNotOpen()
    {
        using var spotify = new SpotifyAppRemote();

        Assert.False(spotify.IsOpen);
        var problem = await Assert.ThrowsAsync<RemoteProblem>(() => spotify.ReadAsync(CancellationToken.None));
        Assert.StartsWith("Open Spotify", problem.Message);
    }
}

public class PlayerOutputTests
{
    /// <summary>
    /// A made WAV plays through AudioPlayer and the audio queue stand-in at real-time pace: the
    /// position moves while it plays, and the track ends.
    /// </summary>
    [Fact]
    public async Task AudioPlayerPlaysAMadeWavToItsEnd()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("lucent-play").FullName, "tone.wav");
        NAudio.Wave.WaveFileWriter.CreateWaveFile16(path, new Lucent.Tests.Audio.Tone(44100, 2, 0.8));

        var (moved, ended) = await Lucent.Tests.App.HeadlessApp.Session.Dispatch(async () =>
        {
            using var player = new AudioPlayer();
            var end = new TaskCompletionSource();
            player.TrackEnded += (_, _) => end.TrySetResult();
            player.Load(path);
            player.Play();
            await Task.Delay(400);
            var position = player.Position;
            bool finished = await Task.WhenAny(end.Task, Task.Delay(TimeSpan.FromSeconds(5))) == end.Task;
            return (position, finished);
        }, CancellationToken.None);

        Assert.InRange(moved, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(800));
        Assert.True(ended, "the track never ended");
    }
}

public class StoreServiceTests
{
    /// <summary>With Bandcamp's downloads to be imported, the store's folder is made in the music folder and linked into the library.</summary>
    [Fact]
    public void ApplyingSettingsMakesAndLinksTheStoreFolder()
    {
        string music = Directory.CreateTempSubdirectory("lucent-stores").FullName;
        var linked = Lucent.Tests.App.HeadlessApp.Session.Dispatch(() =>
        {
            var found = new List<string>();
            var settings = new Lucent.Settings.AppSettings { BandcampImport = true, StoreMusicFolder = music, DownloadsWatchFolder = music };
            using var stores = new Lucent.Mac.Stores.StoreService(settings, found.Add);
            stores.ApplySettings();
            return found;
        }, CancellationToken.None).GetAwaiter().GetResult();

        string folder = Assert.Single(linked);
        Assert.StartsWith(music, folder);
        Assert.True(Directory.Exists(folder));
    }
}
