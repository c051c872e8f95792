using Avalonia.Controls;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac;
using Lucent.Mac.Library;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class LibraryTests
{
    /// <summary>A folder in the library shows under its heading, each song with the columns chosen.</summary>
    [Fact]
    public void FolderSongsAreListedUnderTheirHeadingWithTheirColumns()
    {
        var folder = TestFiles.Folder("library");
        foreach (var (name, artist) in new[] { ("first", "Alpha"), ("second", "Beta") })
        {
            var path = TestFiles.Wav(Path.Combine(folder, name + ".wav"));
            using var file = TagLib.File.Create(path);
            file.Tag.Title = name;
            file.Tag.Performers = [artist];
            file.Save();
        }

        var (rows, texts) = HeadlessApp.Session.Dispatch(async () =>
        {
            var settings = new AppSettings { LibraryColumnsShown = [LibraryColumn.Artist] };
            using var library = new MusicLibrary();
            var loaded = new TaskCompletionSource();
            library.TagsLoaded += (_, _) => loaded.TrySetResult();
            var window = new LibraryWindow();
            window.Attach(library, settings);
            library.SetFolders([folder], [], [], []);
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The tags reach the rows at background priority, after the scan says they are read.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.Show();
            await Task.Delay(50);
            var list = window.FindControl<ListBox>("LibraryView")!;
            var rows = list.Items.Select(row => row switch { FolderHeading h => "# " + h.DisplayName, LibraryItem i => i.Title, _ => "?" }).ToList();
            var texts = list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToHashSet();
            window.Close();
            return (rows, texts);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(3, rows.Count);
        Assert.StartsWith("# ", rows[0]);
        Assert.Equal(["first", "second"], rows.Skip(1).Order());
        Assert.Subset(texts!, new HashSet<string?> { "first", "second", "Alpha", "Beta" });
    }
}
