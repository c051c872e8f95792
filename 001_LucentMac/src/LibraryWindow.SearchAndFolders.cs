using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// The music library, in its own window.
/// </summary>
public partial class LibraryWindow : ToolWindow
{
    private void SetShowingPlaylists(bool show)
    {
        CloseRemotePlaylist();
        _settings.LibraryShowPlaylists = show;
        _settings.Save();
        HighlightFolders([]);
        UpdateGroupFoldersButton();
        RebuildLibraryView();
    }

    private void OpenPlaylistMenu()
    {
        // The menu opens at the pointer, so it shows where the user right-clicked in the list.
        var menu = new ContextMenu { PlacementTarget = LibraryView, Placement = PlacementMode.Pointer };
        // A remote row can be a placeholder, so remote rows are looked for before placeholders are
        // filtered out below.
        var hasRemote = HighlightedGroups()
            .SelectMany(group => group.Items).Any(IsRemoteRow);
        // Unlisted groups are not saved playlists, so they can be played but never renamed,
        // deleted or added to.
        var groups = HighlightedGroups()
            .Where(group => !LibraryFolders.IsUnlisted(group))
            .Select(group => group.Name).ToList();
        var songs = HighlightedGroups()
            .SelectMany(group => group.Items)
            .Where(item => !item.IsPlaceholder).ToList();

        if (songs.Count > 0)
        {
            // The header counts groups, which leaves out unlisted groups; with only those
            // highlighted it reads as plural.
            var play = new MenuItem { Header = groups.Count == 1
                ? "Play this playlist" : "Play these playlists" };
            // The click only acts when CloseWithMenuOpen returns false, so a close started while
            // the menu was open goes on unhindered.
            play.Click += (s, args) => { if (!CloseWithMenuOpen()) { StartPlaying(songs); } };

            var queue = new MenuItem { Header = "Add to queue" };
            queue.Click += (s, args) => { if (!CloseWithMenuOpen()) { AddToQueue(songs); } };

            menu.Items.Add(play);
            menu.Items.Add(queue);
        }

        // Renaming and adding songs need exactly one playlist by name, so these items are left out
        // when several are highlighted.
        if (groups.Count == 1)
        {
            // Player is read once, so every handler below uses the same player that decided
            // whether these items were shown.
            var player = Player;
            if (player != null)
            {
                var name = groups[0];
                // A separator goes in only after something, so the menu never starts with one.
                if (menu.Items.Count > 0)
                {
                    menu.Items.Add(new Separator());
                }

                var add = new MenuItem { Header = "Add songs…" };
                add.Click += (s, args) => { if (!CloseWithMenuOpen()) { player.AddFilesToPlaylistFromDialog(this, name); } };

                var queued = new MenuItem { Header = "Add the queue's songs",
                    IsEnabled = player.QueueHasSongs };
                queued.Click += (s, args) => { if (!CloseWithMenuOpen()) { player.AddQueueToPlaylist(this, name); } };

                menu.Items.Add(add);
                menu.Items.Add(queued);
                menu.Items.Add(new Separator());

                var rename = new MenuItem { Header = "Rename…" };
                rename.Click += (s, args) => { if (!CloseWithMenuOpen()) { player.RenamePlaylist(this, name); } };

                var delete = new MenuItem { Header = "Delete playlist" };
                delete.Click += (s, args) => { if (!CloseWithMenuOpen()) { player.DeletePlaylist(this, name); } };

                menu.Items.Add(rename);
                menu.Items.Add(delete);
            }
        }

        if (hasRemote)
        {
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new Separator());
            }

