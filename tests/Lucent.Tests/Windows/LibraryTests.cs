using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac;
using Lucent.Mac.Library;
using Lucent.Playlist;
using Lucent.Settings;
using Lucent.Streaming;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class LibraryTests
{
    /// <summary>A folder linked before a restart is listed again by the player's library after it.</summary>
    [Fact]
    public async Task ALinkedFolderIsListedAfterARestart()
    {
        var folder = TestFiles.Folder("linked");
        TestFiles.Tagged(Path.Combine(folder, "kept.wav"), tag => tag.Title = "kept");
        var settings = AppSettings.Load();
        settings.LibraryFolders.Add(folder);
        settings.Save();

        var listed = await HeadlessApp.Session.Dispatch(async () =>
        {
            var player = new MainWindow();
            player.Show();
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.L });
            var window = player.OwnedWindows.OfType<LibraryWindow>().Single();
            var result = await Waiting.Until(() => Rows(window).Contains("kept"), 100, 50);
            // Closed again, since the player remembers it open for the next run.
            player.HandleShortcut(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.L });
            player.Close();
            return result;
        }, CancellationToken.None);
        settings = AppSettings.Load();
        settings.LibraryFolders.Remove(folder);
        settings.Save();

        Assert.True(listed);
    }

    /// <summary>A folder in the library shows under its heading, each song with the columns chosen.</summary>
    [Fact]
    public void FolderSongsAreListedUnderTheirHeadingWithTheirColumns()
    {
        var (rows, texts) = WithWindow(["first", "second"], async window =>
        {
            var list = window.FindControl<ListBox>("LibraryView")!;
            return (Rows(window), list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToHashSet());
        });

        Assert.StartsWith("# ", rows[0]);
        Assert.Equal(["first", "second"], rows.Skip(1).Order());
        Assert.Subset(texts, new HashSet<string?> { "first", "second", "Artist first", "Artist second" });
    }

    /// <summary>Typing in the search box keeps only the songs that match.</summary>
    [Fact]
    public void SearchKeepsTheSongsThatMatch()
    {
        var rows = WithWindow(["alpha", "beta", "alphabet"], async window =>
        {
            window.FindControl<TextBox>("SearchBox")!.Text = "alpha";
            await Task.Delay(400);
            return Rows(window).Skip(1).Order().ToList();
        });

        Assert.Equal(["alpha", "alphabet"], rows);
    }

    /// <summary>Clicking the Title heading sorts by title, and clicking it again the other way.</summary>
    [Fact]
    public void TitleHeadingSortsOneWayThenTheOther()
    {
        var (first, second) = WithWindow(["b", "c", "a"], async window =>
        {
            var heading = window.FindControl<TextBlock>("TitleHeading")!;
            Release(heading);
            var first = Rows(window).Skip(1).ToList();
            Release(heading);
            return (first, Rows(window).Skip(1).ToList());
        });

        Assert.Equal(["a", "b", "c"], first);
        Assert.Equal(["c", "b", "a"], second);
    }

    /// <summary>Grouped by artist, each artist heads their songs, and a closed heading hides them.</summary>
    [Fact]
    public void ArtistHeadingsOpenAndClose()
    {
        var (grouped, closed) = WithWindow(["one/Ann", "two/Bo", "three/Ann"], async window =>
        {
            var grouped = Rows(window);
            window.FindControl<ListBox>("LibraryView")!.Items.OfType<FolderHeading>().First(h => h.Name == "Ann").IsExpanded = false;
            return (grouped, Rows(window));
        }, LibraryGrouping.Artists);

        Assert.Equal(5, grouped.Count);
        Assert.Equal(["# Ann", "one", "three"], grouped.SkipWhile(row => row != "# Ann").Take(3).Order());
        Assert.Equal(3, closed.Count);
        Assert.Contains("# Ann", closed);
    }

    /// <summary>Grouped by album, playing one album's heading plays only its songs, not the others in their folder.</summary>
    [Fact]
    public void PlayingAnAlbumHeadingPlaysOnlyItsSongs()
    {
        var (shown, queued) = WithWindow(["b2/Ann/Blue", "r1/Ann/Red", "b1/Ann/Blue"], async window =>
        {
            var player = new MainWindow();
            player.Show();
            window.Player = player;
            // The player's saved queue goes in ahead of what is played meanwhile, so it is let in first.
            var restored = typeof(MainWindow).GetField("_queueRestored", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            await Waiting.Until(() => (bool)restored.GetValue(player)!, 100, 50);
            var list = window.FindControl<ListBox>("LibraryView")!;
            var blue = list.Items.OfType<FolderHeading>().Single(h => h.Name.StartsWith("Blue"));
            ContextMenu? opened = null;
            using (MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu))
                list.ContainerFromItem(blue)!.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent });
            opened!.Items.OfType<MenuItem>().First(item => Equals(item.Header, "Play this album")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            opened.Close();
            var queue = (System.Collections.ObjectModel.ObservableCollection<PlaylistEntry>)typeof(MainWindow)
                .GetField("_playlist", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(player)!;
            await Waiting.Until(() => queue.Count > 0, 100, 50);
            // Given time to take in any more songs, so a queue that keeps growing is caught.
            await Task.Delay(200);
            var shown = Rows(window).SkipWhile(row => row != "# " + blue.DisplayName).Skip(1).TakeWhile(row => !row.StartsWith("# ")).ToList();
            var queued = queue.Select(entry => entry.Track.Title).ToList();
            player.Close();
            return (shown, queued);
        }, LibraryGrouping.Albums);

        Assert.Equal(["b1", "b2"], shown.Order());
        Assert.Equal(shown, queued);
    }

    /// <summary>The playlist view lists each saved playlist under its name, with its songs in its order.</summary>
    [Fact]
    public void SavedPlaylistIsListedWithItsSongs()
    {
        var name = "Road trip " + Guid.NewGuid().ToString("N")[..6];
        var folder = TestFiles.Folder("saved");
        SavedPlaylists.Write(name, new[] { "second", "first" }.Select(title =>
            Track.FromFile(TestFiles.Tagged(Path.Combine(folder, title + ".wav"), tag => tag.Title = title))));

        var rows = WithWindow([], async window =>
        {
            await Waiting.Until(() => Rows(window).Contains("# " + name), 200, 20);
            return Rows(window);
        }, playlists: true);

        Assert.Equal(["# " + name, "second", "first"], rows.SkipWhile(row => row != "# " + name).Take(3));
    }

    /// <summary>The column heading's menu adds a column, and resets a dragged width to the standard one.</summary>
    [Fact]
    public void ColumnMenuAddsAColumnAndResetsWidths()
    {
        var settings = new AppSettings { LibraryColumnsShown = [LibraryColumn.Artist], ColumnWidths = { ["Artist"] = 300 } };
        var (dragged, album, reset) = WithWindow(["one"], async window =>
        {
            var dragged = LibraryColumns.Width(LibraryColumn.Artist);
            Choose(window, "Album");
            Choose(window, "Reset column widths");
            return (dragged, settings.LibraryColumnsShown.Contains(LibraryColumn.Album), LibraryColumns.Width(LibraryColumn.Artist));
        }, settings: settings);

        Assert.Equal(300, dragged);
        Assert.True(album);
        Assert.Equal(LibraryColumns.StandardWidth(LibraryColumn.Artist), reset);
    }

    /// <summary>Opens the column heading's menu and clicks the item with this header.</summary>
    private static void Choose(LibraryWindow window, string header)
    {
        ContextMenu? opened = null;
        using var watch = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu);
        window.FindControl<Grid>("ColumnHeader")!.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent });
        opened!.Items.OfType<MenuItem>().First(item => Equals(item.Header, header)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        opened.Close();
    }

    /// <summary>The end of a left click on the control (text draws nothing to hit in the headless look).</summary>
    private static void Release(Control control) =>
        control.RaiseEvent(new PointerReleasedEventArgs(control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            (Visual)control.GetVisualRoot()!, new Point(1, 1), 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));

    private static List<string> Rows(LibraryWindow window) =>
        window.FindControl<ListBox>("LibraryView")!.Items
            .Select(row => row switch { FolderHeading h => "# " + h.DisplayName, LibraryItem i => i.Title, _ => "?" }).ToList();

    /// <summary>
    /// A library window over a folder of songs with these titles, each by "Artist title" unless
    /// given as "title/artist" (or "title/artist/album" for an album too), the Artist column shown.
    /// </summary>
    private static T WithWindow<T>(string[] songs, Func<LibraryWindow, Task<T>> use, LibraryGrouping grouping = LibraryGrouping.Folders, bool playlists = false, AppSettings? settings = null)
    {
        var folder = TestFiles.Folder("library");
        foreach (var song in songs)
        {
            var (title, artist, album) = song.Split('/') switch
            {
                [var t, var a, var b] => (t, a, b),
                [var t, var a] => (t, a, null),
                _ => (song, "Artist " + song, (string?)null)
            };
            TestFiles.Tagged(Path.Combine(folder, title + ".wav"), tag =>
            {
                tag.Title = title;
                tag.Performers = [artist];
                if (album != null)
                    tag.Album = album;
            });
        }

        return HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new LibraryWindow();
            using var library = await Scanned.Library(folder,
                library => window.Attach(library, settings ?? new AppSettings { LibraryColumnsShown = [LibraryColumn.Artist], LibraryGrouping = grouping, LibraryShowPlaylists = playlists }));
            window.Show();
            await Task.Delay(50);
            try { return await use(window); }
            finally { window.Close(); }
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// An open Spotify playlist draws each song's title, cells and length under their headings, the title as the
    /// library's own stands under its heading.
    /// </summary>
    [Fact]
    public void SpotifyPlaylistSongsShowTheirTitlesCellsAndLengthsUnderTheirHeadings()
    {
        RemoteTrack[] tracks = [new("t1", "Roygbiv", "Boards of Canada", "", TimeSpan.FromSeconds(151)), new("t2", "Olson", "", "", TimeSpan.FromSeconds(91))];
        var settings = new AppSettings { LibraryColumnsShown = [LibraryColumn.Artist], PlaylistColumnsShown = [PlaylistColumn.Artist] };
        var offsets = WithWindow(["first"], async window =>
        {
            double X(Visual visual) => visual.TranslatePoint(default, window)!.Value.X;
            double In(string list, Func<TextBlock, bool> which) => X(window.FindControl<ListBox>(list)!.GetVisualDescendants().OfType<TextBlock>().First(which));
            double Heading(string name) => X(window.FindControl<Control>(name)!);
            var library = In("LibraryView", t => t.Text == "first") - Heading("TitleHeading");
            typeof(LibraryWindow).GetMethod("ShowPlaylistPreview", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window,
                [RemoteApp.Spotify, new RemotePlaylist("p", "Mine", 2, null, false), new RemoteList("p", "Mine", tracks, null, false, null, null)]);
            await Task.Delay(50);
            return new[]
            {
                In("RemotePlaylistView", t => t.Text == "Roygbiv") - Heading("PlaylistTitleHeading") - library,
                In("RemotePlaylistView", t => t.Text == "Boards of Canada" && t.Classes.Contains("cell"))
                    - X(window.FindControl<StackPanel>("PlaylistColumnHeadings")!.GetVisualDescendants().OfType<TextBlock>().Single()),
                In("RemotePlaylistView", t => t.Text == tracks[0].DurationText) - Heading("PlaylistLengthHeading"),
            };
        }, settings: settings);

        Assert.Equal([0, 0, 0], offsets);
    }
}
