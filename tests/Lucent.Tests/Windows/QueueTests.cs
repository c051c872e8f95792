/*
 * Drives a QueueWindow headlessly with entries built from generated WAV files, filling its named
 * lists through ItemsSource directly. The tests check the titles it lists, the order
 * SelectedEntries returns, the colour of a row, and a remote row in both the window's own template
 * and the classic one.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Lucent.Mac;
using Lucent.Playlist;
using Lucent.Streaming;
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
            // Selected third and then first, so the expected ["one", "three"] shows that
            // SelectedEntries follows queue order, not selection order.
            list.SelectedItems!.Add(entries[2]);
            list.SelectedItems.Add(entries[0]);
            // Only text blocks whose text is a queued title are kept, so labels and headings
            // elsewhere in the window don't count.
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
            // FindResource looks the brush up from the window through its resources and theme;
            // Assert.Same then requires the row to use that very instance.
            var result = (row.Foreground, queue.FindResource("TextBrush"));
            queue.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.NotNull(text);
        Assert.Same(text, foreground);
    }

    /// <summary>A Spotify song in the queue's remote list is drawn with its title, in Lucent's look and the classic one.</summary>
    [Fact]
    public void RemoteSongsShowTheirTitles()
    {
        // A zero duration is enough, since only the title is checked.
        var entry = new RemoteListEntry(new RemoteTrack("t1", "Roygbiv", "Boards of Canada", "", TimeSpan.Zero));

        var (shown, classic) = HeadlessApp.Session.Dispatch(() =>
        {
            var queue = new QueueWindow();
            var list = queue.FindControl<ListBox>("RemoteListView")!;
            // Set visible before Show so the remote list takes part in layout and builds its rows.
            list.IsVisible = true;
            list.ItemsSource = new[] { entry };
            queue.Show();
            var shown = queue.GetLogicalDescendants().OfType<TextBlock>().Any(block => block.Text == "Roygbiv");
            // The classic template is built outside the window, so its DataContext is set by hand
            // before its bound Text is read.
            var row = (TextBlock)((IDataTemplate)queue.Resources["ClassicRemoteRow"]!).Build(entry)!;
            row.DataContext = entry;
            queue.Close();
            return (shown, row.Text);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(shown);
        Assert.Equal("Roygbiv", classic);
    }
}
