using System.Runtime.InteropServices;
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
                // Only other.wav gets a different title, so it must not join the group.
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
            // Number of groups, total rows across them, and the remove button's label.
            var result = (list.Count(), list.Sum(group => group.Rows.Count), window.FindControl<Button>("RemoveButton")!.Content as string);
            owner.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal((1, 2, "Move 1 to Trash"), (groups, copies, button));
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The Trash the stand-in moves to, $XDG_DATA_HOME/Trash: the one the process was started with,
    /// or else one of the test's own, so the real home's Trash is never touched.
    /// </summary>
    private static string TrashFolder()
    {
        string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(home))
        {
            home = TestFiles.Folder("xdg-data");
            // Both are set: the libc call for code that reads the native process environment, the
            // .NET call for Environment lookups.
            setenv("XDG_DATA_HOME", home, 1);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }
        return Path.Combine(home, "Trash");
    }

    /// <summary>Moving the ticked copy asks first; the copy then lies in the Trash, which says where it came from, and is gone from its folder.</summary>
    [Fact]
    public void TickedCopyGoesToTheTrash()
    {
        var folder = TestFiles.Folder("dupes2");
        var paths = new[] { "a/song.wav", "b/song.wav" }
            .Select(name => TestFiles.Tagged(Path.Combine(folder, name), tag => tag.Title = "Same")).ToList();
        // Must run before the window moves anything, so the move goes to this Trash.
        string trash = TrashFolder();

        var (said, groups) = HeadlessApp.Session.Dispatch(async () =>
        {
            using var library = await Scanned.Library(folder);
            var owner = new Window();
            owner.Show();
            var window = new DuplicatesWindow();
            window.Show(owner, library, new AppSettings(), null!);
            // The remove button opens a confirmation as an owned window, which the loop below
            // waits for.
            MessageWindowTests.Click(window, button => button.Name == "RemoveButton");
            while (window.OwnedWindows.Count == 0) await Task.Delay(10);
            MessageWindowTests.Click(window.OwnedWindows[0], button => Equals(button.Content, "Yes"));
            // Waits up to 100 × 50 ms for a file to vanish and the window to be re-enabled. The
            // extra 300 ms gives any message window time to appear.
            await Waiting.Until(() => !paths.All(File.Exists) && window.IsEnabled, 100, 50);
            await Task.Delay(300);
            // Gathers text from any windows still owned. None are expected, meaning no error was
            // shown.
            var said = window.OwnedWindows.SelectMany(owned => owned.GetLogicalDescendants().OfType<TextBlock>()).Select(text => text.Text).ToList();
            var groups = ((IEnumerable<DuplicateGroup>)window.FindControl<ItemsControl>("GroupList")!.ItemsSource!).Count();
            owner.Close();
            return (said, groups);
        }, CancellationToken.None).GetAwaiter().GetResult();

        string gone = Assert.Single(paths, path => !File.Exists(path));
        // The Path= value is percent-encoded, so it is unescaped before comparing with the missing
        // path.
        string info = Assert.Single(Directory.GetFiles(Path.Combine(trash, "info"), "*.trashinfo"),
            file => File.ReadLines(file).Any(line => line.StartsWith("Path=") && Uri.UnescapeDataString(line[5..]) == gone));
        // The trashed file sits under files/ with the info file's name minus ".trashinfo".
        string trashed = Path.Combine(trash, "files", Path.GetFileNameWithoutExtension(info));
        // The copies were made alike, so the trashed file must match the kept copy's size.
        Assert.Equal(new FileInfo(paths.Single(path => path != gone)).Length, new FileInfo(trashed).Length);
        Assert.Empty(said);
        Assert.Equal(0, groups);
    }
}
