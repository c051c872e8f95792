/*
 * Checks that tag changes saved through TagWriter, by Prepare and then Commit, read back through
 * both TrackTags and Track.FromFile. A Prepare that cannot save must throw and leave the file's
 * bytes as they were.
 */
using Lucent.Library;
using Lucent.Playlist;
using Xunit;

namespace Lucent.Tests.Library;

public class TagTests
{
    [Fact]
    public void TagsWrittenToAFileReadBack()
    {
        // Two seconds at the default 8000 frames per second gives a known length for the duration
        // check below.
        string path = TestFiles.Wav(Path.Combine(TestFiles.Folder("tags"), "song.wav"), seconds: 2);
        var changes = new TagChanges();
        changes.Fields[TagField.Title] = "Harbour Lights";
        changes.Fields[TagField.Artist] = "Night Drive";
        changes.Fields[TagField.Album] = "Coastline";
        changes.Fields[TagField.Bpm] = "124";

        TagWriter.Commit(TagWriter.Prepare(path, changes));

        var tags = TrackTags.Read(path);
        Assert.Equal("Harbour Lights", tags.Values[TagField.Title]);
        Assert.Equal("Night Drive", tags.Values[TagField.Artist]);
        Assert.Equal("Coastline", tags.Values[TagField.Album]);
        Assert.Equal("124", tags.Values[TagField.Bpm]);
        var track = Track.FromFile(path);
        Assert.Equal("Harbour Lights", track.Title);
        // The precision argument rounds both values to one decimal place, so 2.0 seconds must
        // match.
        Assert.Equal(2, track.Duration.TotalSeconds, 1);
        // Nothing is left beside the file once the save is in place.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void ASaveThatCannotBeMadeLeavesTheFileAsItWas()
    {
        string path = TestFiles.Wav(Path.Combine(TestFiles.Folder("tags"), "song.wav"));
        byte[] before = File.ReadAllBytes(path);
        var changes = new TagChanges();
        changes.Fields[TagField.Title] = "New";
        // The read-only attribute is what makes the save fail; the finally puts Normal back so the
        // file can be read and removed afterwards.
        File.SetAttributes(path, FileAttributes.ReadOnly);
        try
        {
            Assert.Throws<TagSaveException>(() => TagWriter.Prepare(path, changes));
        }
        finally
        {
            File.SetAttributes(path, FileAttributes.Normal);
        }
        Assert.Equal(before, File.ReadAllBytes(path));
        // A path that does not exist throws FileNotFoundException, not TagSaveException.
        Assert.Throws<FileNotFoundException>(() => TagWriter.Prepare(path + ".gone.wav", changes));
    }
}
