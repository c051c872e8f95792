using Avalonia.Controls;
using Avalonia.LogicalTree;
using Lucent.Mac;
using Lucent.Playlist;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class QueueTests
{
    /// <summary>The queue window lists the songs queued, and the selection comes back in queue order.</summary>
    [Fact]
    public void QueueIsListedAndSelectedInItsOrder()
    {
        var folder = TestFiles.Folder("queue");
        var entries = new[] { "one", "two", "three" }
            .Select(name => new PlaylistEntry(Track.FromFile(TestFiles.Wav(Path.Combine(folder, name + ".wav"))))).ToList();

        var (shown, selected) = HeadlessApp.Session.Dispatch<(List<string?>, List<string>)>(() =>
        {
            var queue = new QueueWindow();
            var list = queue.FindControl<ListBox>("PlaylistView")!;
            list.ItemsSource = entries;
            queue.Show();
            list.SelectedItems!.Add(entries[2]);
            list.SelectedItems.Add(entries[0]);
            var shown = queue.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).Where(entries.Select(e => e.Track.Title).Contains).ToList();
            var selected = queue.SelectedEntries().Select(entry => entry.Track.Title).ToList();
            queue.Close();
            return (shown, selected);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(["one", "two", "three"], shown);
        Assert.Equal(["one", "three"], selected);
    }

    /// <summary>In Lucent's own look a queue row's title is drawn in the theme's text colour.</summary>
    [Fact]
    public void QueueRowsUseTheThemesTextColour()
    {
        var entry = new PlaylistEntry(Track.FromFile(TestFiles.Wav(Path.Combine(TestFiles.Folder("queue-look"), "one.wav"))));

        var (foreground, text) = HeadlessApp.Session.Dispatch(() =>
        {
            var queue = new QueueWindow();
            queue.FindControl<ListBox>("PlaylistView")!.ItemsSource = new[] { entry };
            queue.Show();
            var row = queue.GetLogicalDescendants().OfType<TextBlock>().First(block => block.Text == "one");
            var result = (row.Foreground, queue.FindResource("TextBrush"));
            queue.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.NotNull(text);
        Assert.Same(text, foreground);
    }
}
