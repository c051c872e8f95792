using Lucent.Mac.Audio;
using Lucent.Mac.Streaming;
using Lucent.Streaming;
using Xunit;

namespace Lucent.Tests.Host;

/// <summary>
/// The app's joins to the system, against the macOS stand-in (stubs/macos, installed by
/// stubs/install.sh): a Mac with nothing attached and no streaming apps running.
/// </summary>
public class HostTests
{
    /// <summary>Media keys and Now Playing are joined, and the system answers as absent.</summary>
    [Fact]
    public void MediaControlsJoinTheSystemAndAnswerAsAbsent()
    {
        using var controls = new MediaControls();

        Assert.False(controls.IsAvailable);
        controls.ShowState(MediaState.Playing, true);
        controls.ShowPosition(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10));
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
