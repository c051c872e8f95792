/*
 * Makes tagged WAV copies of one song in two folders and checks that they are grouped in spite of
 * different title case and length, that the most played copy is kept, and that plays, stars and
 * playlist places move over to it once the other copy is removed.
 */
using Lucent.Library;
using Lucent.Playlist;
using Xunit;

namespace Lucent.Tests.Library;

[Collection("App data")]
public class DuplicateTests
{
    /// <summary>
    /// Writes a WAV of the given length, tags its title and one fixed artist, and reads the tags
    /// back into a new library item.
    /// </summary>
    static LibraryItem Song(string folder, string file, string title, double seconds)
    {
        string path = TestFiles.Wav(Path.Combine(folder, file), seconds);
        var changes = new TagChanges();
        changes.Fields[TagField.Title] = title;
        changes.Fields[TagField.Artist] = "Bicep";
        TagWriter.Commit(TagWriter.Prepare(path, changes));
        var item = new LibraryItem(path, "Music", folder, new DateTime(2026, 10, 1));
        item.ApplyTags(Track.FromFile(path));
        return item;
    }

    [Fact]
    public void CopiesAreFoundAndTheOneKeptTakesOverWhatTheOthersHad()
    {
        string folder = TestFiles.Folder("duplicates");
        var first = Song(folder, "a/Atlas.wav", "Atlas", 4);
        var copy = Song(folder, "b/Atlas.wav", "ATLAS", 5);
        var other = Song(folder, "a/Saku.wav", "Saku", 4);
        TrackStats.Shared.CountPlay(first.Path);
        TrackStats.Shared.CountPlay(copy.Path);
        TrackStats.Shared.CountPlay(copy.Path);
        string list = "Dupes " + Guid.NewGuid().ToString("N")[..6];
        SavedPlaylists.Write(list, [first.ToTrack(), other.ToTrack()]);

        // The more played copy is the best, though its path sorts later.
        var group = Assert.Single(DuplicateFinder.Find([first, copy, other]));
        Assert.Same(copy, group.Best);
        var removal = DuplicateFinder.Plan([group]);
        Assert.Equal([first.Path], removal.Remove);

        File.Delete(first.Path);
        var starred = DuplicateFinder.CarryOver(removal, removal.Remove, [first.Path]);
        Assert.Equal([copy.Path], starred);
        // One play from the removed copy plus its own two gives 3.
        Assert.Equal(3, TrackStats.Shared.PlaysOf(copy.Path));
        // The saved playlist held the removed copy, and it now lists the kept copy in that place.
        Assert.Equal([copy.Path, other.Path], SavedPlaylists.Read(list).Select(song => song.Path));
    }
}
