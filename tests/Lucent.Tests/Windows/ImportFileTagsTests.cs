/*
 * Writes a popularimeter frame into one of two new WAV files and checks that TagStatsReader
 * returns only that file, with its stats.
 */
using Lucent.Import;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class ImportFileTagsTests
{
    /// <summary>Importing from file tags reads the rating and play count another player wrote into the file.</summary>
    [Fact]
    public void RatingAndPlaysAreReadFromTheFilesTags()
    {
        var folder = TestFiles.Folder("filetags");
        var rated = TestFiles.Wav(Path.Combine(folder, "rated.wav"));
        var plain = TestFiles.Wav(Path.Combine(folder, "plain.wav"));
        using (var file = TagLib.File.Create(rated))
        {
            // GetTag with create set to true adds an ID3v2 tag if the WAV has none, so the frame
            // has a tag to live in.
            var id3 = (TagLib.Id3v2.Tag)file.GetTag(TagLib.TagTypes.Id3v2, true);
            var popm = TagLib.Id3v2.PopularimeterFrame.Get(id3, "player@example", true);
            popm.Rating = 196;
            popm.PlayCount = 7;
            file.Save();
        }

        var library = TagStatsReader.ReadAll([rated, plain], null, CancellationToken.None);

        // The plain file carries no stats and is expected to be left out; the raw byte 196 is
        // expected back as a rating of 4.
        var track = Assert.Single(library.Tracks);
        Assert.Equal((rated, 4, 7), (track.Path, track.Rating, track.Plays));
    }
}
