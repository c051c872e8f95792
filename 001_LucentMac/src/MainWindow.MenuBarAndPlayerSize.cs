/*
 * Builds the main window's native menu bar and keeps the player drawn at a chosen scale, with the
 * window's width matching that drawing. Every menu entry comes from Item or Check, which wrap an
 * Action in a click handler. The Opening handlers refresh headers, check marks and enabled states
 * each time a menu opens, and the Layouts submenu is rebuilt at that point. For sizing,
 * _settings.PlayerScale, the transform on PlayerScaler and the window width are kept in step.
 * ApplyPlayerSize sets all three, OnPlayerWidthChanged turns a hand drag into a new scale, and
 * KeepPlayerWidth, posted at background priority, restores the width of PlayerWidth times the
 * scale once the window settles. _applyingPlayerSize marks width changes the code makes itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Mac.Interop;
using Lucent.Playlist;
using Lucent.Settings;
using Lucent.Mac.Visualizer;
using Lucent.Layout;
using Lucent.Mac.Windows;
using Lucent.Streaming;
using Lucent.Visualizer;

namespace Lucent.Mac;

/// <summary>The main player window.</summary>
public partial class MainWindow : Window
{
    /// <summary>Builds the application's menu bar.</summary>
    NativeMenu MenuBar()
    {
        var bar = new NativeMenu();

        var fileMenu = new NativeMenu();
        fileMenu.Add(Item("Add Files…", () => AddFilesFromDialog(this), new KeyGesture(Key.O, KeyModifiers.Meta)));
        fileMenu.Add(Item("Add a Folder…", () => AddFolderFromDialog(this),
            new KeyGesture(Key.O, KeyModifiers.Meta | KeyModifiers.Shift)));
        fileMenu.Add(new NativeMenuItemSeparator());
        var editInfo = Item("Edit Info…", EditInfoForSelection, new KeyGesture(Key.I, KeyModifiers.Meta));
        fileMenu.Add(editInfo);
        fileMenu.Add(Item("Save the Queue as a Playlist…", () => SaveQueueAsPlaylist(this)));
        fileMenu.Add(Item("Record from an Audio Interface…", () => AudioTools.OpenRecorder(this, _player, _settings)));
        fileMenu.Add(Item("Open the Video and Audio Editor", () => AudioTools.ShowEditor(this, _player)));
        fileMenu.Add(new NativeMenuItemSeparator());
        fileMenu.Add(Item("Online Radio…", ShowRadio));
        fileMenu.Add(Item("Bandcamp and Beatport…", ShowStores));
        fileMenu.Add(Item("Import from Another Player…", ShowImport));
        fileMenu.Add(new NativeMenuItemSeparator());
        fileMenu.Add(Item("Sources…", () => ToggleSources(SourcesButton)));
        bar.Add(new NativeMenuItem("File") { Menu = fileMenu });

        var playbackMenu = new NativeMenu();
        // Kept in a variable so the Playback menu's Opening handler can switch its header between
        // Play and Pause.
        var play = Item("Play", TogglePlayPause);
        playbackMenu.Add(play);
        playbackMenu.Add(Item("Stop", StopPlayback, new KeyGesture(Key.OemPeriod, KeyModifiers.Meta)));
        playbackMenu.Add(Item("Next Track", () => PlayNext(true), new KeyGesture(Key.Right, KeyModifiers.Meta)));
        playbackMenu.Add(Item("Previous Track", PlayPrevious, new KeyGesture(Key.Left, KeyModifiers.Meta)));
        playbackMenu.Add(new NativeMenuItemSeparator());
        // Volume moves in steps of 0.05 and is clamped to the range 0 to 1. For example, 0.98 plus
        // 0.05 gives 1.03, which is stored as 1.
        playbackMenu.Add(Item("Volume Up", () => VolumeSlider.Value = Math.Min(1, VolumeSlider.Value + 0.05),
            new KeyGesture(Key.Up, KeyModifiers.Meta)));
        playbackMenu.Add(Item("Volume Down", () => VolumeSlider.Value = Math.Max(0, VolumeSlider.Value - 0.05),
            new KeyGesture(Key.Down, KeyModifiers.Meta)));
        playbackMenu.Add(new NativeMenuItemSeparator());
        var shuffle = Check("Shuffle", ToggleShuffle);
        var repeat = Item("Repeat", CycleRepeat);
        var favorite = Check("Favorite Sound", ToggleTrackFavorite);
        var thumbUp = Check("Thumbs Up", ThumbUp);
        var thumbDown = Check("Thumbs Down", ThumbDown);
        playbackMenu.Add(shuffle);
        playbackMenu.Add(repeat);
        playbackMenu.Add(favorite);
        playbackMenu.Add(thumbUp);
        playbackMenu.Add(thumbDown);
        // State is read fresh on every opening rather than tracked as it changes, so the menu
        // reflects whatever changed it, including other controls.
        playbackMenu.Opening += (_, _) =>
        {
            play.Header = _player.IsPlaying ? "Pause" : "Play";
            shuffle.IsChecked = ShownShuffle;
            repeat.Header = ShownRepeat switch
            {
                RepeatMode.All => "Repeat: Whole Queue",
                RepeatMode.One => "Repeat: This Track",
                _ => "Repeat: Off",
            };
            favorite.IsEnabled = _current != null;
            favorite.IsChecked = _current != null && IsFavoriteTrack(_current.Track.Path);

            // _remote is read once into a local, so the null test and the later reads all see the
            // same object.
            var remote = _remote;
            // The rating is null when there is no remote or it has no rating. That disables both
            // thumbs, and each thumb is checked only when the rating matches it.
            SongRating? rating = remote == null || !remote.HasRating ? null : remote.State?.Rating;
            thumbUp.IsEnabled = thumbDown.IsEnabled = rating.HasValue;
            thumbUp.IsChecked = rating == SongRating.Up;
            thumbDown.IsChecked = rating == SongRating.Down;
        };
        bar.Add(new NativeMenuItem("Playback") { Menu = playbackMenu });

        var visualsMenu = new NativeMenu();
        visualsMenu.Add(Item("Next Visual", () => _visuals.ChangePreset(1)));
        visualsMenu.Add(Item("Previous Visual", _visuals.PreviousPreset));
        visualsMenu.Add(Item("Choose a Visual…", _visuals.TogglePresetPicker));
        // After the visuals toggle auto cycling, the switch in the options is set from the stored
        // setting, so the menu and the switch agree.
        var auto = Check("Change on the Beat", () =>
        {
            _visuals.ToggleAutoCycle();
            AutoCycleSwitch.IsChecked = _settings.AutoCycle;
        });
        visualsMenu.Add(auto);
        visualsMenu.Add(Item("Favorite Visual", _visuals.ToggleFavorite));
        visualsMenu.Add(new NativeMenuItemSeparator());
        visualsMenu.Add(Item("Full Screen", _visuals.ToggleFullscreen,
            new KeyGesture(Key.F, KeyModifiers.Meta | KeyModifiers.Control)));
        // The check mark is taken from the setting at each opening, so it is right however the
        // setting was last changed.
        visualsMenu.Opening += (_, _) => auto.IsChecked = _settings.AutoCycle;
        bar.Add(new NativeMenuItem("Visuals") { Menu = visualsMenu });

        var windowMenu = new NativeMenu();
        var showVisuals = Check("Visuals", () => ToggleWindow(_visuals));
        var showQueue = Check("Queue", () => ToggleWindow(_queue));
        var showLibrary = Check("Library", () => ToggleWindow(_libraryWindow));
        var showArt = Check("Artwork", ToggleArtwork);
        var showEqualizer = Check("Equalizer", ToggleEqualizer);
        var showAnalyzer = Check("Analyzer", ToggleAnalyzer);
        var showVideo = Check("Video", ToggleVideo);
        foreach (var item in new[] { showVisuals, showQueue, showLibrary, showArt, showEqualizer, showAnalyzer, showVideo })
        {
            windowMenu.Add(item);
        }
        windowMenu.Add(new NativeMenuItemSeparator());
        windowMenu.Add(Item("Dock All Windows to the Player", ArrangeWindows));
        windowMenu.Add(Item("Fill the Screen", FillScreen));
        var fullScreen = Check("Full Screen Lucent", ToggleLucentFullScreen);
        // Uses the same gesture as LucentFullScreen, so the menu shows the shortcut that command
        // already has.
        fullScreen.Gesture = LucentFullScreen.Gesture;
        windowMenu.Add(fullScreen);
        var single = Check("Single Window", ToggleSingleWindow);
        windowMenu.Add(single);
        windowMenu.Add(Item("Tidy Layout", TidyLayout));
        var layouts = new NativeMenu();
        // Filled once here so the submenu has content, and refilled on each Window menu opening so
        // saved, renamed and deleted layouts show up.
        FillLayoutsMenu(layouts);
        windowMenu.Add(new NativeMenuItem("Layouts") { Menu = layouts });
        var normalSize = Item("Normal Player Size", NormalPlayerSize, new KeyGesture(Key.D0, KeyModifiers.Meta));
        windowMenu.Add(normalSize);
        windowMenu.Add(Item("Reset to Default Layout", ResetLayout));
        windowMenu.Add(Item("Shrink Everything", ShrinkWindows));
        var link = Check("Move Every Window with the Player", ToggleLink);
        windowMenu.Add(link);
        windowMenu.Add(new NativeMenuItemSeparator());
        windowMenu.Add(Item("Minimize", () => WindowState = WindowState.Minimized, new KeyGesture(Key.M, KeyModifiers.Meta)));
        windowMenu.Opening += (_, _) =>
        {
            showVisuals.IsChecked = _visuals.IsVisible;
            showQueue.IsChecked = _queue.IsVisible;
            showLibrary.IsChecked = _libraryWindow.IsVisible;
            showArt.IsChecked = ArtworkWindow.IsOpen;
            showEqualizer.IsChecked = OpenEqualizerWindow != null;
            showAnalyzer.IsChecked = AnalyzerWindow.IsOpen;
            showVideo.IsChecked = VideoWindow.IsOpen;
            link.IsChecked = _settings.LinkWindows;
            fullScreen.IsChecked = _settings.LucentFullScreen;
            single.IsChecked = InSingleWindow;
            // Single Window stays enabled while in that mode, so it can be left, and is otherwise
            // enabled only outside the classic player.
            single.IsEnabled = InSingleWindow || !IsClassic;
            // Normal Player Size can only be chosen while the player is drawn larger than normal.
            normalSize.IsEnabled = PlayerIsEnlarged;
            FillLayoutsMenu(layouts);
        };
        bar.Add(new NativeMenuItem("Window") { Menu = windowMenu });

        var helpMenu = new NativeMenu();
        helpMenu.Add(Item("Check for Updates…", CheckForUpdatesFromMenu));
        helpMenu.Add(new NativeMenuItemSeparator());
        helpMenu.Add(Item("Report a Bug…", BugReport.Open));
        helpMenu.Add(Item("Buy Me a Coffee…", SupportLink.Open));
        bar.Add(new NativeMenuItem("Help") { Menu = helpMenu });

        return bar;
    }

    /// <summary>Brings the player forward with its options open.</summary>
    void OpenOptions()
    {
        // The popup is toggled only when it is closed, so calling this while it is already open
        // leaves it open.
        Activate();
        if (!OptionsPopup.IsOpen)
        {
            ToggleOptions();
        }
    }

    async void ShowAbout()
    {
        // On macOS the system About panel is used; elsewhere a message window shows the version.
        if (OperatingSystem.IsMacOS())
        {
            AppKit.ShowAboutPanel();
            return;
        }

        await MessageWindow.ShowAsync(this, "Lucent " + AppInfo.Version, "About Lucent", MessageButtons.Ok, MessageResult.None);
    }

    /// <summary>Lists the saved layouts, with the items that save, rename and delete them.</summary>
    void FillLayoutsMenu(NativeMenu menu)
    {
        // The menu is emptied and rebuilt from _settings.Layouts. Each lambda captures its own
        // loop variable, so each item opens the layout it names.
        menu.Items.Clear();
        foreach (var layout in _settings.Layouts)
        {
            menu.Add(Item(layout.Name, () => OpenLayout(layout)));
        }

        // The separator is added only when at least one layout exists, so an empty list does not
        // leave a stray line above Save.
        if (_settings.Layouts.Count > 0)
        {
            menu.Add(new NativeMenuItemSeparator());
        }

        menu.Add(Item("Save Current Layout…", () => SaveLayout(this)));
        // With no saved layouts the menu holds only the Save item, with no Rename or Delete
        // submenus.
        if (_settings.Layouts.Count == 0)
        {
            return;
        }

        var rename = new NativeMenu();
        var delete = new NativeMenu();
        foreach (var layout in _settings.Layouts)
        {
            rename.Add(Item(layout.Name + "…", () => RenameLayout(this, layout)));
            delete.Add(Item(layout.Name, () => DeleteLayout(layout)));
        }

        menu.Add(new NativeMenuItem("Rename Layout") { Menu = rename });
        menu.Add(new NativeMenuItem("Delete Layout") { Menu = delete });
    }

    /// <summary>
    /// Wraps an action in a click handler. A null gesture means the item has no keyboard shortcut.
    /// </summary>
    static NativeMenuItem Item(string header, Action action, KeyGesture? gesture = null)
    {
        var item = new NativeMenuItem(header) { Gesture = gesture };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// A checkbox-style item whose click only runs the action. The check mark itself is set by the
    /// Opening handlers from the real state.
    /// </summary>
    static NativeMenuItem Check(string header, Action action)
    {
        var item = Item(header, action);
        item.ToggleType = NativeMenuItemToggleType.CheckBox;
        return item;
    }

    /// <summary>How much larger than normal the player is drawn.</summary>
    double PlayerScale => Math.Clamp(_settings.PlayerScale, 1, LargestPlayerScale);

    /// <summary>The width the player is drawn at right now.</summary>
    double PlayerWidthNow => IsClassic ? Placement.SizeOf(this).Width : PlayerWidth * PlayerScale;

    /// <summary>Whether the player has been made bigger than normal.</summary>
    internal bool PlayerIsEnlarged => !IsClassic && PlayerScale > 1.005;

    /// <summary>Puts the player back at its full size.</summary>
    internal void NormalPlayerSize()
    {
        // Returns early for the classic player or when the scale is already within 0.005 of 1.
        if (!PlayerIsEnlarged)
        {
            return;
        }

        _settings.PlayerScale = 1;
        // Resetting the baseline to 1 makes the next TipNormalSize compare against normal size
        // rather than the old scale.
        _scaleAtResizeEnd = 1;
        ApplyPlayerSize();
        _settings.Save();
    }

    /// <summary>Makes every window that opens from now on snap to the others.</summary>
    void SnapEveryWindow()
    {
        // AddClassHandler registers for every Window in the process, so this flag keeps the
        // handler from being registered more than once.
        if (_everyWindowSnaps)
        {
            return;
        }

        _everyWindowSnaps = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // The player itself and windows opened while shutting down are never handed to the
            // snapper.
            if (window != this && !IsShuttingDown)
            {
                _snapper.Add(window);
            }
        });
    }

    /// <summary>
    /// Applies the player's size. The player makes itself larger by drawing the whole of itself
    /// larger, through a scaling transform, and the width of the window grows by the same amount
    /// to take the drawing.
    /// </summary>
    void ApplyPlayerSize()
    {
        // The classic player is a fixed size with no scaling, so the width limits are lifted and
        // any transform is removed.
        if (IsClassic)
        {
            CanResize = false;
            MinWidth = 0;
            MaxWidth = double.PositiveInfinity;
            PlayerScaler.LayoutTransform = null;
            return;
        }

        // In single-window mode only the drawing and the pane width change. The window keeps its
        // size and the panes are retiled instead.
        if (InSingleWindow)
        {
            ScalePlayer(PlayerScale);
            PlayerRoot.Width = PlayerPaneWidth;
            RetileSoon(false);
            return;
        }

        double scale = PlayerScale;

        // While this flag is set, OnPlayerWidthChanged ignores the size events raised by these
        // width changes. The finally block clears it even if a step throws.
        _applyingPlayerSize = true;
        try
        {
            CanResize = true;
            // The minimum width is the unscaled player, so a drag can never go below scale 1.
            // Height follows the scaled content while width is set explicitly.
            MinWidth = PlayerWidth;
            MaxWidth = 1300;
            SizeToContent = SizeToContent.Height;
            // Width and transform use the same scale. For example, with a PlayerWidth of 400 and a
            // scale of 1.5, the window is set 600 wide and drawn at 1.5.
            SetPlayerWidth(PlayerWidth * scale);
            ScalePlayer(scale);
        }
        finally
        {
            _applyingPlayerSize = false;
        }

        // The clamped scale is written back, so a stored value outside 1 to LargestPlayerScale is
        // corrected here.
        _settings.PlayerScale = scale;
        _scaleAtResizeEnd = scale;

        // A second pass after layout puts the width back if the window did not end up at the
        // requested size.
        KeepPlayerWidthSoon();
    }

    /// <summary>Sets the window's width, forcing it through even where the width already holds that value.</summary>
    void SetPlayerWidth(double width)
    {
        // Width is the requested value and Bounds.Width the measured one. They differ when the
        // window was sized by other means, which makes the clear below necessary.
        if (Math.Abs(Width - width) < 0.5)
        {
            // Setting the width to the value it already has changes nothing, so it is cleared
            // first when the window is not actually that wide.
            if (Math.Abs(Bounds.Width - width) > 0.5)
            {
                ClearValue(WidthProperty);
            }
        }

        Width = width;
    }

    /// <summary>Puts the window's width back over its drawing, once this window has settled.</summary>
    void KeepPlayerWidthSoon()
    {
        // Background priority runs after pending layout and input work, so KeepPlayerWidth
        // measures settled bounds.
        Dispatcher.UIThread.Post(KeepPlayerWidth, DispatcherPriority.Background);
    }

    /// <summary>Gives the window back the width its drawing says it should be.</summary>
    void KeepPlayerWidth()
    {
        // Skips the repair when the window is minimized, maximized or full screen, not yet laid
        // out, being moved by the snapper, or while a mouse button is held during a drag.
        if (IsClassic || InSingleWindow || WindowState != WindowState.Normal ||
            Bounds.Width <= 0 || _snapper.IsBusy || AppKit.IsMouseDown)
        {
            return;
        }

        // Nothing is done when the width is within 1 pixel of the target and the height still
        // follows the content.
        double wanted = PlayerWidth * PlayerScale;
        if (Math.Abs(Bounds.Width - wanted) <= 1 && SizeToContent == SizeToContent.Height)
        {
            return;
        }

        _applyingPlayerSize = true;
        try
        {
            SetPlayerWidth(wanted);
            // SizeToContent is restored because the check above treats any other value as needing
            // repair.
            SizeToContent = SizeToContent.Height;
        }
        finally
        {
            _applyingPlayerSize = false;
        }

        // The equalizer fit is posted so it measures the player after the new width has taken
        // effect.
        Dispatcher.UIThread.Post(FitDockedEqualizer, DispatcherPriority.Background);
    }

    /// <summary>Makes a window docked under the player the player's own width again.</summary>
    void FitDockedEqualizer()
    {
        if (IsClassic || InSingleWindow || WindowState != WindowState.Normal || ActualWidth <= 0)
        {
            return;
        }

        // Picks the first EqualizerWindow in the column below the player's bottom edge, and only
        // fits it when its left edge is within 2 pixels of the player's, meaning it is docked
        // flush.
        if (ColumnUnderPlayer(Top + ActualHeight).FirstOrDefault(w => w is EqualizerWindow) is
                EqualizerWindow equalizer && Math.Abs(Placement.Left(equalizer) - Left) < 2)
        {
            equalizer.FitTo(ActualWidth);
        }
    }

    /// <summary>Tells the user the player has been made larger, by naming the key that puts it back.</summary>
    void TipNormalSize()
    {
        double now = PlayerScale;

        // The very first report only sets the baseline, and a scale that barely moved is noise
        // rather than a resize.
        bool wasBigger = !double.IsNaN(_scaleAtResizeEnd) && Math.Abs(now - _scaleAtResizeEnd) > 0.01;
        // The baseline always moves to the current scale, so each drag is compared with the end of
        // the previous one. For example, a baseline of 1.0 and a current scale of 1.25 differ by
        // 0.25, so the tip is shown.
        _scaleAtResizeEnd = now;

        if (wasBigger && PlayerIsEnlarged && !InSingleWindow)
        {
            // The percentage is the scale times 100, rounded. A scale of 1.25 reads as "Player at
            // 125%".
            Toast.Show(this, $"Player at {Math.Round(now * 100)}%. Press {NormalSizeGesture} for normal size.");
        }
    }

    /// <summary>Redraws the player larger as its own window is dragged, and keeps it that way after.</summary>
    void OnPlayerWidthChanged(object? sender, SizeChangedEventArgs e)
    {
        // Height-only changes, unlaid windows, the classic player, non-normal window states,
        // single-window mode and the code's own width changes are all ignored.
        if (!e.WidthChanged || Bounds.Width <= 0 || IsClassic || WindowState != WindowState.Normal ||
            InSingleWindow || _applyingPlayerSize)
        {
            return;
        }

        // Only a grip drag of a window that can resize by hand is a resize of the player. Every
        // other width change is the window taking on the drawing it is measured from.
        if (!CanResize || _sizeFromSingleWindow || (!_snapper.IsResizing(this) && !AppKit.IsMouseDown))
        {
            // Instead of rescaling, the width is put back to match the current scale once the
            // window settles.
            KeepPlayerWidthSoon();
            return;
        }

        // The scale is the window's width over the unscaled player width. For example, 560 over
        // 400 gives 1.4, anything narrower clamps to 1, and anything wider is capped at
        // LargestPlayerScale.
        double scale = Math.Clamp(Bounds.Width / PlayerWidth, 1, LargestPlayerScale);
        _settings.PlayerScale = scale;

        // The drawing grows as the window does.
        ScalePlayer(scale);
    }

    /// <summary>Draws everything inside the player at the given scale.</summary>
    void ScalePlayer(double scale)
    {
        // A scale within 0.001 of 1 uses no transform at all rather than an identity
        // ScaleTransform.
        PlayerScaler.LayoutTransform = Math.Abs(scale - 1) < 0.001
            ? null
            : new ScaleTransform(scale, scale);
    }

    /// <summary>Keeps the window's content aspect ratio at the player's own shape.</summary>
    void KeepPlayerShape()
    {
        // macOS only. The player's measured bounds become the NSWindow content aspect ratio, so
        // dragging an edge keeps the player's shape.
        var height = LucentPlayer.Bounds.Height;
        if (!OperatingSystem.IsMacOS() || IsClassic || InSingleWindow || height <= 0)
        {
            return;
        }

        double width = LucentPlayer.Bounds.Width;
        if (width <= 0)
        {
            return;
        }

        // Without a native window handle there is nothing to send the ratio to.
        var handle = NativeWindow(this);
        if (handle == IntPtr.Zero)
        {
            return;
        }

        ObjC.SendVoid(handle, "setContentAspectRatio:", new ObjC.CGSize { Width = width, Height = height });
    }

    /// <summary>Tells the player its size is settled, once the user has finished dragging its edge across.</summary>
    void OnPlayerResizeFinished()
    {
        if (IsClassic || InSingleWindow)
        {
            return;
        }

        // These three posts share background priority and run in the order posted: the tip, then
        // the width repair, then the equalizer fit.
        Dispatcher.UIThread.Post(TipNormalSize, DispatcherPriority.Background);

        KeepPlayerWidthSoon();
        Dispatcher.UIThread.Post(FitDockedEqualizer, DispatcherPriority.Background);
    }

    /// <summary>Applies the power setting to the visuals, watching the power source when it is left automatic.</summary>
    void ApplyPower()
    {
        // In Auto mode the power source is read now and then polled every 5 seconds. The timer is
        // created once and reused, and any other mode stops it.
        VisualsPower.Mode = _settings.Power;
        if (_settings.Power == PowerMode.Auto)
        {
            VisualsPower.State = PowerSource.Read();
            if (_powerCheck == null)
            {
                _powerCheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _powerCheck.Tick += (_, _) => CheckPower();
            }

            _powerCheck.Start();
        }
        else
        {
            _powerCheck?.Stop();
        }

        // The background frame rate follows the power policy after each mode or state change.
        BackgroundFrameRate.On = VisualsPower.FullRateInBackground;
    }

    void CheckPower()
    {
        // Only a change in the power source updates the state and the frame-rate flag.
        var state = PowerSource.Read();
        if (state != VisualsPower.State)
        {
            VisualsPower.State = state;
            BackgroundFrameRate.On = VisualsPower.FullRateInBackground;
        }
    }

    /// <summary>Shows the player as if the given tracks were playing, at the given position.</summary>
    internal void ShowPreview(IReadOnlyList<Track> tracks, TimeSpan position)
    {
        // Tracks are appended to the existing playlist, and the playlist's first entry becomes
        // current, whichever tracks it holds.
        foreach (var track in tracks)
        {
            _playlist.Add(new PlaylistEntry(track));
        }

        if (_playlist.Count > 0)
        {
            _current = _playlist[0];
            _current.IsCurrent = true;
            ShowNowPlaying(_current.Track);
        }

        TimeText.Text = TimeFormat.Format(position);
        // The icons are set as if playback were running, so the play-pause button shows Pause.
        PlayStateIcon.Data = (Geometry?)this.FindResource("PlaySmallIcon");
        PlayPauseIcon.Data = (Geometry?)this.FindResource("PauseIcon");
        PlayPauseIcon.Margin = new Thickness(0);

        var duration = _current?.Track.Duration ?? TimeSpan.Zero;
        if (duration > TimeSpan.Zero)
        {
            // The flag marks these seek bar writes as the code's own. The shown position is capped
            // at the duration: 300 seconds into a 240-second track shows 240.
            _updatingSeekBar = true;
            SeekBar.IsEnabled = true;
            SeekBar.Maximum = duration.TotalSeconds;
            SeekBar.Value = Math.Min(position.TotalSeconds, duration.TotalSeconds);
            _updatingSeekBar = false;
        }

        // Stopping the position timer and setting _previewing leaves the time and seek bar as set
        // here.
        _positionTimer.Stop();
        _previewing = true;
        _meter.ShowSample();
    }

    /// <summary>Opens every tool window and shows them tiled in a single window of the given size.</summary>
    internal void PreviewSingleWindow(double width, double height, TileStyle style, bool artwork = false)
    {
        ShowTool(_visuals);
        ShowTool(_queue);
        ShowTool(_libraryWindow);
        if (OpenEqualizerWindow == null)
        {
            OpenEqualizer();
        }

        if (artwork && !ArtworkWindow.IsOpen)
        {
            ToggleArtwork();
        }

        // The stored arrangement is cleared, so the tiling starts fresh in the given style at the
        // origin with the given size.
        _settings.SingleWindowStyle = style;
        _settings.SingleWindowSwaps.Clear();
        _settings.SingleWindowDividers.Clear();
        _settings.SingleWindowSizes.Clear();
        _settings.SingleWindowPlace = new WindowBounds { Left = 0, Top = 0, Width = width, Height = height };
        EnterSingleWindow();
        // Pending dispatcher work from entering single-window mode runs first. Layout then runs
        // before and after retiling, so the tiles are measured at the final size.
        Dispatcher.UIThread.RunJobs();
        Width = width;
        Height = height;
        UpdateLayout();
        Retile(false);
        UpdateLayout();
    }
}
