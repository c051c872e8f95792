/*
 * Builds the library window's pop-up menus and keeps track of which group headings are
 * highlighted. The sort, heading and favorites controls write the user's choice into `_settings`,
 * save it, refresh the toolbar through `UpdateGroupFoldersButton` and rebuild the list. The
 * right-click handler picks one of several menus: one for a remote playlist song, one for headings
 * or empty space, or the shared song menu. The song menu's per-selection entries are tracked in
 * `_songMenuItems` so the next opening can strip them out. Heading clicks and song selection both
 * go through `HighlightFolders`, which keeps `_highlightedFolders`, `_folderAnchor` and each
 * heading's `IsHighlighted` in step, and each clears the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Track = Lucent.Playlist.Track;
using Lucent.Settings;

namespace Lucent.Mac;

public partial class LibraryWindow : ToolWindow
{
    /// <summary>
    /// Builds a new menu on every click, so the check marks always reflect the current settings
    /// rather than a stale menu.
    /// </summary>
    private void OnSortMenu(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = SortButton,
            Placement = PlacementMode.Bottom
        };
        // While playlists are shown, only the remote playlist sorts are offered, and the method
        // returns before the tag sort and column entries are added.
        if (ShowingPlaylists)
        {
            foreach (var sort in RemotePlaylistSorts.All)
            {
                var item = new MenuItem
                {
                    Header = RemotePlaylistSorts.Label(sort),
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = sort == _settings.RemotePlaylistSort
                };
                // Each handler captures its own `sort`, because a C# foreach variable is fresh on
                // every iteration, so each item applies the sort it is labelled with.
                item.Click += (_, _) =>
                {
                    _settings.RemotePlaylistSort = sort;
                    _settings.Save();
                    UpdateGroupFoldersButton();
                    ShowRemoteRows();
                };
                menu.Items.Add(item);
            }
            menu.Open(SortButton);
            return;
        }
        foreach (var sort in LibrarySorts.All)
        {
            var item = new MenuItem
            {
                Header = LibrarySorts.Label(sort),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = sort == _settings.LibrarySort && _settings.LibrarySortColumn == null
            };
            item.Click += (_, _) =>
            {
                _settings.LibrarySort = sort;
                // Clearing the column sort is what lets the preset take effect; it also matches
                // the condition the check marks are built from.
                _settings.LibrarySortColumn = null;
                _settings.Save();
                SortLabel.Text = LibrarySorts.Label(sort);
                UpdateColumnHeadings();
                RebuildLibraryView();
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(SortByTagMenu());
        menu.Items.Add(ColumnsMenu());
        menu.Open(SortButton);
    }

    private void OnToggleGroupFolders(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = GroupFoldersButton,
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };
        // Nothing is ticked while playlists are shown, because headings there are not the
        // library's grouping.
        foreach (var grouping in LibraryGroups.All)
        {
            var item = new MenuItem
            {
                Header = LibraryGroups.Label(grouping),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = !ShowingPlaylists && _settings.GroupLibraryByFolder && _settings.LibraryGrouping == grouping
            };
            item.Click += (_, _) => SetLibraryHeadings(true, grouping);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var off = new MenuItem
        {
            Header = "No headings",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = !ShowingPlaylists && !_settings.GroupLibraryByFolder
        };
        // Turning headings off keeps the current grouping, so turning them back on restores the
        // same kind of heading.
        off.Click += (_, _) => SetLibraryHeadings(false, _settings.LibraryGrouping);
        menu.Items.Add(off);
        menu.Open(GroupFoldersButton);
    }

    /// <summary>Sets the library's headings. While a playlist is shown, the window switches back to the
    /// library instead of saving and regrouping here.</summary>
    private void SetLibraryHeadings(bool on, LibraryGrouping grouping)
    {
        // Both settings are written before the playlist check, so switching back to the library
        // already sees the new grouping.
        _settings.GroupLibraryByFolder = on;
        _settings.LibraryGrouping = grouping;
        // The old highlight is dropped because heading names change when the grouping does, and
        // stale names would match nothing.
        HighlightFolders(Array.Empty<string>());

        if (ShowingPlaylists)
        {
            SetShowingPlaylists(false);
            return;
        }
        _settings.Save();
        UpdateGroupFoldersButton();
        RebuildLibraryView();
    }

    private void UpdateGroupFoldersButton()
    {
        // Called after every setting change here, so it derives every toolbar state from
        // `_settings` and `ShowingPlaylists` alone.
        GroupFoldersButton.SetResourceReference(ForegroundProperty,
            _settings.GroupLibraryByFolder && !ShowingPlaylists ? "AccentBrush" : "FaintTextBrush");
        GroupFoldersButton.Content = LibraryGroups.ButtonLabel(_settings.LibraryGrouping);
        PlaylistsButton.SetResourceReference(ForegroundProperty, ShowingPlaylists ? "AccentBrush" : "FaintTextBrush");
        // In playlist view, sorting only makes sense when at least one row belongs to a remote
        // playlist, so the button is disabled otherwise.
        SortButton.IsEnabled = !ShowingPlaylists || _remoteItems.Any(item => item.RemotePlaylist != null);
        SortLabel.Text = ShowingPlaylists
            ? RemotePlaylistSorts.Label(_settings.RemotePlaylistSort)
            : LibraryItemComparer.LabelFor(_settings);
        ApplyColumns();
        FavoritesOnlyButton.SetResourceReference(ForegroundProperty,
            _settings.LibraryFavoritesOnly ? "AccentBrush" : "FaintTextBrush");
    }

    private void OnToggleFavoritesOnly(object? sender, RoutedEventArgs e)
    {
        // Flips the filter, saves it, then repaints the star button and list in the same order as
        // the other toggles.
        _settings.LibraryFavoritesOnly = !_settings.LibraryFavoritesOnly;
        _settings.Save();
        UpdateGroupFoldersButton();
        RebuildLibraryView();
    }

    /// <summary>A favorite was toggled from elsewhere — repaint the stars when only favorites are shown,
    /// since a song you just unstarred while they're all you see has to leave the list.</summary>
    public void FavoritesChanged()
    {
        if (_settings.LibraryFavoritesOnly)
            RebuildLibraryView();
    }

    private void OnLibraryMenuOpening(object? sender, ContextRequestedEventArgs e)
    {
        // Entries added by the previous opening are removed first; without this they would pile up
        // each time the menu opens.
        foreach (var item in _songMenuItems)
            LibraryMenu.Items.Remove(item);
        _songMenuItems.Clear();

        // Tag headings group by album-like tags rather than folders, so the same item is
        // relabelled to match.
        PlayFolderItem.Header = HeadingsAreTags ? "Play this album" : "Play this folder";

        // A song from a remote playlist gets its own menu.
        if (e.Source is Visual { } hit
            && hit.FindAncestorOfType<ListBoxItem>(true) is { DataContext: LibraryItem { RemotePlaylist: not null } column })
        {
            // Marking the event handled stops the window's shared `LibraryMenu` from opening on
            // top of this one.
            e.Handled = true;
            var remote = new ContextMenu
            {
                PlacementTarget = LibraryView,
                Placement = PlacementMode.Pointer
            };
            AddRemotePlaylistItems(remote.Items, column);
            LucentFullScreen.AddTo(remote, this);
            remote.Open(LibraryView);
            return;
        }

        // From here on, anything that is not a real song row gets the headings menu: a heading, a
        // placeholder row or empty space.
        var row = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        if (row is not { DataContext: LibraryItem { IsPlaceholder: false } })
        {
            e.Handled = true;
            // The folder comes from a heading's `Name` or a placeholder's `Folder`. A right-click
            // on an unhighlighted heading replaces the highlight with that one folder. A
            // right-click on one already highlighted keeps the whole multi-highlight, so the menu
            // acts on all of them.
            var folderHit = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext;
            var folder = folderHit is FolderHeading heading
                ? heading.Name
                : (folderHit as LibraryItem)?.IsPlaceholder == true ? ((LibraryItem)folderHit).Folder : null;
            if (folder != null && !_highlightedFolders.Contains(folder))
                HighlightFolders(new[] { folder });
            if (ShowingPlaylists)
                OpenPlaylistMenu();
            else if (HeadingsAreTags)
                OpenTagHeadingMenu();
            else
                OpenFolderMenu();
            return;
        }
        var items = SelectedLibraryItems();
        // With no player or no selected songs the menu is suppressed outright rather than shown
        // with dead entries.
        if (Player == null || items.Count == 0)
        {
            e.Handled = true;
            return;
        }
        (string label, bool exists) = Lucent.Editor.VideoEdit.EditorMenuItem(items[0].Path);
        OpenInEditorItem.Header = label;
        var local = items.Any(item => !Track.IsStreamedPath(item.Path));
        OpenInEditorItem.IsEnabled = exists && !Track.IsStreamedPath(items[0].Path);
        // A radio stream has no file to write and no size to count — the tag editor and converter need
        // at least one song with a file behind it.
        EditInfoItem.IsEnabled = local;
        ConvertItem.IsEnabled = local;
        ShowFileItem.IsEnabled = !Track.IsStreamedPath(items[0].Path);
        // The playlist menu gets a factory rather than a list, so tracks are built on a background
        // task only when a playlist is actually chosen.
        _songMenuItems.Add(Player.FavoriteMenuItem(items.Select(item => item.Path).ToList()));
        _songMenuItems.Add(RatingMenu(items));
        _songMenuItems.Add(Player.AddToPlaylistMenu(this,
            () => Task.Run(() => items.Select(item => item.ToTrack()).ToList())));
        _songMenuItems.Add(new Separator());
        // The per-selection items go just below the `SongMenuItemsStart` marker, and `at++` keeps
        // their order. For example, with the marker at index 3 they land at 4, 5, 6 and 7.
        int at = LibraryMenu.Items.IndexOf(SongMenuItemsStart) + 1;
        foreach (var item in _songMenuItems)
            LibraryMenu.Items.Insert(at++, item);

        // In playlist view, songs are grouped by `Folder`. Each group's key and its paths go to
        // `RemoveFromPlaylist` in one call per group.
        if (ShowingPlaylists)
        {
            var remove = new MenuItem { Header = "Remove from playlist" };
            remove.Click += (_, _) =>
            {
                foreach (var group in items.GroupBy(item => item.Folder))
                    Player?.RemoveFromPlaylist(group.Key, group.Select(item => item.Path).ToList());
            };
            // Appended items are also recorded in `_songMenuItems`, so the next opening removes
            // them along with the inserted ones.
            foreach (var item in new Control[] { new Separator(), remove })
            {
                LibraryMenu.Items.Add(item);
                _songMenuItems.Add(item);
            }
            return;
        }
        // Directories are compared without case, so two songs in the same folder under different
        // spellings count once.
        var directories = items.Select(item => item.Directory).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var item in new Control[]
        {
            new Separator(),
            AddFolderMenuItem(),
            RemoveFoldersMenuItem(directories)
        })
        {
            LibraryMenu.Items.Add(item);
            _songMenuItems.Add(item);
        }
    }

    /// <summary>Menu for the music under the highlighted tag headings: play it or add it to the queue.</summary>
    private void OpenTagHeadingMenu()
    {
        // `Distinct` stops a song that sits under several highlighted headings from being played
        // or queued twice. With no songs, no menu opens, and the caller has already handled the
        // event, so nothing shows.
        var chosen = HighlightedGroups();
        var songs = chosen.SelectMany(group => group.Items).Distinct().ToList();
        if (songs.Count == 0)
            return;

        var menu = new ContextMenu { PlacementTarget = LibraryView, Placement = PlacementMode.Pointer };
        var noun = LibraryGroups.Noun(_settings.LibraryGrouping);
        // The noun is pluralized by adding "s". For example, two highlighted headings with noun
        // "album" read "Play these albums".
        var play = new MenuItem { Header = chosen.Count == 1 ? $"Play this {noun}" : $"Play these {noun}s" };
        play.Click += (_, _) => Player?.PlayDroppedPaths(
            songs.Select(item => item.Path));
        var queue = new MenuItem { Header = "Add to queue" };
        queue.Click += (_, _) => AddToQueue(songs);
        menu.Items.Add(play);
        menu.Items.Add(queue);
        LucentFullScreen.AddTo(menu, this);
        menu.Open(LibraryView);
    }

    /// <summary>Menu for the headings of the folders highlighted. Adding and removing means the
    /// highlighted folders, or a new folder when none are highlighted.</summary>
    private void OpenFolderMenu()
    {
        var menu = new ContextMenu { PlacementTarget = LibraryView, Placement = PlacementMode.Pointer };

        var chosen = HighlightedGroups();
        var songs = chosen.SelectMany(group => group.Items).Distinct().ToList();
        if (songs.Count > 0)
        {
            var play = new MenuItem { Header = chosen.Count == 1 ? "Play this folder" : "Play these folders" };
            // Play hands over the distinct folders rather than the songs, while Add to queue still
            // takes the songs themselves.
            play.Click += (_, _) => Player?.PlayDroppedPaths(songs.Select(item => item.Directory).Distinct());
            var queue = new MenuItem { Header = "Add to queue" };
            queue.Click += (_, _) => AddToQueue(songs);
            menu.Items.Add(play);
            menu.Items.Add(queue);
            menu.Items.Add(new Separator());
        }
        // Adding a folder is always offered, even when nothing is highlighted and the menu has no
        // play entries.
        menu.Items.Add(AddFolderMenuItem());
        if (songs.Count > 0)
        {
            // The folders' own headings may read as tags instead of bare paths.
            var remove = RemoveFoldersMenuItem(HighlightedDirectories());
            // The gesture is only displayed in the menu; the menu item does not bind the key
            // itself.
            remove.InputGesture = new KeyGesture(Key.Back);
            menu.Items.Add(remove);
        }
        if (RemoveAllFoldersMenuItem() is { } removeAll)
            menu.Items.Add(removeAll);
        menu.Items.Add(StoresMenuItem());

        // Folder-specific entries appear only for a single heading. Its directory falls back to
        // the first song's directory when the heading carries none.
        if (chosen.Count == 1 && songs.Count > 0)
        {
            var directory = chosen[0].Directory ?? songs[0].Directory;
            menu.Items.Add(new Separator());
            if (ListTogetherMenuItem(directory) is { } together)
                menu.Items.Add(together);
            var show = new MenuItem { Header = "Show in Finder" };
            show.Click += (_, _) => Player?.ShowInExplorer(directory);
            menu.Items.Add(show);
        }
        LucentFullScreen.AddTo(menu, this);
        menu.Open(LibraryView);
    }

    private void OnFolderHeadingMouseDown(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses on a heading row are acted on; every other press falls through
        // untouched.
        if (!e.GetCurrentPoint(LibraryView).Properties.IsLeftButtonPressed)
            return;
        if (e.Source is not Visual visual)
            return;
        var row = visual.FindAncestorOfType<ListBoxItem>(true);
        if (row?.DataContext is not FolderHeading heading)
            return;

        var name = heading.Name;
        var modifiers = e.KeyModifiers;
        // A Shift-click extends from the anchor through the clicked heading in display order. For
        // example, with names A, B, C, D, anchor D and a click on B: from=3 and to=1, so the range
        // is B, C, D. Adding Command as well adds that range to the existing highlight.
        if (modifiers.HasFlag(KeyModifiers.Shift) && _folderAnchor != null)
        {
            var names = GroupNames();
            var from = names.FindIndex(n => string.Equals(n, _folderAnchor, StringComparison.OrdinalIgnoreCase));
            var to = names.IndexOf(name);
            // If the anchor is no longer among the headings, the Shift-click changes nothing but
            // is still marked handled below.
            if (from >= 0 && to >= 0)
            {
                var range = names.GetRange(Math.Min(from, to), Math.Abs(to - from) + 1);
                HighlightFolders(modifiers.HasFlag(KeyModifiers.Meta)
                    ? _highlightedFolders.Concat(range)
                    : range, keepAnchor: true);
            }
        }
        else if (modifiers.HasFlag(KeyModifiers.Meta) || modifiers.HasFlag(KeyModifiers.Shift))
        {
            var next = _highlightedFolders.ToList();
            // `Remove` returns false when the name was absent, so this one step toggles the
            // heading in or out. The clicked heading then becomes the new anchor.
            if (!next.Remove(name))
                next.Add(name);
            HighlightFolders(next);
            _folderAnchor = name;
        }
        else
        {
            // A plain click in playlist or tag view only clears highlights. In folder view it
            // highlights just this heading and clears the song selection. Neither path marks the
            // event handled.
            HighlightFolders(ShowingPlaylists || HeadingsAreTags ? Array.Empty<string>() : new[] { name });
            if (ShowingPlaylists || HeadingsAreTags)
                return;
            LibraryView.SelectedItems?.Clear();
            LibraryView.Focus();
            return;
        }
        // Only the modifier clicks mark the event handled and then clear any song selection, so
        // the highlight and a song selection never coexist.
        e.Handled = true;
        LibraryView.SelectedItems?.Clear();
        LibraryView.Focus();
    }

    /// <summary>Paints the light color on the headings of the named folders. <paramref name="keepAnchor"/>
    /// is for Shift-clicks so the anchor for the next one stays where it was.</summary>
    private void HighlightFolders(IEnumerable<string> names, bool keepAnchor = false)
    {
        // The names are copied before clearing, because a Shift-Command click passes a lazy
        // `Concat` over `_highlightedFolders` itself, and clearing first would empty it.
        var chosen = names.ToList();
        _highlightedFolders.Clear();
        _highlightedFolders.UnionWith(chosen);
        // Without `keepAnchor`, the anchor becomes the last name given, or null when the list is
        // empty.
        if (!keepAnchor)
            _folderAnchor = chosen.LastOrDefault();

        // Each heading's flag is set from set membership, so headings not named are switched off
        // too.
        foreach (var group in _groups)
            group.IsHighlighted = _highlightedFolders.Contains(group.Name);
        UpdateLibraryStatus();
    }

    /// <summary>
    /// Display-order heading names, used to turn the anchor and clicked heading into a range.
    /// </summary>
    private List<string> GroupNames() => _groups.Select(group => group.Name).ToList();

    /// <summary>
    /// Headings whose name is highlighted, kept in display order.
    /// </summary>
    private List<FolderHeading> HighlightedGroups() =>
        _groups.Where(group => _highlightedFolders.Contains(group.Name)).ToList();

    /// <summary>The highlighted headings' own folders — a heading that reads as tags carries the path in
    /// its tooltip, never as its name.</summary>
    private List<string> HighlightedDirectories() =>
        HighlightedGroups().Select(group => group.Directory).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private void OnLibrarySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = LibraryView.SelectedItems;
        // A heading that enters the selection is removed again at once, and the method returns
        // before the highlight can be cleared.
        if (selected != null && e.AddedItems.OfType<FolderHeading>().Any())
        {
            // A side effect of a heading's own behavior: clicking it toggles the highlight, and that
            // selection glow is not something you chose.
            foreach (var heading in e.AddedItems.OfType<FolderHeading>().ToList())
                selected.Remove(heading);
            return;
        }

        // Selecting music is an action on that music.
        if (LibraryView.SelectedItems?.Count > 0 && _highlightedFolders.Count > 0)
            HighlightFolders(Array.Empty<string>());
    }

    /// <summary>Marks heading rows so they can be styled apart from the songs.</summary>
    private void OnRowPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // The index is range-checked, so a container prepared outside `_rows` simply loses the
        // heading class.
        e.Container.Classes.Set("heading", e.Index >= 0 && e.Index < _rows.Count && _rows[e.Index] is FolderHeading);
    }
}
