using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Radio;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class MainWindow
{
    /// <summary>
    /// Shows the Mac's volume on the slider, reading it again once the last reading is over two seconds old.
    /// </summary>
    bool ShowComputerVolume()
    {
        // The first call reads synchronously so the slider has a value at once; later calls only
        // refresh through ReadComputerVolume once two seconds have passed, so frequent calls don't
        // query the system each time.
        if (!_computerVolumeRead)
        {
            _computerVolume = ReadComputerVolumeNow();
            _computerVolumeRead = true;
            _computerVolumeReadAt = DateTime.UtcNow;
        }
        else if (DateTime.UtcNow - _computerVolumeReadAt > TimeSpan.FromSeconds(2))
        {
            ReadComputerVolume();
        }
        // With no reading available, false tells the caller the slider isn't showing the Mac's
        // volume.
        if (_computerVolume is not { } volume) return false;
        // Assigning only on a change above 0.004 (under half a percent) keeps a fresh reading from
        // fighting the slider over rounding noise.
        if (Math.Abs(VolumeSlider.Value - volume.Level) > 0.004)
        {
            VolumeSlider.Value = volume.Level;
        }
        // Level runs from 0 to 1, so 0.456 shows as "46%".
        VolumeText.Text = volume.Muted ? "Muted" : $"{volume.Level * 100:0}%";
        var who = volume.Device ?? "this Mac";
        ToolTip.SetTip(VolumeSlider, _remote is { } remote
            ? $"The Mac's volume for {who}. {remote.Player.Name} plays at its full volume, and the analyzer reads it before the Mac's volume. " +
              "(Scrolling over the player changes it too.)"
            : $"The Mac's volume for {who}, which every app plays through. The analyzer reads the music before it. " +
              "(Scrolling over the player changes it too.)");
        return true;
    }

    /// <summary>
    /// Folds another player's own volume into the computer's volume, once for each player, and sets that player back to full.
    /// </summary>
    void HandAppVolumeToComputer(RemoteControl remote)
    {
        // Handing over happens once per remote player, so a volume the listener later sets in that
        // player is left alone. It also needs the player to report a volume.
        if (        !ReferenceEquals(_appVolumeHanded, remote)
            &&      remote.HasVolume
            &&      remote.State?.Volume is { } appVolume)
        {
            _appVolumeHanded = remote;
            // A player already at or near full has nothing to hand over. Otherwise its level
            // becomes a cut in decibels: 0.5 gives -20·log10(0.5) ≈ 6 dB, and 0.1 gives 20 dB.
            // Clamping at 1e-6 keeps a zero volume from taking the log of zero, and the cut is
            // capped at 30 dB.
            if (appVolume < 0.995
                &&  Audio.ComputerVolume.TurnDown(Math.Min(-20 * Math.Log10(Math.Max(appVolume, 1e-6)), 30)))
            {
                // The player goes back to full only when the Mac's volume was actually turned
                // down, so the loudness heard stays about the same.
                remote.SetVolume(1);
                ReadComputerVolume();
            }
        }
    }

    /// <summary>
    /// Files that arrived before the window was ready wait here and are played once it is.
    /// </summary>
    void StartOpeningFiles()
    {
        // The flag is set before the stored paths are played, so OpenFiles below plays them
        // instead of storing them again.
        _readyToOpenFiles = true;
        if (_filesToOpen is { } paths)
        {
            // The field is cleared before playing so the same paths can't be opened twice.
            _filesToOpen = null;
            OpenFiles(paths);
        }
    }

    /// <summary>
    /// Plays the sounds opened from Finder, once the window is ready to show them.
    /// </summary>
    public void OpenFiles(IReadOnlyList<string> paths)
    {
        if (!_readyToOpenFiles)
        {
            // Only the latest list is kept; a second early call replaces the first one.
            _filesToOpen = paths;
            return;
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        PlayDroppedPaths(paths, null);
    }

    /// <summary>
    /// Reports which sounds the operating system makes a player other than Lucent open.
    /// </summary>
    void ShowDefaultPlayerState()
    {
        // Any failure in the Launch Services query hides the status line and is logged, so it
        // never breaks the window.
        try
        {
            DefaultPlayerStatusText.Text = DefaultPlayerState();
            DefaultPlayerStatusText.IsVisible = true;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Checking the default player", ex);
            DefaultPlayerStatusText.IsVisible = false;
        }
    }

    /// <summary>
    /// Describes the sounds that open elsewhere, checking the rest of the types only when the main ones are all Lucent's.
    /// </summary>
    static string DefaultPlayerState()
    {
        // When some main types open elsewhere, only those are reported. Only when none do is the
        // wider set checked, and then described together with Lucent's own.
        var sorted = Interop.LaunchServices.TypesElsewhere(everyType: false);
        return sorted.Count > 0
            ? DefaultPlayerStatus.Describe(sorted, musicOpensInLucent: false)
            : DefaultPlayerStatus.Describe(Interop.LaunchServices.TypesElsewhere(everyType: true), musicOpensInLucent: true);
    }

    void OnMakeDefaultPlayer(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => MakeDefaultPlayer(everyType: false);
    void OnMakeDefaultForEveryType(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => MakeDefaultPlayer(everyType: true);

    /// <summary>
    /// Favorites are remembered as paths in Settings.
    /// </summary>
    HashSet<string> FavoriteTrackSet => _favoriteTracks ??=
        new(_settings.FavoriteTracks, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a given song is one of the listener's favorite sounds.
    /// </summary>
    public bool IsFavoriteTrack(string path) => FavoriteTrackSet.Contains(path);

    /// <summary>
    /// How many favorite sounds there are; shown in the playlists menu.
    /// </summary>
    public int FavoriteTrackCount => FavoriteTrackSet.Count;

    /// <summary>
    /// Adds or removes favorite sounds, and keeps the heart in the player right.
    /// </summary>
    public void SetFavoriteTracks(IEnumerable<string> paths, bool favorite)
    {
        // Only files count as favorites. The set compares paths case-insensitively, and Settings
        // is kept in step with it, so the saved list never holds the same path twice in different
        // case.
        foreach (var path in Track.FilesOnly(paths))
        {
            if (favorite)
            {
                if (FavoriteTrackSet.Add(path))
                {
                    _settings.FavoriteTracks.Add(path);
                }
            }
            else if (FavoriteTrackSet.Remove(path))
            {
                // RemoveAll with the same comparison drops every casing of the path that Settings
                // may hold.
                _settings.FavoriteTracks.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            }
        }
        // This runs after the loop even when nothing changed, so the heart, the library and
        // Last.fm always see the request.
        _settings.Save();
        UpdateTrackFavoriteButton();
        _libraryWindow.FavoritesChanged();
        LoveOnLastfm(paths, favorite);
    }

    void OnToggleTrackFavorite(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ToggleTrackFavorite();

    /// <summary>
    /// H and the heart: the other player's sound, the station, or the sound playing.
    /// </summary>
    void ToggleTrackFavorite()
    {
        // The order matters: a remote player wins over the station, and the station wins over the
        // current sound.
        if (_remote is not null)
        {
            ToggleRemoteLove();
        }
        else if (_station is { } radio)
        {
            SetStationFavorite(radio, !RadioGuide.IsFavorite(_settings, radio));
        }
        else if (_current is { } entry)
        {
            SetFavoriteTracks([entry.Track.Path], !IsFavoriteTrack(entry.Track.Path));
        }
    }

    void UpdateTrackFavoriteButton()
    {
        if (_remote is not null)
        {
            ShowRemoteHeart(_remote.State?.Track);
            return;
        }
        var favorite = _station is { } radio
            ? RadioGuide.IsFavorite(_settings, radio)
            : _current is { } entry && IsFavoriteTrack(entry.Track.Path);
        var kind = _station is not null ? "station" : "sound";
        // The heart is disabled only when there is neither a sound nor a station.
        ShowHeart(favorite, _current is not null || _station is not null,
            favorite ? "Remove this " + kind + " from your favorites (H)" : "Add this " + kind + " to your favorites (H)");
    }

    void ShowHeart(bool lit, bool enabled, string tip)
    {
        TrackFavoriteButton.IsEnabled = enabled;
        TrackFavoriteButton.Opacity = enabled ? 1 : 0.4;
        ToolTip.SetTip(TrackFavoriteButton, tip);
        // Both earlier bindings are disposed before new ones are made; otherwise an old accent
        // binding would keep setting the colour over the new one.
        _heartFill?.Dispose();
        _heartStroke?.Dispose();
        _heartFill = null;
        if (lit)
        {
            // Binding to the resource observable instead of setting a brush once lets the heart
            // follow theme changes.
            _heartFill = TrackFavoriteIcon.Bind(Avalonia.Controls.Shapes.Path.FillProperty,
                TrackFavoriteIcon.GetResourceObservable("AccentBrush"));
            _heartStroke = TrackFavoriteIcon.Bind(Avalonia.Controls.Shapes.Path.StrokeProperty,
                TrackFavoriteIcon.GetResourceObservable("AccentBrush"));
        }
        else
        {
            // An unlit heart has no fill binding, so a plain transparent fill is enough.
            TrackFavoriteIcon.Fill = Brushes.Transparent;
            _heartStroke = TrackFavoriteIcon.Bind(Avalonia.Controls.Shapes.Path.StrokeProperty,
                TrackFavoriteIcon.GetResourceObservable("MutedTextBrush"));
        }
    }

    /// <summary>
    /// Plays the favorite sounds, either replacing the queue or added to it.
    /// </summary>
    public async void PlayFavorites(bool replace)
    {
        // The list is copied on the UI thread before the background task runs, so the file checks
        // don't read Settings while it may change.
        var paths = _settings.FavoriteTracks.ToList();
        // Missing files are skipped, so favorites whose files were moved or deleted drop out
        // quietly.
        var tracks = await Task.Run(() => paths.Where(File.Exists).Select(Track.FromFile).ToList());
        if (tracks.Count == 0)
        {
            await MessageWindow.ShowAsync(this,
                "You haven't got any favorite sounds yet. Click the heart in the player, or right-click sounds in the queue or library, to add some.");
            return;
        }
        UseTracks(tracks, replace);
    }

    /// <summary>
    /// Plays a saved playlist by name, either replacing the queue or added to it.
    /// </summary>
    public async void PlaySavedPlaylist(string name, bool replace)
    {
        List<Track> tracks;
        try
        {
            // Reading and converting happen off the UI thread; any failure, including a missing
            // playlist, is shown as an error.
            tracks = await Task.Run(() => SavedPlaylists.Read(name).Select(song => song.ToTrack()).ToList());
        }
        catch (Exception ex)
        {
            ShowError($"Couldn't open the playlist \"{name}\".", ex);
            return;
        }
        if (tracks.Count == 0)
        {
            await MessageWindow.ShowAsync(this,
                $"None of the sounds in \"{name}\" could be found. They may have been moved or deleted.");
            return;
        }
        UseTracks(tracks, replace);
    }

    void UseTracks(IReadOnlyList<Track> tracks, bool replace)
    {
        if (replace)
        {
            // With shuffle on, a replaced queue starts at a random sound instead of the first;
            // tracks is never empty here.
            ReplaceQueue(tracks, _settings.Shuffle ? _random.Next(tracks.Count) : 0);
        }
        else
        {
            AddToQueue(tracks);
        }
    }

    /// <summary>
    /// Saves the queue as a playlist.
    /// </summary>
    public async void SaveQueueAsPlaylist(Window owner)
    {
        if (_playlist.Count == 0)
        {
            return;
        }
        var tracks = _playlist.Select(entry => entry.Track).ToList();
        var name = await AskForPlaylistName(owner,
            "Save the queue as a playlist",
            $"{tracks.Count} {(tracks.Count == 1 ? "sound" : "sounds")}. Playlists are .m3u8 files, so other players can open them too.",
            "Save");
        if (name is not null)
        {
            SavePlaylist(() => SavedPlaylists.Write(name, tracks));
        }
    }

    /// <summary>
    /// "Add to playlist" submenu: every saved playlist, then a new one.
    /// </summary>
    public MenuItem AddToPlaylistMenu(
        Window owner,
        Func<Task<List<Track>>> songs)
    {
        var add = new MenuItem { Header = "Add to playlist" };
        foreach (var name in SavedPlaylists.Names())
        {
            var existing = new MenuItem { Header = name };
            // The songs are gathered only when an item is clicked, not while the menu is being
            // built.
            existing.Click += async (_, _) => AddToSavedPlaylist(name, await songs(), owner);
            add.Items.Add(existing);
        }
        if (add.Items.Count > 0)
        {
            add.Items.Add(new Separator());
        }
        var create = new MenuItem { Header = "New playlist…" };
        create.Click += async (_, _) =>
        {
            var name = await AskForPlaylistName(owner, "New playlist", "The songs you chose go in it first.", "Create");
            if (name is not null)
            {
                // The songs are gathered only after a name is chosen, so cancelling the dialog
                // costs nothing.
                var tracks = await songs();
                if (SavePlaylist(() => SavedPlaylists.Write(name, tracks)))
                {
                    Mac.Windows.Toast.Show(owner, SavedPlaylists.AddedNote(tracks.Count, name));
                }
            }
        };
        add.Items.Add(create);
        return add;
    }

    /// <summary>
    /// The toggle: when every chosen sound is already a favorite it reads "Remove from favorites" and removes them, otherwise it adds.
    /// </summary>
    public MenuItem FavoriteMenuItem(IReadOnlyList<string> paths)
    {
        // The same filtered list feeds the label, the enabled state and the click, so they always
        // agree.
        paths = Track.FilesOnly(paths);
        // An empty list counts as "not all favorite", so the item would read Add, but it is
        // disabled.
        var allFavorite = paths.Count > 0 && paths.All(IsFavoriteTrack);
        var item = new MenuItem
        {
            Header = allFavorite ? "Remove from favorites" : "Add to favorites",
            IsEnabled = paths.Count > 0,
        };
        item.Click += (_, _) => SetFavoriteTracks(paths, !allFavorite);
        return item;
    }

    /// <summary>
    /// Fills a menu for one saved play: Play replaces the queue, Add to queue appends.
    /// </summary>
    static void AddPlayItems(MenuItem parent, Action<bool> play)
    {
        var play_ = new MenuItem { Header = "Play" };
        play_.Click += (_, _) => play(true);
        parent.Items.Add(play_);
        var add = new MenuItem { Header = "Add to queue" };
        add.Click += (_, _) => play(false);
        parent.Items.Add(add);
    }

    /// <summary>
    /// The playlists menu is refilled each time it opens, so a playlist saved a moment earlier is there already.
    /// </summary>
    public void FillPlaylistsMenu(ContextMenu menu, Window owner)
    {
        menu.Items.Clear();
        var favorites = new MenuItem { Header = $"Favorite sounds  ({FavoriteTrackCount})" };
        AddPlayItems(favorites, replace => PlayFavorites(replace));
        menu.Items.Add(favorites);
        var names = SavedPlaylists.Names();
        if (names.Count > 0)
        {
            menu.Items.Add(new Separator());
        }
        foreach (var name in names)
        {
            var playlist = new MenuItem { Header = name };
            AddPlayItems(playlist, replace => PlaySavedPlaylist(name, replace));
            playlist.Items.Add(new Separator());
            var rename = new MenuItem { Header = "Rename…" };
            rename.Click += (_, _) => RenamePlaylist(owner, name);
            playlist.Items.Add(rename);
            var delete = new MenuItem { Header = "Delete" };
            delete.Click += (_, _) => DeletePlaylist(owner, name);
            playlist.Items.Add(delete);
            menu.Items.Add(playlist);
        }
        menu.Items.Add(new Separator());
        var save = new MenuItem { Header = "Save the queue as a playlist…", IsEnabled = _playlist.Count > 0 };
        save.Click += (_, _) => SaveQueueAsPlaylist(owner);
        menu.Items.Add(save);
        var open = new MenuItem { Header = "Open the playlists folder" };
        open.Click += (_, _) =>
        {
            // The folder is created first so there is always something to show, even before the
            // first playlist is saved.
            Directory.CreateDirectory(SavedPlaylists.Folder);
            ShowInExplorer(SavedPlaylists.Folder);
        };
        menu.Items.Add(open);
    }

    /// <summary>
    /// Starts a playlist that begins empty.
    /// </summary>
    public async void CreatePlaylist(Window owner)
    {
        var name = await AskForPlaylistName(owner,
            "New playlist",
            "It starts empty. Right-click it and choose Add songs, drop music files on it, or right-click songs anywhere and choose Add to playlist.",
            "Create");
        if (name is not null)
        {
            SavePlaylist(() => SavedPlaylists.Write(name, Array.Empty<Track>()));
        }
    }

    /// <summary>
    /// Adds sounds to a saved playlist, creating it if it doesn't exist yet.
    /// </summary>
    void AddToSavedPlaylist(string name, IReadOnlyList<Track> tracks, Control over)
    {
        if (tracks.Count > 0 && SavePlaylist(() => SavedPlaylists.Append(name, tracks)))
        {
            Mac.Windows.Toast.Show(over, SavedPlaylists.AddedNote(tracks.Count, name));
        }
    }

    /// <summary>
    /// Lets the listener pick song files and adds them to a saved playlist.
    /// </summary>
    public async void AddFilesToPlaylistFromDialog(Window owner, string name)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Add songs to the playlist",
            AllowMultiple = true,
            FileTypeFilter = [new($"Sound and video ({string.Join(", ", PlayableTypes)})") { Patterns = PlayableTypes.Select(ext => $"*{ext}").ToList() }],
        });
        var paths = files.Select(file => file.TryGetLocalPath())
            .Where(path => path is not null)
            .Select(path => path!)
            .Where(path => !path.StartsWith(AppInfo.LibraryFolder + "/", StringComparison.OrdinalIgnoreCase))
            .ToList();
        await AddPathsToPlaylistAsync(name, paths, owner);
    }

    /// <summary>
    /// Adds whatever currently sits in the queue to a playlist.
    /// </summary>
    public void AddQueueToPlaylist(Window owner, string name)
        => AddToSavedPlaylist(name, _playlist.Select(entry => entry.Track).ToList(), owner);

    public bool QueueHasSongs => _playlist.Count > 0;

    /// <summary>
    /// Reads the sounds at the given paths and adds them to a playlist.
    /// </summary>
    public async Task AddPathsToPlaylistAsync(string name, IReadOnlyList<string> paths, Control over)
    {
        var tracks = await LoadPathsAsync(paths, over, "Added");
        // A null result means loading was abandoned, so no message is shown; an empty list means
        // nothing playable was found.
        if (tracks is null)
        {
            return;
        }
        if (tracks.Count == 0)
        {
            Mac.Windows.Toast.Show(over, "No music found there");
            return;
        }
        AddToSavedPlaylist(name, tracks, over);
    }

    /// <summary>
    /// Renames a saved playlist; keeping the same name changes nothing.
    /// </summary>
    public async void RenamePlaylist(Window owner, string name)
    {
        var newName = await AskForPlaylistName(owner, "Rename playlist", "Choose a new name.", "Rename", name);
        // The comparison here is case-sensitive, so a change of case alone still renames.
        if (newName is not null && newName != name)
        {
            SavePlaylist(() => SavedPlaylists.Rename(name, newName));
        }
    }

    /// <summary>
    /// Asks before deleting; a playlist only holds filenames, so nothing else is touched.
    /// </summary>
    public async void DeletePlaylist(Window owner, string name)
    {
        if (await MessageWindow.ShowAsync(owner,
                $"Delete the playlist \"{name}\"? The songs themselves aren't touched.", "Lucent",
                MessageButtons.OkCancel) == MessageResult.Ok)
        {
            SavePlaylist(() => SavedPlaylists.Delete(name));
        }
    }

    /// <summary>
    /// Removing songs from a playlist writes it back without them; the window reloads afterwards.
    /// </summary>
    public void RemoveFromPlaylist(string name, IReadOnlyCollection<string> paths)
    {
        // Paths are matched case-insensitively, the same way favorites are.
        var remove = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        SavePlaylist(() => SavedPlaylists.Write(name,
            SavedPlaylists.Read(name).Where(song => !remove.Contains(song.Path)).Select(song => song.ToTrack()).ToList()));
    }

    /// <summary>
    /// Asks for a playlist name, checking while the dialog is open that it has letters or numbers and isn't taken by another playlist.
    /// </summary>
    static async Task<string?> AskForPlaylistName(Window owner, string heading, string hint, string action, string initial = "")
    {
        var answer = await PromptWindow.AskAsync(owner, heading, hint, action, initial, typed =>
        {
            var clean = SavedPlaylists.CleanName(typed);
            if (clean.Length == 0)
            {
                return "Use some letters or numbers in the name.";
            }
            // Keeping the original name, in any case, is allowed when renaming; any other name
            // must not already exist.
            return string.Equals(clean, initial, StringComparison.OrdinalIgnoreCase) || !SavedPlaylists.Exists(clean)
                ? null
                : "There's already a playlist with that name.";
        });
        // The cleaned name is returned, so it matches the name that was checked.
        return answer is null ? null : SavedPlaylists.CleanName(answer);
    }

    /// <summary>
    /// Runs a change to the saved playlists, says so if it fails, and refreshes the library either way.
    /// </summary>
    bool SavePlaylist(Action save)
    {
        var saved = true;
        try
        {
            save();
        }
        catch (Exception ex)
        {
            ShowError("Couldn't save the playlist.", ex);
            saved = false;
        }
        // The library refreshes even after a failure, since a partial change may already be on
        // disk.
        _libraryWindow.PlaylistsChanged();
        return saved;
    }
}
