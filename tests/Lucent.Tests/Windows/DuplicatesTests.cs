using Avalonia.Controls;
using Avalonia.LogicalTree;
using Lucent.Library;
using Lucent.Mac;
using Lucent.Mac.Library;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class DuplicatesTests
{
    /// <summary>The duplicates window lists a song the library holds twice, and offers to move the spare copy.</summary>
    [Fact]
    public void SongHeldTwiceIsListedWithItsCopies()
    {
        var folder = TestFiles.Folder("dupes");
        foreach (var name in new[] { "a/song.wav", "b/song.wav", "other.wav" })
        {
            TestFiles.Tagged(Path.Combine(folder, name), tag =>
            {
                tag.Title = name == "other.wav" ? "Other" : "Same";
                tag.Performers = ["Band"];
            }, name == "other.wav" ? 2 : 1);
        }

        var (groups, copies, button) = HeadlessApp.Session.Dispatch(async () =>
        {
            using var library = await Scanned.Library(folder);

            var owner = new Window();
            owner.Show();
            var window = new DuplicatesWindow();
            window.Show(owner, library, new AppSettings(), null!);
            var list = (IEnumerable<DuplicateGroup>)window.FindControl<ItemsControl>("GroupList")!.ItemsSource!;
            var result = (list.Count(), list.Sum(group => group.Rows.Count), window.FindControl<Button>("RemoveButton")!.Content as string);
            owner.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal((1, 2, "Move 1 to Trash"), (groups, copies, button));
    }

    /// <summary>Moving the ticked copy asks first; a copy the Trash refuses stays, and the window says so.</summary>
    [Fact]
    public void CopyTheTrashRefusesStaysAndIsReported()
    {
        var folder = TestFiles.Folder("dupes2");
        var paths = new[] { "a/song.wav", "b/song.wav" }
            .Select(name => TestFiles.Tagged(Path.Combine(folder, name), tag => tag.Title = "Same")).ToList();

        var said = HeadlessApp.Session.Dispatch(async () =>
        {
            using var library = await Scanned.Library(folder);
            var owner = new Window();
            owner.Show();
            var window = new DuplicatesWindow();
            window.Show(owner, library, new AppSettings(), null!);
            MessageWindowTests.Click(window, button => button.Name == "RemoveButton");
            while (window.OwnedWindows.Count == 0) await Task.Delay(10);
            MessageWindowTests.Click(window.OwnedWindows[0], button => Equals(button.Content, "Yes"));
            while (window.OwnedWindows.Count == 0 || !window.IsEnabled) await Task.Delay(10);
            var said = window.OwnedWindows[0].GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
            owner.Close();
            return said;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.All(paths, path => Assert.True(File.Exists(path)));
        Assert.Contains(said, text => text?.StartsWith("1 file couldn't be moved to the Trash") == true);
    }
}
