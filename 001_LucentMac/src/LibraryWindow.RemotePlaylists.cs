using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class LibraryWindow
{
    private async void LoadPlaylists()
    {
        // The token is taken before any await; both checks after awaits compare against it, so
        // only the latest call applies its results.
        int load = ++_playlistLoad;
        var known = new Dictionary<string, LibraryItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _library.Items) known[item.Path] = item;

        List<(string Folder, List<(SavedSong Entry, DateTime Added)> Songs)> playlists;
        try
        {
            playlists = await Task.Run(() => SavedPlaylists.Names().Select(name =>
                (name, SavedPlaylists.Read(name).Select(song =>
                {
                    // Per-machine bits (Favorite, Added) come from this machine's row when we have one.
                    DateTime added = known.TryGetValue(song.Path, out var row) ? row.Added
                        : song.Streamed != null ? DateTime.MinValue : AddedTime(song.Path);
                    return (song, added);
                }).ToList())).ToList());
        }
        // An unreadable folder leaves the lists as they are. Throwing here would only crash the
        // app (the read side refuses to swallow bugs), and these lists are a convenience.
        catch (Exception)
        {
            // Returning here also skips the untagged pass, so the lists on screen stay exactly as
            // they were.
            return;
        }
        // Each call bumps _playlistLoad, so a slower earlier read that finishes after a newer one
        // is dropped here instead of overwriting fresher rows.
        if (load != _playlistLoad) return; // The library changed while the folders were being read; that load wins.

        var items = new List<LibraryItem>();
        var untagged = new List<LibraryItem>();
        foreach (var (folder, songs) in playlists)
        {
            // An empty playlist still needs a row so that it can take right-clicks and drops;
            // without the placeholder the folder would vanish from the list.
            if (songs.Count == 0)
            {
                items.Add(LibraryItem.Placeholder(folder, "Empty. Right-click here and choose Add songs, or drop music files here."));
                continue;
            }
            foreach (var (song, added) in songs)
            {
                var item = new LibraryItem(song.Path, folder,
                    song.Streamed == null ? Path.GetDirectoryName(song.Path) ?? string.Empty : string.Empty, added);
                // Tags come from the stream entry first, then from the library's own row; the rest
                // are read from disk after the list is shown, so the list is not held up by file
                // reads.
                if (song.Streamed is { } track) item.ApplyTags(track);
                else if (known.TryGetValue(song.Path, out var row) && row.Track is { } tags) item.ApplyTags(tags);
                else untagged.Add(item);
                items.Add(item);
            }
        }

        _savedPlaylistItems = items;
        // Saved playlists come first and account playlists after them; both must be rebuilt
        // together, because ShowRemoteRows builds the same concatenation from the other side.
        _playlistItems = _savedPlaylistItems.Concat(_remoteItems).ToList();
        if (ShowingPlaylists) { UpdateColumnHeadings(); RebuildLibraryView(); }
        else MarkLocalPlaying();
        if (untagged.Count == 0) return;

        // The rest are files this library doesn't track; read what we can of their tags.
        var tagged = await Task.Run(() => untagged.Select(item => Track.FromFile(item.Path)).ToList());
        // A second check is needed after the tag read, since another load may have begun during
        // this await and replaced the untagged rows.
        if (load != _playlistLoad) return;
        // Task.Run's Select keeps order, so tagged[i] belongs to untagged[i]; both lists always
        // have the same count.
        for (int i = 0; i < untagged.Count; i++) untagged[i].ApplyTags(tagged[i]);
        // Rows already on screen show the new tags by themselves, and only a search or a sort
        // depends on tag values, so only then is the view rebuilt.
        if (ShowingPlaylists && (IsSearching || _settings.SavedPlaylistSortColumn != null))
        {
            RefreshView();
            UpdateLibraryStatus();
        }
    }

    /// <summary>
    /// Reloads song details from disk for rows whose files were just saved, so the list shows the
    /// tag edits Lucent just wrote. They may already carry the edits (Lucent wrote them into the
    /// copies it has open), in which case this just re-reads the same tags.
    /// </summary>
    public async void SongTagsSaved(IReadOnlySet<string> paths)
    {
        // Placeholders carry a folder name rather than a file path, so they are left out even if
        // the path set happens to match.
        var rows = _savedPlaylistItems.Where(item => !item.IsPlaceholder && paths.Contains(item.Path)).ToList();
        if (rows.Count == 0) return;
        var tracks = await Task.Run(() => rows.Select(item => Track.FromFile(item.Path)).ToList());
        for (int i = 0; i < rows.Count; i++) rows[i].ApplyTags(tracks[i]);
        if (ShowingPlaylists && (IsSearching || _settings.SavedPlaylistSortColumn != null)) RefreshView();
    }

    /// <summary>
    /// Marks the playing local file's row. Then scrolls to it, but only when the song just
    /// changed: a file can sit in several playlists, and jumping on every repeat of the handoff
    /// to the Library would yank the list back from wherever you've scrolled to.
    /// </summary>
    public void ShowLocalPlaying(string? path)
    {
        // The comparison ignores case, as the other path matches in this window do, so a path
        // differing only in case is not treated as a new song.
        bool changed = !string.Equals(path, _playingPath, StringComparison.OrdinalIgnoreCase);
        _playingPath = path;
        MarkLocalPlaying();
        if (changed && path != null && !ShowingRemotePlaylist)
            _libraryScroll.Show(() => LocalPlayingRow(), true);
    }

    private void MarkLocalPlaying()
    {
        string? path = _playingPath;
        // Every row for the file is marked, in the library and in every playlist, because the same
        // file can appear more than once.
        foreach (var item in _library.Items.Concat(_playlistItems))
            item.IsCurrent = path != null && string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The row on screen for the playing local track (whichever grid is showing), if any.</summary>
    private LibraryItem? LocalPlayingRow()
    {
        string? path = _playingPath;
        return path == null ? null : _rows.OfType<LibraryItem>()
            .FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    // -- Your playlists on streaming accounts ------------------

    /// <summary>A streaming app setting changed; lists the playlists already read again.</summary>
    public void RemoteAppChanged() { ShowRemoteRows(); }

    /// <summary>Apps other than Lucent have made playlists; read them again.</summary>
    public void RemotePlaylistsChanged()
    {
        // Resetting the timestamp makes the next non-forced load read again instead of waiting out
        // RemoteReadEvery.
        _remoteReadAt = DateTime.MinValue;
        if (ShowingPlaylists) LoadRemotePlaylists(true);
    }

    /// <summary>Spotify was turned off, turned on, disconnected, reconnected, or connected for the first time.</summary>
    public void SpotifyChanged()
    {
        // The open song list belongs to the account that just changed, so it is closed before its
        // data is dropped.
        if (_openRemote?.RemoteApp == RemoteApp.Spotify) CloseRemotePlaylist();
        _remotePlaylists.Remove(RemoteApp.Spotify);
        _remoteNotes.Remove(RemoteApp.Spotify);
        _remoteReadAt = DateTime.MinValue;
        ShowRemoteRows();
        if (ShowingPlaylists) LoadRemotePlaylists(true); // a fresh connection has playlists waiting
    }

    private static string AppName(RemoteApp app) => app == RemoteApp.AppleMusic ? "Apple Music" : app.ToString();

    /// <summary>
    /// Reads the playlists of each streaming app the player lists, at most once in a while
    /// unless forced.
    /// </summary>
    private async void LoadRemotePlaylists(bool force)
    {
        if (Player is not { } window) return;
        // Unless forced, reads are throttled to one per RemoteReadEvery; the stamp is set before
        // the awaits so that overlapping calls also back off.
        if (!force && DateTime.UtcNow - _remoteReadAt < RemoteReadEvery) return;
        _remoteReadAt = DateTime.UtcNow;

        int load = ++_remoteLoad;
        foreach (var app in window.PlaylistApps)
        {
            IReadOnlyList<RemotePlaylist>? playlists;
            try
            {
                playlists = await window.RemotePlaylistsAsync(app);
                _remoteNotes.Remove(app);
            }
            catch (Exception failed)
            {
                // Try again in a minute, and keep the playlists that did load rather than
                // blanking the whole section.
                _remoteReadAt = DateTime.UtcNow - RemoteReadEvery + TimeSpan.FromMinutes(1);
                playlists = _remotePlaylists.GetValueOrDefault(app);
                _remoteNotes[app] = failed is RemoteProblem ? failed.Message
                    : $"Lucent couldn't reach {AppName(app)} to list your playlists.";
            }
            // This is checked after every app's await, so a newer read stops this loop partway and
            // keeps the older results from overwriting newer ones.
            if (load != _remoteLoad) return; // Another read started; it wins.
            if (playlists == null) _remotePlaylists.Remove(app);
            else _remotePlaylists[app] = playlists;
            // Rows are shown after each app, so a slow account does not hold back the ones already
            // read.
            ShowRemoteRows();
        }
    }

    private void ShowRemoteRows()
    {
        var rows = new List<LibraryItem>();
        foreach (var app in Player?.PlaylistApps ?? [])
        {
            // An app with playlists shows them, and any failure note is hidden; an app with none
            // shows its note only when it has one.
            if (_remotePlaylists.TryGetValue(app, out var playlists) && playlists.Count > 0)
                rows.AddRange(LibraryItem.RemotePlaylistRows(app, AppName(app), playlists, _settings.RemotePlaylistSort));
            else if (_remoteNotes.TryGetValue(app, out var note))
                rows.Add(LibraryItem.Placeholder(AppName(app), note));
        }
        if (Player?.RemotePlaylistsLimit is { } limit) rows.Add(LibraryItem.Placeholder(limit.Item1, limit.Item2));
        // This skips rebuilding the view when there was nothing listed and there is still nothing
        // to list.
        if (rows.Count == 0 && _remoteItems.Count == 0) return; // Nothing to list, nothing listed.

        _remoteItems = rows;
        _playlistItems = _savedPlaylistItems.Concat(rows).ToList();
        UpdateGroupFoldersButton(); // A server's playlists may have added a second sound kind
        if (ShowingPlaylists) RebuildLibraryView();
    }

    private bool IsRemoteRow(LibraryItem item) => _remoteItems.Contains(item);

    /// <summary>An account's song list, read from the account itself, is on screen in place of the rows.</summary>
    private bool ShowingRemotePlaylist => _openRemote != null;

    // A plain click on a streaming playlist's row opens its songs. Modifier clicks keep their
    // selection behavior and do not navigate.
    private void OnLibraryTapped(object? sender, TappedEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None ||
            (e.Source as Avalonia.Visual)?.FindAncestorOfType<ListBoxItem>(true) is not { DataContext: LibraryItem item })
            return;
        if (item.RemotePlaylist != null) OpenRemotePlaylist(item);
    }

    /// <summary>Shows a playlist's songs on the grid, steering clicks and keys to them.</summary>
    private void ShowRemoteSongs(RemoteList? list, string? note)
    {
        _openRemoteList = list;
        _playlistShown = _settings.PlaylistColumnsShown.ToList();
        // The chosen song is kept by Id across the refill, so refreshing the list keeps the same
        // song selected if it is still there.
        var chosen = (RemotePlaylistView.SelectedItem as RemoteListEntry)?.Track.Id;
        _openRemoteEntries = PlaylistEntries(list);
        RemotePlaylistView.ItemsSource = _openRemoteEntries;
        RemotePlaylistView.SelectedItem = _openRemoteEntries.FirstOrDefault(entry => entry.Track.Id == chosen);

        string account = AppName(_openRemote!.RemoteApp.Value);
        int shown = list?.Tracks.Count ?? 0;
        string count = shown == 1 ? "1 song" : $"{shown:N0} songs";
        // When there are no songs and there is a note, only the account name is shown, since the
        // note explains the empty list. The "x of y" form is used only when more songs exist
        // beyond those loaded.
        RemotePlaylistDetails.Text = list == null || (shown == 0 && note != null) ? account
            : list is { Rest: { }, Total: { } total } && total > shown
                ? $"{shown:N0} of {total:N0} songs  ·  {account}"
                : $"{count}  ·  {account}";
        ShowRemotePlaylistNote(note);
        UpdatePlaylistHeadings();
        WidenForPlaylistColumns();
        MarkRemotePlaying(Player?.RemotePlayingTrack, true); // Replaces the old list, so the arrow starts over
    }

    /// <summary>Says what went wrong in place of the songs, whatever the list holds.</summary>
    private void ShowRemotePlaylistNote(string? note)
    {
        RemotePlaylistNote.Text = note ?? string.Empty;
        RemotePlaylistNote.IsVisible = !string.IsNullOrEmpty(note);
    }

    /// <summary>
    /// Puts the arrow beside the playlist's song that's playing (only its first copy), and
    /// scrolls to it when the song changed or wasn't marked before.
    /// </summary>
    public void MarkRemotePlaying(RemoteTrack? playing) => MarkRemotePlaying(playing, false);

    private void MarkRemotePlaying(RemoteTrack? playing, bool filled)
    {
        RemoteListEntry? shown = null;
        foreach (var entry in _openRemoteEntries)
        {
            // Only the first entry matching the playing song gets the arrow; later copies of the
            // same song stay unmarked.
            entry.IsCurrent = shown == null && playing != null && entry.Track.IsSameSong(playing);
            if (shown == null && entry.IsCurrent) shown = entry;
        }
        // Song changes are detected by the trimmed, lower-cased title, so the same title in
        // another form does not count as a change.
        string? title = playing?.Title.Trim().ToLowerInvariant();
        bool changed = title != _remotePlayingTitle;
        _remotePlayingTitle = title;
        // The list scrolls when the song changed or the previous list had no mark, as after a
        // refill; otherwise the user's scroll position is left alone.
        if (shown != null && (changed || !_remoteMarked))
            _remoteScroll.Show(() => _openRemoteEntries.FirstOrDefault(entry => entry.IsCurrent), !filled);
        _remoteMarked = shown != null;
    }

    /// <summary>Puts the library's own list back.</summary>
    private void CloseRemotePlaylist()
    {
        if (_openRemote == null) return;
        // Cancelling stops any read of this playlist still running, so it cannot fill the grid
        // after the list is closed.
        _openRemoteStop?.Cancel();
        _openRemoteStop = null;
        _openRemote = null;
        _openRemoteList = null;
        _remoteMarked = false;
        _remoteScroll.Forget();
        _openRemoteEntries = [];
        RemotePlaylistView.ItemsSource = null;
        RemotePlaylistPanel.IsVisible = false;
        SearchRow.IsVisible = FilterRow.IsVisible = LibraryView.IsVisible = true;
        UpdateColumnHeadings();
        UpdateLibraryStatus();
        LibraryView.Focus();
    }

    private void OnCloseRemotePlaylist(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CloseRemotePlaylist();

    private void OnPlayRemotePlaylist(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_openRemote is { RemotePlaylist: { } playlist } row)
            Player?.PlayRemotePlaylist(row.RemoteApp.Value, playlist);
    }

    private void PlayRemoteSong(RemoteListEntry? entry)
    {
        if (entry is { } && _openRemote is { } row && _openRemoteList is { } list)
            Player?.PlayFromRemotePlaylist(row.RemoteApp.Value, list, entry.Track);
    }

    private void OnRemotePlaylistDoubleClick(object? sender, TappedEventArgs e)
    {
        // This ignores a double-click that lands right after the list opened, because it is the
        // same click that opened the playlist.
        if (DateTime.UtcNow - _openedRemoteAt <= OpenClickGap) return;
        var item = (e.Source as Avalonia.Visual)?.FindAncestorOfType<ListBoxItem>(true);
        PlayRemoteSong(item?.DataContext as RemoteListEntry);
    }

    private void OnRemotePlaylistPlaySong(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => PlayRemoteSong(RemotePlaylistView.SelectedItem as RemoteListEntry);

    /// <summary>Enter plays the chosen song and Escape closes the list while a playlist's songs are on screen.</summary>
    private void OnRemotePlaylistKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            PlayRemoteSong(RemotePlaylistView.SelectedItem as RemoteListEntry);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseRemotePlaylist();
            e.Handled = true;
        }
    }

    private void OnRemoteSongMenuOpening(object? sender, Avalonia.Controls.ContextRequestedEventArgs e)
    {
        var item = (e.Source as Avalonia.Controls.Control)?.FindAncestorOfType<ListBoxItem>(true);
        // Handling the request stops the menu from opening when the click was not on a song.
        if (item?.DataContext is not RemoteListEntry entry) { e.Handled = true; return; }
        RemotePlaylistView.SelectedItem = entry; // The menu is for this song
        FillRemoteSongAddMenu(entry);
    }

    private void FillRemoteSongAddMenu(RemoteListEntry row)
    {
        if (_openRemote is not { } playlist) return;
        Player?.FillAddToPlaylistMenu(RemoteSongAddItem, row.Track, ShowRemoteSongNotice, playlist.RemoteApp);
    }

    private void OnRemoteSongCopyLink(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CopyRemoteSong(false);
    private void OnRemoteSongCopySongAndLink(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CopyRemoteSong(true);

    private void CopyRemoteSong(bool withTitle)
    {
        if (RemotePlaylistView.SelectedItem is RemoteListEntry { Track: { } track } && _openRemote is { } playlist)
            Player?.CopySongLink(track, withTitle, ShowRemoteSongNotice, playlist.RemoteApp);
    }

    /// <summary>
    /// A streaming-service playlist's own half of the right-click menu: open its songs or play it
    /// in its app. Every menu also gets an option to read the streaming playlists again.
    /// </summary>
    private void AddRemotePlaylistItems(ItemCollection menu, LibraryItem? row)
    {
        if (row is { RemotePlaylist: { } playlist })
        {
            var show = new MenuItem { Header = "Show songs" };
            show.Click += (_, _) => OpenRemotePlaylist(row);
            menu.Add(show);

            string name = AppName(row.RemoteApp.Value);
            var use = new MenuItem { Header = $"Play in {name}" };
            use.Click += (_, _) => Player?.PlayRemotePlaylist(row.RemoteApp.Value, playlist);
            menu.Add(use);
        }
        var refresh = new MenuItem { Header = "Refresh streaming playlists" };
        refresh.Click += (_, _) => LoadRemotePlaylists(true);
        menu.Add(refresh);
    }

    private static DateTime AddedTime(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The later of creation and last write is used, because copying a file can give it a
            // creation time after its last write time; on any error it returns MinValue.
            return info.CreationTime > info.LastWriteTime ? info.CreationTime : info.LastWriteTime;
        }
        catch (Exception) { return DateTime.MinValue; }
    }

    private void UpdatePlaylistsStatus()
    {
        int lists = _playlistItems.Count(item => !item.IsPlaceholder);
        // Saved playlists are counted by distinct folder, so an empty one is counted through its
        // placeholder; account playlists are counted by row.
        int playlists = _savedPlaylistItems.Select(item => item.Folder).Distinct().Count()
            + _remoteItems.Count(item => item.RemotePlaylist != null);
        bool filtered = IsSearching || _settings.LibraryFavoritesOnly;
        int shown = filtered ? (_hasView ? _viewItems.Count : 0) : lists;
        int matched = filtered ? (_hasView ? _viewItems.Count(item => !item.IsPlaceholder) : 0) : lists;
        LibraryCount.Text = playlists == 0 ? "No playlists"
            : !filtered ? $"{playlists:N0} {(playlists == 1 ? "playlist" : "playlists")}"
            + (lists == 0 && _remoteItems.Count > 0 ? "" : $"  ·  {lists:N0} {(lists == 1 ? "sound" : "sounds")}")
            : $"{matched:N0} of {lists:N0} {(lists == 1 ? "sound" : "sounds")}";
        EmptyLibraryHint.IsVisible = (playlists == 0 || (filtered && shown == 0)) && !ShowingRemotePlaylist;
        // Hit testing stays off, so clicks pass through the hint to the grid underneath.
        EmptyLibraryHint.IsHitTestVisible = false; // The grid's row menu keeps working through it
        EmptyLibraryTitle.Text = playlists == 0 ? "No playlists yet"
            : IsSearching ? "No sounds match your search" : "No favorites in your playlists";
        EmptyLibraryText.Text = playlists == 0
            ? "Right-click here and choose New playlist, or right-click songs and choose Add to playlist."
            : IsSearching ? "Search looks in titles, artists, albums, and file names. Try other words, or press Esc to clear the search."
            : "Turn FAVORITES off to see every sound in your playlists.";
        // The folder button only reopens folders; a playlist's songs aren't in library folders
        LinkFolderButton.IsVisible = false;
    }

    private void OnTogglePlaylists(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetShowingPlaylists(!ShowingPlaylists);
}
