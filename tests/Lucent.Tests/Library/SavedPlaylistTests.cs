/*
 * Checks that saved playlists and the saved queue survive a round trip through the app's data
 * folder. A playlist is written, read back, reordered, appended to, read with a deleted file
 * dropped, renamed and deleted; the queue keeps its current song, including a streamed one, when
 * an earlier file is removed.
 */
using Lucent.Playlist;
using Xunit;

namespace Lucent.Tests.Library;

/// <summary>
/// Tests in this collection share the data folder with other app-data tests, and xUnit runs tests
/// of one collection one at a time.
/// </summary>
[Collection("App data")]
public class SavedPlaylistTests
{
    [Fact]
    public void PlaylistsAreSavedReorderedRenamedAndDeleted()
    {
        string folder = TestFiles.Folder("playlist");
        var songs = new[] { "a.wav", "b.wav", "c.wav" }
            .Select(name => Track.FromFile(TestFiles.Wav(Path.Combine(folder, name)))).ToList();
        // A random suffix keeps this name apart from any list already in the shared folder.
        string name = "Mix " + Guid.NewGuid().ToString("N")[..6];

        SavedPlaylists.Write(name, songs);
        Assert.Contains(name, SavedPlaylists.Names());
        Assert.Equal(songs.Select(song => song.Path), SavedPlaylists.Read(name).Select(song => song.Path));

        // Reordered: written again in the new order.
        SavedPlaylists.Write(name, [songs[2], songs[0], songs[1]]);
        Assert.Equal(new[] { "c.wav", "a.wav", "b.wav" }, SavedPlaylists.Read(name).Select(song => Path.GetFileName(song.Path)));

        SavedPlaylists.Append(name, [songs[1]]);
        // Append adds at the end, so three songs plus b.wav again make four.
        Assert.Equal(4, SavedPlaylists.Read(name).Count);

        // A song whose file has gone is left out when the list is read.
        File.Delete(songs[0].Path);
        // Both copies of b.wav remain; only the entry for the deleted a.wav goes.
        Assert.Equal(new[] { "c.wav", "b.wav", "b.wav" }, SavedPlaylists.Read(name).Select(song => Path.GetFileName(song.Path)));

        SavedPlaylists.Rename(name, name + " 2");
        Assert.False(SavedPlaylists.Exists(name));
        Assert.True(SavedPlaylists.Exists(name + " 2"));
        SavedPlaylists.Delete(name + " 2");
        Assert.DoesNotContain(name + " 2", SavedPlaylists.Names());
    }

    [Fact]
    public void TheQueueComesBackWithTheSongAtWork()
    {
        string folder = TestFiles.Folder("queue");
        var songs = new[] { "one.wav", "two.wav", "three.wav" }
            .Select(name => Track.FromFile(TestFiles.Wav(Path.Combine(folder, name)))).ToList();
        var streamed = Track.ForSpotify("spotify:track:t1", "Roygbiv", "Boards of Canada", "Music Has the Right", TimeSpan.FromSeconds(151), "");

        // Current index 2 is two.wav, with the streamed song at index 1.
        SavedQueue.Write([songs[0], streamed, songs[1], songs[2]], current: 2);
        var (saved, current) = SavedQueue.Read();
        Assert.Equal(4, saved.Count);
        Assert.Equal(2, current);
        // A streamed song comes back with the details noted beside it.
        Assert.Equal("Boards of Canada", saved[1].ToTrack().Artist);

        // With an earlier file gone, the song at work keeps its place among those left.
        File.Delete(songs[0].Path);
        (saved, current) = SavedQueue.Read();
        Assert.Equal(3, saved.Count);
        // With one.wav gone, two.wav moves from index 2 to 1, and current follows it.
        Assert.Equal(songs[1].Path, saved[current].Path);
    }
}
