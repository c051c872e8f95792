using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Lucent.Editor;
using Lucent.Lastfm;
using Lucent.Layout;
using Lucent.Library;
using Lucent.Mac.Editor;
using Lucent.Mac.Library;
using Lucent.Mac.Lastfm;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Track = Lucent.Playlist.Track;
using Lucent.Streaming;
using Lucent.Settings;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    // ----------------------------------------------------------------------
    // Layout - Lucent Full Screen: every window lined up on the screen.
    // ----------------------------------------------------------------------

    /// <summary>Double-click the title bar: line the windows up, or put them back.</summary>
    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount != 2 || IsClassic) return;
        if (!e.GetCurrentPoint(TitleBar).Properties.IsLeftButtonPressed) return;
        // A click on the minimise or zoom button belongs to it.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(includeSelf: true) is not null) return;
        e.Handled = true;
        // After this press has finished, not while the window is still inside it.
        Avalonia.Threading.Dispatcher.UIThread.Post(ToggleLucentFullScreen);
    }

    /// <summary>Turns Lucent Full Screen on or off. In single-window mode the double-click
    /// fills and unfills that mode instead.</summary>
    public void ToggleLucentFullScreen()
    {
        if (InSingleWindow) { ToggleSingleWindowFill(); return; }
        if (_settings.LucentFullScreen) LeaveLucentFullScreen(putBack: true);
        else EnterLucentFullScreen();
    }

    private void EnterLucentFullScreen()
    {
        // 'What it was before' is before; put any changed windows back first.
        RestoreAllWindows();
        KeepPlayerWidth();

        // The saved places are rebuilt from scratch each time, so a window that has since closed
        // leaves nothing behind to restore.
        _settings.WindowsBeforeFullScreen.Clear();
        foreach (var (key, window) in TiledWindows())
        {
            var bounds = Placement.BoundsOf(window);
            _settings.WindowsBeforeFullScreen[key] = new WindowBounds
            {
                Left = bounds.X, Top = bounds.Y, Width = bounds.Width, Height = bounds.Height
            };
        }

        // The flag is set before tiling, and swaps from an earlier session are dropped so the new
        // layout starts from the windows' real positions.
        _settings.LucentFullScreen = true;
        _settings.FullScreenSwaps.Clear();
        TileWindows();
    }

    private void LeaveLucentFullScreen(bool putBack)
    {
        // Returns early when full screen is off, so a second call cannot restore the windows twice
        // or clear places it never saved.
        if (!_settings.LucentFullScreen) return;
        // The flag is cleared first, so any TileSoon already queued sees it off and does nothing.
        _settings.LucentFullScreen = false;
        if (putBack)
        {
            RestoreAllWindows();
            KeepPlayerWidth();
            // A held Player keeps the place it was left in.
            if (_settings.WindowsBeforeFullScreen.TryGetValue("Player", out var playerBounds)
                && !Lucent.Mac.Windows.WindowLocks.Holds(this))
                MovePlayer(playerBounds.Left, playerBounds.Top);
            // The other windows are arranged only after the player has moved, because they are
            // placed around its new position.
            ArrangeAroundPlayer(_settings.FullScreenStyle);
        }
        // The saved places and swaps are cleared whether or not the windows were put back, so a
        // later entry never reuses them.
        _settings.WindowsBeforeFullScreen.Clear();
        _settings.FullScreenSwaps.Clear();
        SavePlacements();
    }

    /// <summary>Called from the observers when a window is let go after moving or being
    /// resized. It lines the windows up again in a moment - the delay lets a resize finish
    /// first, and skips the repositioning that collapses and restores cause.</summary>
    private void TileSoon()
    {
        // Only one tiling pass is queued at a time: further moves or resizes before it runs are
        // absorbed into the pending one.
        if (!_settings.LucentFullScreen || _tilingSoon || IsShuttingDown) return;
        _tilingSoon = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before tiling, so window moves caused by this pass can queue
                // one more pass later.
                _tilingSoon = false;
                // Everything is checked again when the pass runs, because full screen may have
                // been left, or the player minimised or zoomed, since it was queued.
                if (_settings.LucentFullScreen && !IsShuttingDown && WindowState == WindowState.Normal)
                    TileWindows();
            },
            Avalonia.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Re-arrange the windows from where they are now, keeping the shape the user
    /// has given each window.</summary>
    private void TileWindows()
    {
        KeepPlayerWidth();
        var workArea = Placement.WorkArea(this);
        FitEqualizerToPlayer();
        var windows = TiledWindows()
            .Select(entry => (host: entry.window, tile: TileOf(entry.key, entry.window))).ToList();
        var layout = FullScreenLayout.Arrange(
            new TileRect(workArea.X, workArea.Y, workArea.Width, workArea.Height),
            windows.Select(entry => entry.tile).ToList(),
            _settings.FullScreenStyle);
        // Swaps the user made by dragging are applied on top of the computed layout, so a
        // rearranged pair stays the way it was left.
        WindowSwap.Apply(layout, windows.Select(entry => entry.tile).ToList(), _settings.FullScreenSwaps);
        PlaceTiles(windows, layout);
    }

    public void TidyLayout()
    {
        if (InSingleWindow) { TidySingleWindow(); return; }
        // Back to where they were first
        RestoreAllWindows();
        KeepPlayerWidth();
        FitEqualizerToPlayer();
        var workArea = Placement.WorkArea(this);
        var area = new TileRect(workArea.X, workArea.Y, workArea.Width, workArea.Height);
        var windows = TiledWindows()
            .Select(entry => (host: entry.window, tile: TileOf(entry.key, entry.window))).ToList();

        // The last place each window was dropped, when there is one.
        var current = windows.ToDictionary(entry => entry.tile.Key, entry =>
        {
            var bounds = Placement.BoundsOf(entry.host);
            return new TileRect(bounds.X, bounds.Y, entry.tile.Width, entry.tile.Height);
        });

        // One of the five when Lucent Full Screen is on - turning that on may put things
        // back first. Off, it arranges around the player without changing the setting.
        (TileStyle style, TileResult layout) result = _settings.LucentFullScreen
            ? FullScreenLayout.Tidy(area, windows.Select(entry => entry.tile).ToList(), current,
                _settings.FullScreenStyle)
            : FullScreenLayout.TidyAround(area, windows.Select(entry => entry.tile).ToList(), current,
                _settings.FullScreenStyle);
        // The tidy may pick a different style from the one it was given; that style is stored so
        // later tiling passes use it.
        _settings.FullScreenStyle = result.style;
        // A tidy replaces any swaps from dragging, so they are not applied again over the new
        // layout.
        _settings.FullScreenSwaps.Clear();
        PlaceTiles(windows, result.layout);

        var locked = FullScreenLayout.LockedNote(windows
            .Where(entry => Lucent.Mac.Windows.WindowLocks.Holds(entry.host))
            .Select(entry => entry.tile.Key)
            .ToList());
        // An empty set of places means the locked windows left no room, so the toast says that
        // instead of naming a style.
        var styled = result.layout.Places.Count > 0
            ? FullScreenLayout.NameOf(result.style)
            : "No room to tidy beside the locked windows";
        Lucent.Mac.Windows.Toast.Show(this, locked is null ? styled : $"{styled}. {locked}.");
    }

    /// <summary>Arrange the windows around the player in the given style, starting from
    /// where they are now.</summary>
    private void ArrangeAroundPlayer(TileStyle style)
    {
        FitEqualizerToPlayer();
        var workArea = Placement.WorkArea(this);
        var area = new TileRect(workArea.X, workArea.Y, workArea.Width, workArea.Height);
        var windows = TiledWindows()
            .Select(entry => (host: entry.window, tile: TileOf(entry.key, entry.window))).ToList();
        var current = windows.ToDictionary(entry => entry.tile.Key, entry =>
        {
            var bounds = Placement.BoundsOf(entry.host);
            return new TileRect(bounds.X, bounds.Y, entry.tile.Width, entry.tile.Height);
        });
        PlaceTiles(windows, FullScreenLayout.ArrangeAround(area,
            windows.Select(entry => entry.tile).ToList(), current, style));
    }

    /// <summary>Put each window where the layout says, then save the placements.</summary>
    private void PlaceTiles(List<(Window window, TileWindow tile)> windows, TileResult layout)
    {
        foreach (var (window, tile) in windows)
        {
            if (!layout.Places.TryGetValue(tile.Key, out var place)) continue;
            // A visualiser in its own fullscreen is left there; it stays in the list only so the
            // others leave its space free.
            if (window == _visuals && _visuals.IsFullscreen) continue;
            if (window == this) MovePlayer(place.Left, place.Top);
            else if (tile.FixedSize)
            {
                // A window with a size of its own is only moved.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                Placement.MoveTo(window, place.Left, place.Top);
            }
            else Place(window, place.Left, place.Top, place.Width, place.Height);
        }
        // Placements are saved once, after every window has moved.
        SavePlacements();
    }

    /// <summary>If two windows were swapped around, remember it, so going in and out of Lucent
    /// Full Screen does not put them back the other way.</summary>
    private void RememberSwap(Window dragged, Window other)
    {
        if (!_settings.LucentFullScreen) return;
        var windows = TiledWindows();
        // For a tuple, FirstOrDefault gives the default with a null key, so a window that is not
        // tiled is caught here.
        var draggedKey = windows.FirstOrDefault(entry => entry.window == dragged).key;
        if (draggedKey is null) return;
        var otherKey = windows.FirstOrDefault(entry => entry.window == other).key;
        if (otherKey is not null) WindowSwap.Remember(_settings.FullScreenSwaps, draggedKey, otherKey);
    }

    private List<(string key, Window window)> TiledWindows()
    {
        // The player always comes first and is always present, even when it is not visible.
        var windows = new List<(string, Window)> { ("Player", this) };
        foreach (var window in new Window?[]
                 {
                     OpenEqualizerWindow, _queue, _libraryWindow, ArtworkWindow.Current,
                     _visuals, AnalyzerWindow.Current, RadioWindow.Current, VideoWindow.Current
                 }.OfType<Window>())
        {
            if (!window.IsVisible) continue;
            // Minimised or zoomed windows are left out; the one exception is a fullscreen
            // visualiser.
            if (window.WindowState != WindowState.Normal
                && !(window == _visuals && _visuals.IsFullscreen)) continue;
            // A window without a lock name gets its kind as its key. Two windows of the same kind
            // would share a key, which ToDictionary in TidyLayout would reject.
            windows.Add((WindowLocks.NameOf(window) ?? TileKindOf(window).ToString(), window));
        }
        // Every open editor is laid out with the rest.
        var editors = AudioTools.OpenEditors
            .Where(editor => editor.IsVisible && editor.WindowState == WindowState.Normal).ToList();
        // Editors are numbered in list order, e.g. three give "Editor", "Editor 2", "Editor 3", so
        // a key follows a position rather than a particular editor.
        for (var number = 0; number < editors.Count; number++)
        {
            string key = number == 0 ? "Editor" : $"Editor {number + 1}";
            windows.Add((key, editors[number]));
        }
        return windows;
    }

    /// <summary>The EQ stays the same width as the player; it takes anything the player is
    /// resized to, unless it is locked.</summary>
    private void FitEqualizerToPlayer()
    {
        if (InSingleWindow) return;
        if (EqualizerWindow.Current is { } equalizer && equalizer.IsVisible
            && !Lucent.Mac.Windows.WindowLocks.Holds(equalizer))
            equalizer.FitTo(PlayerWidthNow);
    }

    /// <summary>A window's place in the layout, taken from its bounds. A locked window keeps
    /// the place it is in.</summary>
    private TileWindow TileOf(string name, Window window)
    {
        var bounds = Placement.BoundsOf(window);
        // The EQ's place is its set size; the player's is its current width.
        if (window is EqualizerWindow && !double.IsNaN(window.Width) && !double.IsNaN(window.Height))
            bounds = bounds.WithWidth(window.Width).WithHeight(window.Height);
        else if (window == this)
            bounds = bounds.WithWidth(PlayerWidthNow);
        // Windows come only from TiledWindows, and every type there is mapped in TileKindOf, so
        // the value is not null here.
        var kind = TileKindOf(window)!.Value;
        TileRect? fixedRect = WindowLocks.Holds(window)
            ? new TileRect(bounds.X, bounds.Y, bounds.Width, bounds.Height)
            : null;
        // For a window that sizes itself, the minimum equals its current size, so the layout can
        // move it but not resize it.
        return SizesItself(window)
            ? new(name, kind, bounds.Width, bounds.Height, bounds.Width, bounds.Height,
                FixedSize: true, LockedAt: fixedRect)
            : new(name, kind, window.MinWidth, window.MinHeight, bounds.Width, bounds.Height,
                FixedSize: false, LockedAt: fixedRect);
    }

    /// <summary>The player and the EQ keep a size of their own. Everything else keeps the size
    /// the user has made it, and can be fitted into a column or a corner.</summary>
    private static bool SizesItself(Window window) =>
        TileKindOf(window) is TileKind.Player or TileKind.Equalizer;

    private static TileKind? TileKindOf(Window window) => window switch
    {
        MainWindow => TileKind.Player,
        EqualizerWindow => TileKind.Equalizer,
        QueueWindow => TileKind.Queue,
        LibraryWindow => TileKind.Library,
        ArtworkWindow => TileKind.Artwork,
        VisualizerWindow => TileKind.Visuals,
        AnalyzerWindow => TileKind.Analyzer,
        VideoWindow => TileKind.Video,
        RadioWindow => TileKind.Radio,
        EditorWindow => TileKind.Editor,
        _ => null
    };

    private void BuildIconControls()
    {
        var app = Avalonia.Application.Current;
        if (app is null) return;
        var song = new NativeMenuItem("Now Playing") { IsEnabled = false };
        var artist = new NativeMenuItem { IsEnabled = false };
        var separator = new NativeMenuItemSeparator();
        var playPause = Item("Play", TogglePlayPause);
        // The song line, artist line and separator are hidden and shown together.
        _iconSongItems = [song, artist, separator];
        _iconSong = artist;
        _iconPlayPause = playPause;
        var menu = new NativeMenu();
        menu.Add(song);
        menu.Add(artist);
        menu.Add(separator);
        menu.Add(playPause);
        menu.Add(Item("Next", () => PlayNext(wrap: true)));
        menu.Add(Item("Previous", PlayPrevious));
        NativeDock.SetMenu(app, menu);
        // The menu shows the song from `Title`, so refresh it whenever that changes.
        PropertyChanged += (_, e) => { if (e.Property == TitleProperty) UpdateIconControls(); };
        UpdateIconControls();
    }

    private void UpdateIconControls()
    {
        if (_iconSong is null || _iconPlayPause is null) return;
        var title = Title ?? string.Empty;
        // A song name is shown only when the title ends with TitleSuffix. For a title with no
        // suffix, song is null and all three lines are hidden.
        var song = title.EndsWith(TitleSuffix, StringComparison.Ordinal)
            ? title.Substring(0, title.Length - TitleSuffix.Length)
            : null;
        foreach (var item in _iconSongItems) item.IsVisible = !string.IsNullOrEmpty(song);
        _iconSong.Header = song;
        _iconPlayPause.Header = ShownIsPlaying ? "Pause" : "Play";
    }

    // ----------------------------------------------------------------------
    // Import.
    // ----------------------------------------------------------------------

    /// <summary>File ▸ Import: opens the import window.</summary>
    public void ShowImport() => ImportWindow.Open(this, _settings);

    // ----------------------------------------------------------------------
    // The library, and folders - from another window (the Library window's menu and drop).
    // ----------------------------------------------------------------------

    /// <summary>How many files the library holds.</summary>
    public int LibraryFileCount => _library.Items.Count;

    /// <summary>Every file's path, and a way to look one up.</summary>
    public (IReadOnlyList<string> paths, Func<string, Track> track) LibrarySnapshot()
    {
        // Keys ignore case, so paths differing only in case collapse into one entry; the last item
        // with that path wins.
        var items = new Dictionary<string, LibraryItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _library.Items) items[item.Path] = item;
        // A path missing from the library, or an item with no Track, is read from the file
        // instead.
        return (items.Keys.ToList(), path => items.TryGetValue(path, out var item)
            ? item.Track ?? Track.FromFile(path)
            : Track.FromFile(path));
    }

    public void AddFolderToLibrary(string folder) => LinkLibraryFolder(folder);

    /// <summary>Import, when it is done: makes its Loved songs favorites and refreshes the
    /// playlists if it brought any. Returns how many Loves were new to it.</summary>
    public int ImportFinished(Lucent.Import.LibraryImportResult result)
    {
        // Counted before favorites are set, because afterwards every Loved path would already
        // count as a favorite.
        var newLoves = result.Loved.Count(path => !IsFavoriteTrack(path));
        if (newLoves > 0) SetFavoriteTracks(result.Loved, true);
        if (result.Playlists.Count > 0) _libraryWindow.PlaylistsChanged();
        return newLoves;
    }

    /// <summary>Counts a play of the file, off the UI thread.</summary>
    private static void CountPlay(string path) =>
        Task.Run(() => TrackStats.Shared.CountPlay(path));

    // ----------------------------------------------------------------------
    // Last.fm.
    // ----------------------------------------------------------------------

    private void StartScrobbling()
    {
        // Does nothing when a scrobbler is already running, when nobody is signed in, or when no
        // app is registered with the service.
        if (_scrobbler is not null || _settings.LastfmUser is null || LastfmClient.App is null) return;
        // Signed in without a key means signed out.
        if (LastfmAccount.Load() is not { } key)
        {
            _settings.LastfmUser = null;
            _settings.Save();
            return;
        }
        var client = new LastfmClient(StreamingHttp, key, _settings.LastfmUser);
        var scrobbler = new Scrobbler(client, Scrobbler.WaitingFile);
        scrobbler.Changed += (_, _) => ShowLastfmState();
        scrobbler.SignedOut += (_, _) =>
        {
            // The problem is read first because signing out clears it. It is then kept in
            // _lastfmProblem so it can still be shown.
            string? problem = scrobbler.Problem;
            SignOutOfLastfm();
            _lastfmProblem = problem;
            ShowLastfmState();
        };
        _scrobbler = scrobbler;
        // The heart state is reset so the favorite button is worked out again against the new
        // account.
        _heartSong = null;
        UpdateTrackFavoriteButton();
    }

    private void ObserveForScrobbling() => _scrobbler?.Observe(NowListening());
}
