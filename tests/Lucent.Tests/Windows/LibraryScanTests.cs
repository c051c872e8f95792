using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class LibraryScanTests
{
    /// <summary>A folder added to the library lists its songs, in folders inside it too, with their tags.</summary>
    [Fact]
    public void AddedFolderListsItsSongsWithTheirTags()
    {
        var folder = TestFiles.Folder("scan");
        var song = TestFiles.Tagged(Path.Combine(folder, "Album", "song.wav"), tag => tag.Title = "Tagged");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not music");

        var items = HeadlessApp.Session.Dispatch(async () =>
        {
            using var library = await Scanned.Library(folder);
            return library.Items.Select(item => (item.Path, item.Title)).ToList();
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal([(song, "Tagged")], items);
    }
}