            AddRemotePlaylistItems(menu.Items, null);
        }

        // New and Back are always offered, even when no group is highlighted.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        var newOne = new MenuItem { Header = "New playlist…" };
        newOne.Click += (s, args) => { if (!CloseWithMenuOpen()) { Player?.CreatePlaylist(this); } };
        menu.Items.Add(newOne);

        var back = new MenuItem { Header = "Back to library folders" };
        back.Click += (s, args) => { if (!CloseWithMenuOpen()) { SetShowingPlaylists(false); } };
        menu.Items.Add(back);

        LucentFullScreen.AddTo(menu, this);
        menu.Open(LibraryView);
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        string text = SearchBox.Text ?? string.Empty;
        ClearSearchButton.IsVisible = text.Length > 0;

        // After each pause in typing, look again at what the search matches, but not while the word
        // is still being typed.
        _searchTimer.Stop();
        // Timer is stopped first so a search started before the box emptied cannot run again
        // afterwards.
        if (text.Length == 0)
        {
            // Clearing the search puts everything back at once, instead of waiting a
            // moment for a search that no longer needs doing.
            ApplySearch();
        }
        else
        {
            _searchTimer.Start();
        }
    }

    private void ApplySearch()
    {
        _searchTimer.Stop();
        var words = SearchText.Words(SearchBox.Text);
        // Typing that leaves the same words, such as an added space, does not rebuild the view.
        if (words.SequenceEqual(_searchWords))
        {
            return;
        }

        _searchWords = words;
        // Before the view exists the words are only kept, and the first build of the view uses
        // them.
        if (_hasView)
        {
            RefreshView();
            UpdateLibraryStatus();
        }
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Escape out of the search box works out one step at a time: the first press gets
                // rid of what is in it, and the next one moves to the list.
                if (!string.IsNullOrEmpty(SearchBox.Text))
                {
                    SearchBox.Clear();
                    e.Handled = true;
                    return;
                }

                LibraryView.Focus();
                e.Handled = true;
                break;

            case Key.Enter:
            case Key.Down:
                // The search is run at once, so moving into the list does not land on rows the
                // timer had yet to filter.
                ApplySearch();
                var first = LibraryInViewOrder().FirstOrDefault();
                if (first != null)
                {
                    ListRows.Focus(LibraryView, first);
                }
                e.Handled = true;
                break;
        }
    }

    private void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    public void FocusSearch()
    {
        CloseRemotePlaylist();
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Meta)
        {
            FocusSearch();
            e.Handled = true;
            return;
        }

        // COMMAND+A highlights every folder heading in the library.
        if (e.Key == Key.A && e.KeyModifiers == KeyModifiers.Meta &&
            !SearchBox.IsKeyboardFocusWithin && _settings.GroupLibraryByFolder &&
            !ShowingPlaylists && !HeadingsAreTags)
        {
            // When songs are selected and no folder is highlighted, the list selects its rows as usual.
            if (_highlightedFolders.Count > 0 || LibraryView.SelectedItems is not { Count: > 0 })
            {
                HighlightFolders(GroupNames());
                e.Handled = true;
            }
        }
    }

    private void OnLinkLibraryFolder(object? sender, RoutedEventArgs e) => LinkLibraryFolder();

    private async void LinkLibraryFolder()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a music folder for your library",
            AllowMultiple = true,
        });
        // Picked folders with no local path are skipped; if none have one, nothing changes.
        var paths = folders.Select(folder => folder.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count == 0)
        {
            return;
        }

        await AddLibraryFolders(paths);
    }

    /// <summary>
    /// Adds folders to the library. When folders with others inside them are added and the
    /// setting says to ask, the player asks whether to list everything inside them under one
    /// heading, and the answer can be remembered for folders linked after that.
    /// </summary>
    private async Task AddLibraryFolders(IEnumerable<string> folders)
    {
        // Add returns false for a folder it does not take, so only folders that were really added
        // are asked about and given a together setting below.
        var added = folders.Where(folder => LibraryFolderList.Add(
            _settings.LibraryFolders, _settings.HiddenLibraryFolders, folder)).ToList();
        // Only the folders just added are asked about; folders that were linked before keep the
        // setting they already have.
        var nested = added.Where(LibraryFolderList.HasSubfolders).ToList();
        var choice = _settings.LibrarySubfolders;
        if (nested.Count > 0 && choice == LibrarySubfolders.Ask)
        {
            // The answer is used for this batch even when it is not remembered, so the next batch
            // with folders inside it asks again.
            var (asked, remember) = await SubfolderWindow.AskAsync(this, nested);
            choice = asked;
            if (remember)
            {
                _settings.LibrarySubfolders = choice;
            }
        }

        // Every added folder gets a setting written, including false for folders without
        // subfolders or when the choice is separate, so a stale entry for the same path cannot
        // leave it listed together.
        foreach (var folder in added)
        {
            LibraryFolderList.SetTogether(_settings.LibraryFoldersTogether, folder,
                choice == LibrarySubfolders.Together && nested.Contains(folder));
        }

        // Settings are saved before the library is told about the new folders, so a failed rescan
        // does not lose the link.
        ApplyLibraryFolders();
    }

    protected override async void OnMusicDropped(IReadOnlyList<string> paths, object? over)
    {
        // The folders join the library first, and when nothing was added the drop stops there and
        // no playlist is touched.
        int before = _settings.LibraryFolders.Count;
        await AddLibraryFolders(paths);
        int added = _settings.LibraryFolders.Count - before;

        // Dropped onto a playlist heading it joins that playlist as well; dropped anywhere else it
        // just joins the library.
        string? playlist = SavedPlaylistAt(over);
        if (added == 0 || playlist == null)
        {
            return;
        }

        var player = Player;
        if (player != null)
        {
            // Every dropped path joins, not only those that were added, so files already in the
            // library still join the playlist.
            await player.AddPathsToPlaylistAsync(playlist, paths, this);
        }
    }

    private string? SavedPlaylistAt(object? over)
    {
        if (!ShowingPlaylists || ShowingRemotePlaylist || over is not Visual visual)
        {
            return null;
        }

        // Only a local playlist row counts; a remote playlist row falls through to null, so
        // dropping onto it just adds to the library.
        string? name = visual.FindAncestorOfType<ListBoxItem>(true)?.DataContext switch
        {
            LibraryItem { RemotePlaylist: null } item => item.Folder,
            FolderHeading heading => heading.Name,
            _ => null,
        };

        // The name must match a saved playlist, so a heading with the same text as some other
        // group is not taken for one.
        return name != null && _savedPlaylistItems.Any(item => item.Folder == name) ? name : null;
    }

    /// <summary>
    /// Removes the folders from the library and drops the songs in them from it as well. The
    /// files themselves stay where they are.
    /// </summary>
    private void RemoveLibraryFolders(IEnumerable<string> folders)
    {
        // Each folder's files are dropped along with it, so songs linked one by one from inside it
        // go as well.
        foreach (var folder in folders)
        {
            LibraryFolderList.Remove(_settings.LibraryFolders, _settings.HiddenLibraryFolders, folder);
            LibraryFolderList.RemoveFilesIn(_settings.LibraryFiles, folder);
        }

        // Folders that are no longer linked are no longer listed together either.
        LibraryFolderList.ForgetUnlinked(_settings.LibraryFoldersTogether, _settings.LibraryFolders);
        HighlightFolders([]);
        ApplyLibraryFolders();
    }

    private void ApplyLibraryFolders()
    {
        _settings.Save();
        _library.SetFolders(_settings.LibraryFolders, _settings.HiddenLibraryFolders,
            _settings.LibraryFiles, _settings.LibraryFoldersTogether);
        UpdateLibraryStatus();
    }

    private void OnLibraryFolders(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = LibraryFoldersButton, Placement = PlacementMode.Bottom };

        // One item to take each folder that is in the library back out of it, and one to put back
        // each folder that has been left out.
        foreach (var folder in _settings.LibraryFolders.ToList())
        {
            var remove = new MenuItem { Header = "Remove " + LibraryFolderList.Name(folder) };
            ToolTip.SetTip(remove, folder);
            remove.Click += (_, _) => RemoveLibraryFolders([folder]);
            menu.Items.Add(remove);
        }

        foreach (var folder in _settings.HiddenLibraryFolders.ToList())
        {
            var bringBack = new MenuItem { Header = "Bring back " + LibraryFolderList.Name(folder) };
            ToolTip.SetTip(bringBack, folder);
            bringBack.Click += (_, _) =>
            {
                // Bringing a folder back goes through Add, which also takes it off the hidden
                // list.
                LibraryFolderList.Add(_settings.LibraryFolders, _settings.HiddenLibraryFolders, folder);
                ApplyLibraryFolders();
            };
            menu.Items.Add(bringBack);
        }

        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        var add = new MenuItem
        {
            Header = _settings.LibraryFolders.Count == 0
                ? "Link a music folder…"
                : "Link another folder…",
        };
        add.Click += (_, _) => LinkLibraryFolder();
        menu.Items.Add(add);

        // This is only offered once a choice has been remembered; while the setting is Ask there
        // is nothing to forget.
        if (_settings.LibrarySubfolders != LibrarySubfolders.Ask)
        {
            var forget = new MenuItem { Header = "Ask about folders inside new folders" };
            ToolTip.SetTip(forget, _settings.LibrarySubfolders == LibrarySubfolders.Together
                ? "New folders currently list everything inside them under one heading"
                : "New folders currently give each folder inside them its own heading");
            // Only the setting is saved; no folder is reloaded, because the choice applies only to
            // folders linked after this.
            forget.Click += (_, _) =>
            {
                _settings.LibrarySubfolders = LibrarySubfolders.Ask;
                _settings.Save();
            };
            menu.Items.Add(forget);
        }

        menu.Items.Add(StoresMenuItem());

        var import = new MenuItem { Header = "Import from another player…" };
        ToolTip.SetTip(import, "Bring playlists, play counts and ratings over from Apple Music, foobar2000, Plex or YouTube Music");
        import.Click += (_, _) => Player?.ShowImport();
        menu.Items.Add(import);

        // At least two songs are needed before anything can be a duplicate.
        var duplicates = new MenuItem { Header = "Find duplicates…", IsEnabled = _library.Items.Count > 1 };
        ToolTip.SetTip(duplicates, "List the songs that are in the library more than once, and move the extra copies to the Trash");
        duplicates.Click += (_, _) => FindDuplicates();
        menu.Items.Add(duplicates);

        var removeAll = RemoveAllFoldersMenuItem();
        if (removeAll != null)
        {
            menu.Items.Add(removeAll);
        }

        menu.Open(LibraryFoldersButton);
    }

    /// <summary>
    /// The item that takes every folder out of the library at once, asking first. It is not
    /// offered at all when there is nothing in the library to take out.
    /// </summary>
    private MenuItem? RemoveAllFoldersMenuItem()
    {
        if (_settings.LibraryFolders.Count == 0)
        {
            return null;
        }

        var item = new MenuItem { Header = "Remove all folders…" };
        ToolTip.SetTip(item, "Empties the library. The files stay on your Mac.");
        item.Click += (_, _) => RemoveAllLibraryFolders();
        return item;
    }

    /// <summary>
    /// The folders to delete: the highlighted folder headings when the headings are folders,
    /// or else the folders of the selected songs.
    /// </summary>
    private List<string> FoldersToDelete()
    {
        // Tag headings are not folders, so when the headings are tags the selected songs decide
        // which folders are meant.
        if (_highlightedFolders.Count > 0 && !HeadingsAreTags)
        {
            return HighlightedDirectories();
        }

        // Placeholder rows have no real file, and the folder names are compared without case, so
        // two songs in one folder give that folder once.
        return SelectedLibraryItems()
            .Where(item => !item.IsPlaceholder)
            .Select(item => item.Directory)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Takes folders out of the library after asking about it, because it undoes adding them and
    /// empties their songs out of the library, which is a lot to do by accident.
    /// </summary>
    private async void AskToRemoveLibraryFolders(IReadOnlyList<string> folders)
    {
        var answer = await MessageWindow.ShowAsync(this, RemoveFoldersQuestion(folders), "Library",
            MessageButtons.YesNo, MessageResult.No);
        if (answer == MessageResult.Yes)
        {
            RemoveLibraryFolders(folders);
        }
    }

    /// <summary>
    /// The question a confirmation about removing folders from the library asks, with the names
    /// worked out the same way wherever the library offers to remove them.
    /// </summary>
    private static string RemoveFoldersQuestion(IReadOnlyList<string> folders) =>
        (folders.Count == 1
            ? "Remove “" + LibraryFolderList.Name(folders[0]) + "” from your library?"
            : $"Remove these {folders.Count} folders from your library?") +
        "\n\nYour music files stay where they are. You can add the folders back at any time.";

    /// <summary>
    /// Takes every folder out of the library, and the songs in them back out of it as well, the
    /// same as taking each folder out one at a time would, but asking about all of it at once
    /// because there can be any number of folders in the library.
    /// </summary>
    private async void RemoveAllLibraryFolders()
    {
        // The count is taken before asking, so the question names the folders there were when the
        // item was chosen.
        var folders = _settings.LibraryFolders.Count;
        var answer = await MessageWindow.ShowAsync(this,
            $"Remove {(folders == 1 ? "the 1 folder" : $"all {folders} folders")} from your library?" +
                "\n\nYour music files stay where they are. You can add the folders back at any time.",
            "Library", MessageButtons.YesNo, MessageResult.No);
        if (answer != MessageResult.Yes)
        {
            return;
        }

        // All four lists are cleared together, so no hidden, single-file or together entry
        // outlives its folder.
        _settings.LibraryFolders.Clear();
        _settings.HiddenLibraryFolders.Clear();
        _settings.LibraryFiles.Clear();
        _settings.LibraryFoldersTogether.Clear();
        HighlightFolders([]);
        ApplyLibraryFolders();
    }

    /// <summary>
    /// The item that switches a linked folder between listing everything in it as one folder and
    /// giving each folder inside it its own heading. It is not there when the folder is not
    /// linked, or when it is not listed together and has no folders inside it.
    /// </summary>
    private MenuItem? ListTogetherMenuItem(string directory)
    {
        var linked = LibraryFolderList.LinkedFolderOf(_settings.LibraryFolders, directory);
        if (linked is null)
        {
            return null;
        }

        var together = LibraryFolderList.IsTogether(_settings.LibraryFoldersTogether, linked);
        if (!together && !LibraryFolderList.HasSubfolders(linked))
        {
            return null;
        }

        var name = LibraryFolderList.Name(linked);
        var item = new MenuItem
        {
            Header = together ? "Give each folder in “" + name + "” its own heading"
                : "List everything in “" + name + "” as one folder",
        };
        item.Click += (_, _) =>
        {
            LibraryFolderList.SetTogether(_settings.LibraryFoldersTogether, linked, !together);
            ApplyLibraryFolders();
        };
        return item;
    }

    /// <summary>
    /// The item that links another music folder to the library.
    /// </summary>
    private MenuItem AddFolderMenuItem()
    {
        var item = new MenuItem { Header = "Add a folder to the library…" };
        item.Click += (_, _) => LinkLibraryFolder();
        return item;
    }

    private MenuItem StoresMenuItem()
    {
        var item = new MenuItem { Header = "Bandcamp and Beatport…" };
        ToolTip.SetTip(item, "Add the music you buy on Bandcamp and Beatport to the library");
        item.Click += (_, _) => Player?.ShowStores();
        return item;
    }

    /// <summary>
    /// The item that takes folders back out of the library, which is what undoes having added
    /// them with the button that brought them in.
    /// </summary>
    private MenuItem RemoveFoldersMenuItem(IReadOnlyList<string> folders)
    {
        var item = new MenuItem
        {
            Header = folders.Count == 1
                ? "Remove “" + LibraryFolderList.Name(folders[0]) + "” from library"
                : $"Remove {folders.Count} folders from library",
        };
        ToolTip.SetTip(item, "Takes the folder, and the folders inside it, out of the library. The files stay on your Mac.");
        item.Click += (_, _) => RemoveLibraryFolders(folders);
        return item;
    }

    private async void OnRefreshLibrary(object? sender, RoutedEventArgs e)
    {
        await _library.RescanAsync();
    }
}
