using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.ClassicSkins;
using Lucent.Editor;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class QueueWindow : ToolWindow
{
    /// <summary>
    /// Scrolls the remote list back to the song that is playing.
    /// </summary>
    private readonly PlayingRowScroll _remoteScroll;

    /// <summary>
    /// The list shown in the queue's place, or null while the queue itself is
    /// shown.
    /// </summary>
    private RemoteList? _remoteList;

    /// <summary>
    /// The songs in the remote list, in the order they are shown in, each
    /// carrying whether it is the one playing. Replaced when the list is.
    /// </summary>
    private List<RemoteListEntry> _remoteEntries = new();

    private RemoteTrack? _remotePlaying;

    private string? _remotePlayingTitle;
    private int _notice;

    // --- The Winamp 2.x playlist window, on the same panel -------------------

    private ClassicPlaylistFrame? _frame;
    private ClassicSurfaceView? _classicView;
    private bool _classicOn;
    private Grid? _classicRoot;
    private Grid? _classicLists;

    /// <summary>
    /// The controls that belong to the Lucent look — the title, the list
    /// itself and its buttons — kept while the Winamp look is showing, so the
    /// list can be put back exactly as it was.
    /// </summary>
    private object? _lucentContent;
    private Panel? _listsHome;
    private Size _lucentSize;
    private IDataTemplate? _lucentRow;
    private IDataTemplate? _lucentRemoteRow;

    /// <summary>
    /// What the frame was showing when it was last laid out.
    /// </summary>
    private object? _shownState;

    public QueueWindow()
    {
        InitializeComponent();
        Chrome.UseLucentFrame(this);
        PlacementName = "Queue";
        LucentFullScreen.AddTo(QueueMenu, this);
        _remoteScroll = new PlayingRowScroll(RemoteListView);

        // A right-click over the list gets a menu of the rows there, not of
        // the whole window or of nothing at all.
        PlaylistView.AddHandler(
            ContextRequestedEvent, OnQueueMenuOpening, RoutingStrategies.Tunnel);
        RemoteListView.AddHandler(
            ContextRequestedEvent, OnRemoteMenuOpening, RoutingStrategies.Tunnel);
    }

    protected override void OnMusicDropped(IReadOnlyList<string> paths, object? over)
    {
        Player?.AddDroppedPaths(paths, this);
    }

    /// <summary>
    /// What is selected in the queue, in the order it is there in.
    /// </summary>
    public List<PlaylistEntry> SelectedEntries()
    {
        // A set gives quick lookups. The result then follows the queue's own order, not the order
        // the rows were clicked in.
        var selected = new HashSet<PlaylistEntry>(
            PlaylistView.SelectedItems?.OfType<PlaylistEntry>()
            ?? Enumerable.Empty<PlaylistEntry>());
        return PlaylistView.Items
            .OfType<PlaylistEntry>().Where(selected.Contains).ToList();
    }

    private void OnPlaylistsMenu(object? sender, RoutedEventArgs e)
    {
        if (Player == null)
        {
            return;
        }
        var menu = new ContextMenu
        {
            PlacementTarget = PlaylistsButton,
            Placement = PlacementMode.Bottom,
        };
        Player.FillPlaylistsMenu(menu, this);
        menu.Open(PlaylistsButton);
    }

    private readonly List<Control> _songMenuItems = new();

    /// <summary>
    /// Right-clicking a song in the queue gets the same menu a song gets
    /// elsewhere. The part that isn't about songs — Add Files, Add Folder,
    /// Clear Queue — always sits underneath.
    /// </summary>
    private void OnQueueMenuOpening(object? sender, ContextRequestedEventArgs e)
    {
        foreach (var item in _songMenuItems)
        {
            QueueMenu.Items.Remove(item);
        }
        _songMenuItems.Clear();

        var entries = SelectedEntries();
        // With no player or no selection, the menu is suppressed rather than shown with nothing
        // that applies to the songs.
        if (Player == null || entries.Count == 0)
        {
            e.Handled = true;
            return;
        }
        var tracks = entries.Select(entry => entry.Track).ToList();
        ShowEditorItem(tracks[0].Path);

        // Edit Info and Convert stay enabled if any selected song is local. Show File and the
        // editor item look only at the first selected song.
        var local = tracks.Any(track => !track.IsStreamed);
        EditInfoItem.IsEnabled = local;
        ConvertItem.IsEnabled = local;
        ShowFileItem.IsEnabled = !tracks[0].IsStreamed;

        _songMenuItems.Add(Player.FavoriteMenuItem(
            tracks.Select(track => track.Path).ToList()));
        _songMenuItems.Add(Player.AddToPlaylistMenu(
            this, () => Task.FromResult(tracks)));
        _songMenuItems.Add(new Separator());

        // The song items go just below SongMenuItemsStart, so the fixed items stay underneath.
        // They are removed again at the start of every opening, so items from an earlier
        // right-click never pile up.
        var insertAt = QueueMenu.Items.IndexOf(SongMenuItemsStart) + 1;
        foreach (var item in _songMenuItems)
        {
            QueueMenu.Items.Insert(insertAt++, item);
        }
    }

    private void OnAddFiles(object? sender, RoutedEventArgs e)
    {
        Player?.AddFilesFromDialog(this);
    }

    private void OnAddFolder(object? sender, RoutedEventArgs e)
    {
        Player?.AddFolderFromDialog(this);
    }

    private void OnClearQueue(object? sender, RoutedEventArgs e)
    {
        Player?.ClearQueue();
    }

    /// <summary>
    /// Double-clicking a song in the queue plays it.
    /// </summary>
    private void OnPlaylistDoubleClick(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Control source)
        {
            return;
        }
        if (source.FindAncestorOfType<ListBoxItem>(includeSelf: true)
                is { DataContext: PlaylistEntry entry })
        {
            Player?.PlayEntry(entry);
        }
    }

    /// <summary>
    /// The right-click menu has a Play of its own, which plays the selected
    /// song.
    /// </summary>
    private void OnPlaySelected(object? sender, RoutedEventArgs e)
    {
        if (PlaylistView.SelectedItem is PlaylistEntry entry)
        {
            Player?.PlayEntry(entry);
        }
    }

    private void OnRemoveSelected(object? sender, RoutedEventArgs e)
    {
        Player?.RemoveFromQueue(SelectedEntries());
    }

    private void OnEditInfo(object? sender, RoutedEventArgs e)
    {
        Player?.EditInfo(SelectedEntries().Select(entry => entry.Track.Path));
    }

    /// <summary>
    /// The editor item takes its wording from the editor, and is enabled only
    /// for what isn't a streamed track.
    /// </summary>
    private void ShowEditorItem(string path)
    {
        var (header, enabled) = VideoEdit.EditorMenuItem(path);
        OpenInEditorItem.Header = header;
        OpenInEditorItem.IsEnabled = enabled && !Lucent.Playlist.Track.IsStreamedPath(path);
    }

    private void OnOpenInEditor(object? sender, RoutedEventArgs e)
    {
        if (SelectedEntries().FirstOrDefault() is { } entry)
        {
            Player?.OpenInEditor(this, entry.Track.Path);
        }
    }

    private void OnConvert(object? sender, RoutedEventArgs e)
    {
        Player?.ConvertFiles(
            this, SelectedEntries().Select(entry => entry.Track.Path).ToList());
    }

    private void OnShowInExplorer(object? sender, RoutedEventArgs e)
    {
        if (PlaylistView.SelectedItem is PlaylistEntry entry)
        {
            Player?.ShowInExplorer(entry.Track.Path);
        }
    }

    private void OnPlaylistKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && PlaylistView.SelectedItem is PlaylistEntry entry)
        {
            Player?.PlayEntry(entry);
            e.Handled = true;
        }
        else if (e.Key is Key.Delete or Key.Back)
        {
            Player?.RemoveFromQueue(SelectedEntries());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Whether a remote list is shown in the queue's place.
    /// </summary>
    public bool ShowingRemoteList => _remoteList != null;

    /// <summary>
    /// Puts a list in the queue's place (and the queue back when there is
    /// none) and marks what's playing in it. Marking a song is visual only —
    /// it never changes what's next up or what gets played.
    /// </summary>
    public void ShowRemoteList(
        string appName, RemoteList? list, RemoteTrack? playing)
    {
        var listChanged = list != _remoteList;
        // The same list is told apart from a changed one by Id and Name, not by reference. A
        // refreshed copy of the list the user is already looking at counts as the same, so it
        // doesn't jump.
        var sameList = list != null && _remoteList != null
            && list.Id == _remoteList.Id && list.Name == _remoteList.Name;
        // This must be read before FillRemoteEntries replaces the entries, since new entries start
        // unmarked.
        var hadCurrent = _remoteEntries.Any(entry => entry.IsCurrent);
        if (listChanged)
        {
            _remoteList = list;
            FillRemoteEntries();
            var remote = list != null;
            PlaylistView.IsVisible = !remote;
            RemoteListView.IsVisible = remote;
            AddFilesButton.IsVisible = AddFolderButton.IsVisible
                = ClearQueueButton.IsVisible = !remote;
            if (remote)
            {
                EmptyPlaylistHint.IsVisible = false;
            }
            ShowRemoteNote(list?.Note);
            ShowSortButton();
            RemotePlayItem.Header = "Play in " + appName;
            QueueTitle.Text = list == null ? "QUEUE" : appName.ToUpperInvariant();
            if (list != null)
            {
                QueueCount.Text = list.CountText;
            }
        }

        // Playing songs are compared by trimmed, lower-cased title, so a new RemoteTrack object
        // for the same song doesn't count as a song change.
        var title = playing?.Title.Trim().ToLowerInvariant();
        var songChanged = title != _remotePlayingTitle;
        _remotePlaying = playing;
        _remotePlayingTitle = title;
        if (listChanged || songChanged)
        {
            // The list is scrolled to the marked song when the song changed, when a different list
            // arrived, or when nothing was marked before. The scroll glides only for a song change
            // within the same list (or with no list change at all); a new list jumps there
            // instead.
            MarkRemotePlaying(
                songChanged || !sameList || !hadCurrent,
                songChanged && (!listChanged || sameList));
        }
    }

    /// <summary>
    /// The sort the shown list is in: the order the user has chosen when the
    /// list offers it, else the default.
    /// </summary>
    private RemoteListOrder ShownOrder =>
        _remoteList is { FollowsSong: false } list
        && Player?.RemoteListOrder is { } order
        && RemoteListSorting.OrdersFor(list).Contains(order)
            ? order
            : default;

    /// <summary>
    /// Puts the shown list's songs in its order.
    ///
    /// What's chosen survives a resort: the chosen entry is found again among
    /// the new rows rather than being left where it fell (otherwise SelectedItem
    /// would point at an entry that is no longer there).
    /// </summary>
    private void FillRemoteEntries()
    {
        // The chosen song is kept by track Id. A song listed more than once may be reselected on
        // its first occurrence after the resort. With nothing chosen, the selection is cleared.
        var chosen = (RemoteListView.SelectedItem as RemoteListEntry)?.Track.Id;
        var tracks = _remoteList == null
            ? (IReadOnlyList<RemoteTrack>)Array.Empty<RemoteTrack>()
            : RemoteListSorting.Sort(_remoteList.Tracks, ShownOrder);
        _remoteEntries = tracks.Select(track => new RemoteListEntry(track)).ToList();
        RemoteListView.ItemsSource = _remoteEntries;
        RemoteListView.SelectedItem = _remoteEntries.FirstOrDefault(
            entry => entry.Track.Id == chosen);
    }

    private void MarkRemotePlaying(bool scroll, bool glide)
    {
        RemoteListEntry? current = null;
        foreach (var entry in _remoteEntries)
        {
            // Only the first matching entry is marked. A song that appears twice in the list shows
            // as playing once.
            entry.IsCurrent = current == null && entry.Track.IsSameSong(_remotePlaying);
            current ??= entry.IsCurrent ? entry : null;
        }
        if (current == null)
        {
            // With nothing marked, any pending scroll to the old playing row is dropped.
            _remoteScroll.Forget();
            return;
        }
        if (scroll)
        {
            // The row is looked up again when the scroll runs rather than passed now, so it finds
            // the entry that is current at that time.
            _remoteScroll.Show(
                () => _remoteEntries.FirstOrDefault(entry => entry.IsCurrent),
                glide);
        }
    }

    /// <summary>
    /// The sort button shows only for a list that doesn't follow the song and
    /// has more than one track to sort.
    /// </summary>
    private void ShowSortButton()
    {
        SortButton.IsVisible = _remoteList is { FollowsSong: false, Tracks.Count: > 1 };
        SortButtonText.Text = RemoteListSorting.Name(ShownOrder);
    }

    private void OnSortMenu(object? sender, RoutedEventArgs e)
    {
        if (_remoteList is not { } list)
        {
            return;
        }
        var menu = new ContextMenu
        {
            PlacementTarget = SortButton,
            Placement = PlacementMode.Bottom,
        };
        foreach (var order in RemoteListSorting.OrdersFor(list))
        {
            var item = new MenuItem
            {
                Header = RemoteListSorting.Name(order),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = order == ShownOrder
            };
            item.Click += (_, _) => SortRemoteList(order);
            menu.Items.Add(item);
        }
        menu.Open(SortButton);
    }

    private void SortRemoteList(RemoteListOrder order)
    {
        if (Player is { } player)
        {
            player.RemoteListOrder = order;
        }
        FillRemoteEntries();
        ShowSortButton();
        MarkRemotePlaying(true, false);
    }

    /// <summary>
    /// Plays the selected song in the queue's list — double-clicking one does
    /// too, and so does pressing Return in it.
    /// </summary>
    private void PlayChosenRemoteSong()
    {
        if (RemoteListView.SelectedItem is RemoteListEntry { Track: var track })
        {
            Player?.PlayFromRemoteList(track);
        }
    }

    private void OnRemoteListDoubleClick(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Control source)
        {
            return;
        }
        if (source.FindAncestorOfType<ListBoxItem>(includeSelf: true)
                is { DataContext: RemoteListEntry { Track: var track } })
        {
            Player?.PlayFromRemoteList(track);
        }
    }

    private void OnRemoteListPlay(object? sender, RoutedEventArgs e)
    {
        PlayChosenRemoteSong();
    }

    private void OnRemoteListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            PlayChosenRemoteSong();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The song commands (Add to playlist, Copy link) apply to the song
    /// right-clicked on. Add to playlist is shown only when the player offers
    /// it, and is filled before the menu opens.
    /// </summary>
    private void OnRemoteMenuOpening(object? sender, ContextRequestedEventArgs e)
    {
        // The row under the pointer becomes the selection first, so the commands act on the song
        // right-clicked on rather than an earlier choice.
        if (e.Source is Control source
            && source.FindAncestorOfType<ListBoxItem>(includeSelf: true)
                is { DataContext: RemoteListEntry entry })
        {
            RemoteListView.SelectedItem = entry;
        }

        var track = (RemoteListView.SelectedItem as RemoteListEntry)?.Track;
        var canAdd = track != null && (Player?.ShowsAddToPlaylist ?? false);
        RemoteSongSeparator.IsVisible = RemoteShareItem.IsVisible = track != null;
        RemoteAddItem.IsVisible = canAdd;
        if (canAdd)
        {
            // The null-forgiving operator holds because canAdd is true only when track isn't null.
            Player?.FillAddToPlaylistMenu(RemoteAddItem, track!, ShowRemoteNotice);
        }
    }

    private void OnCopySongLink(object? sender, RoutedEventArgs e)
    {
        CopySong(withTitle: false);
    }

    private void OnCopySongAndLink(object? sender, RoutedEventArgs e)
    {
        CopySong(withTitle: true);
    }

    private void CopySong(bool withTitle)
    {
        if ((RemoteListView.SelectedItem as RemoteListEntry)?.Track is { } track)
        {
            Player?.CopySongLink(track, withTitle, ShowRemoteNotice);
        }
    }

    private async void ShowRemoteNotice(string text)
    {
        // Each notice takes a number. An older notice's delay ending after a newer one was shown
        // sees a different number and leaves the newer text visible.
        var number = ++_notice;
        RemoteListNote.Text = text;
        RemoteListNote.IsVisible = true;
        // A notice shows for two seconds.
        await Task.Delay(2000);
        if (number == _notice)
        {
            RemoteListNote.IsVisible = false;
        }
    }

    private void ShowRemoteNote(string? text)
    {
        // A null note hides the line. An empty string keeps it visible.
        RemoteListNote.Text = text ?? string.Empty;
        RemoteListNote.IsVisible = text != null;
    }

    // --- The Winamp 2.x playlist window, on the same panel -------------------

    public bool IsClassic => _classicOn;

    private void FitClassic()
    {
        // Scale is read before LayOutClassic. The window size is then the frame's pixel size times
        // the scale; for example, a frame 275 wide at scale 2 gives a width of 550.
        var scale = _classicView.Scale;
        LayOutClassic();
        Width = _frame!.Width * scale;
        Height = _frame.Height * scale;
    }

    private void FollowWindowSize()
    {
        if (!_classicOn)
        {
            return;
        }
        var scale = _classicView.Scale;
        var width = Bounds.Width;
        var height = Bounds.Height;
        // The window size is turned back into frame pixels. For example, at scale 2 a window 551
        // wide rounds to 276 pixels.
        var widthPixels = (int)Math.Round(width / scale);
        var heightPixels = (int)Math.Round(height / scale);
        // A zero or negative size, or one that rounds to the frame's current size, is ignored.
        // This way tiny resizes and early layout passes don't refill the frame.
        if (width <= 0 || height <= 0 ||
            (widthPixels == _frame!.Width && heightPixels == _frame.Height))
        {
            return;
        }
        _frame.Fill(widthPixels, heightPixels);
        LayOutClassic();
    }

    private void LayOutClassic()
    {
        var scale = _classicView.Scale;
        var (left, top, right, bottom) = _frame!.ListArea;
        // Row height and font size follow the scale, so the rows keep the skin's proportions at
        // any zoom.
        Resources["ClassicRowHeight"] = 13d * scale;
        Resources["ClassicFontSize"] = 9.5 * scale;
        // The list is inset to the frame's list area in window units. The extra 2 on top and 1 on
        // the bottom shift the rows inside the skin's border.
        _classicLists!.Margin = new Thickness(
            left * scale, (top + 2) * scale,
            (_frame.Width - left - right) * scale,
            (_frame.Height - top - bottom + 1) * scale);
        ShowClassicState(true);
    }

    public void ShowClassicState(
        ClassicPlayState state, TimeSpan position, TimeSpan duration, bool showRemaining)
    {
        // State updates while the classic look is off are dropped. _frame is only used when
        // _classicOn is set.
        if (!_classicOn)
        {
            return;
        }
        _frame!.PlayState = state;
        _frame.Position = position;
        _frame.Duration = duration;
        _frame.ShowRemaining = showRemaining;
        ShowClassicState(false);
    }

    /// <summary>
    /// The running time of the songs — all of them, or the chosen few, which
    /// is the "sel" bit at the edge of the Winamp window.
    /// </summary>
    private void UpdateRunningTime()
    {
        // The running time is kept only while the classic look shows, since only its frame
        // displays it.
        if (!_classicOn)
        {
            return;
        }
        var entries = PlaylistView.Items
            .OfType<PlaylistEntry>().ToList();
        var selected = new HashSet<PlaylistEntry>(SelectedEntries());
        // Both sums go through every song on each update. "Chosen" keeps the queue's order and
        // counts each selected entry once.
        var total = entries.Aggregate(
            TimeSpan.Zero, (sum, entry) => sum + entry.Track.Duration);
        var chosen = entries.Where(selected.Contains).Aggregate(
            TimeSpan.Zero, (sum, entry) => sum + entry.Track.Duration);
        _frame!.RunningTime =
            TimeFormat.Format(chosen) + "/" + TimeFormat.Format(total);
        ShowClassicState(true);
    }
}
