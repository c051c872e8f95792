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
