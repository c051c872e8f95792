/*
 * Keeps the main window in step with saved tags, markers inside a track, update checks, the video
 * window, video recording, the graphics menu and where windows sit. After tags are saved, files
 * are reread off the UI thread, and playlist rows, now playing, the library window and the library
 * are refreshed in that order. The video window opens itself when a picture arrives and closes
 * after a short delay when video stops, but only while _videoWindowOpenedItself is set. Every
 * graphics menu item goes through ChangeGraphics, which applies the change, refreshes the option
 * display and saves the settings. Window placement reads the saved places and grows the docked
 * group from the player outward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaImage = Avalonia.Controls.Image;
using Lucent.Audio;
using Lucent.Export;
using Lucent.Layout;
using Lucent.Library;
using Lucent.Mac.Audio;
using Lucent.Mac.Library;
using Lucent.Mac.Updates;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Recording;
using Lucent.Settings;
using Lucent.Radio;
using Lucent.Visualizer;
using Lucent.Video;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    private async void OnTagsSaved(object sender, TagsSavedEventArgs e)
    {
        // Paths are matched without regard to case, so a playlist entry whose path differs from
        // the saved one only in case is still refreshed.
        var saved = new HashSet<string>(e.Paths, StringComparer.OrdinalIgnoreCase);
        Windows.Thumbnails.Forget(saved);
        var entries = _playlist.Where(entry => saved.Contains(entry.Track.Path)).ToList();
        // Reading the files runs on the thread pool so the window stays responsive. Select keeps
        // the order of entries, and the loop below relies on that to pair each entry with its
        // rereading by index.
        var tracks = await Task.Run(() => entries.Select(entry => Track.FromFile(entry.Track.Path)).ToList());
        for (var i = 0; i < entries.Count; i++)
            entries[i].Refresh(tracks[i]);
        // Now playing is redrawn only when the current track is among the saved files.
        if (_current is not null && saved.Contains(_current.Track.Path)) ShowNowPlaying(_current.Track);
        _libraryWindow.SongTagsSaved(saved);
        await _library.RereadTagsAsync(saved);
    }

    /// <summary>
    /// Returns true only when the position was moved to a marker. False covers: no track, no path,
    /// a track shorter than TrackMarkers.MinimumLength, fewer than two markers, or no marker past
    /// the position in the chosen direction.
    /// </summary>
    private bool SkipWithinTrack(bool forward)
    {
        if (!_player.HasTrack || _player.CurrentPath is not { } path || _player.Duration < TrackMarkers.MinimumLength) return false;
        // Markers are cached per path and reread only when the playing path changes. The
        // comparison is ordinal, so a change of case alone also rereads them.
        if (!string.Equals(path, _marksPath, StringComparison.Ordinal)) { _marksPath = path; _marks = TrackMarkers.Read(path); }
        if (_marks.Count < 2) return false;
        var skipped = forward ? TrackMarkers.Next(_marks, _player.Position) : TrackMarkers.Previous(_marks, _player.Position);
        if (skipped is not { } job) return false;
        _player.Position = job;
        return true;
    }

    private void OnCheckForUpdates(object sender, RoutedEventArgs e) => CheckForUpdates();

    private void OnShowUpdate(object sender, RoutedEventArgs e) => ShowUpdatesTab();

    private void CheckForUpdatesFromMenu()
    {
        // The tab is shown before the check so the result lands where it can be seen.
        ShowUpdatesTab();
        CheckForUpdates();
    }

    /// <summary>
    /// Any outcome other than Ready, UpToDate or NotInstalled gets the connection message.
    /// </summary>
    private string UpdateStatus(UpdateCheckResult result) => result.Outcome switch
    {
        UpdateCheckOutcome.Ready => ReadyStatus(result.Version),
        UpdateCheckOutcome.UpToDate => $"You're up to date: Lucent {AppInfo.Version} is the newest.",
        UpdateCheckOutcome.NotInstalled => "This copy of Lucent came from the plain zip, so it can't update itself. Install it from Lucent's releases page to get updates.",
        _ => "Couldn't check for updates. Check your internet connection and try again.",
    };

    /// <summary>
    /// The wording depends on whether updates install on their own, so it must match the install
    /// behaviour set in the settings.
    /// </summary>
    private string ReadyStatus(string version) => !_settings.InstallUpdatesAutomatically
        ? $"Lucent {version} is ready. It installs only when you choose Restart and install."
        : $"Lucent {version} is ready. Restart to install it now, or it installs when you close Lucent.";

    private void ShowUpdateButton(string version)
    {
        ToolTip.SetTip(UpdateButton, $"Lucent {version} is ready. Click to see what's new and restart into it when you choose.");
        // The tooltip is always set, but the button shows only when updates wait for the user.
        // With automatic install on, it stays hidden.
        UpdateButton.IsVisible = !_settings.InstallUpdatesAutomatically;
    }

    private void ShowUpdateStatus(string status, bool readyToInstall)
    {
        UpdateStatusText.Text = status;
        // A null status hides the text.
        UpdateStatusText.IsVisible = status != null;
        RestartToUpdateButton.IsVisible = readyToInstall;
        // What's new shows only alongside the restart button and is hidden otherwise.
        if (readyToInstall) ShowWhatsNew(); else WhatsNewPanel.IsVisible = false;
    }

    private void OnVideoChanged()
    {
        var video = _player.Video;
        // Live video is titled with the station's name, if there is a station. Other video gets no
        // title.
        VideoWindow.ShowVideo(video, video?.IsLive == true ? _station?.Name : null);
        // A pending close is cancelled first, so video that comes back within the delay keeps the
        // window open.
        _closeVideoTimer?.Stop();
        if (video is { HasPicture: true })
        {
            if (!VideoWindow.IsOpen)
            {
                ToggleVideo();
                // The flag is set after the toggle, so if OnVideoOpenChanged runs during the
                // toggle and clears it, the window is still marked as opened automatically.
                _videoWindowOpenedItself = true;
            }
        }
        else if (video is null && _videoWindowOpenedItself && VideoWindow.IsOpen)
        {
            // The timer is made once and reused. Closing waits 1.5 seconds so a short gap between
            // videos doesn't close the window.
            _closeVideoTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times video stops.
            _closeVideoTimer.Tick -= OnCloseVideoTimer;
            _closeVideoTimer.Tick += OnCloseVideoTimer;
            _closeVideoTimer.Start();
        }
    }

    private void OnCloseVideoTimer(object? sender, EventArgs e)
    {
        _closeVideoTimer?.Stop();
        // The conditions are checked again, because video may have returned, or the window may
        // have been opened or closed, during the delay.
        if (_player.Video is null && _videoWindowOpenedItself && VideoWindow.IsOpen)
            ToggleVideo();
    }

    private void OnToggleVideo(object sender, RoutedEventArgs e) => ToggleVideo();

    private void ToggleVideo()
    {
        // Toggle returns whether the window is now open, and the toggle button mirrors that.
        VideoToggle.IsChecked = VideoWindow.Toggle(this, _settings);
    }

    private void OnVideoOpenChanged(object? sender, EventArgs e)
    {
        VideoToggle.IsChecked = VideoWindow.IsOpen;
        // Any open or close clears the flag, so the automatic close no longer applies until
        // OnVideoChanged opens the window again.
        _videoWindowOpenedItself = false;
    }

    /// <summary>
    /// Recording needs a playing track with a file path and at least one visual preset.
    /// </summary>
    public bool CanRecordVideo => _player.HasTrack && _player.CurrentPath is not null && _visualizer.Presets.Count > 0;

    /// <summary>
    /// Records the current track as a video with sound, using the playback
    /// settings: which visuals, whether it cycles through them and how long each
    /// stays, resolution, detail, glow. The song is rendered offline as fast as the
    /// graphics card can go, then muxed with the track's own audio.
    /// </summary>
    /// <param name="owner">Window the dialogs anchor to.</param>
    public void RecordVideo(Window owner)
    {
        if (!CanRecordVideo) return;

        var path = _player.CurrentPath!;
        var presets = _visualizer.Presets;
        var names = _visualizer.AutoCycleNames;
        // Turns the auto-cycle names into preset indices, ignoring case. For example, presets A,
        // B, C with names b and c give [1, 2]. No names gives null, and an empty list is also
        // turned into null below.
        var choices = names is null
            ? null
            : Enumerable.Range(0, presets.Count)
                .Where(index => names.Contains(presets[index].Name, StringComparer.OrdinalIgnoreCase))
                .ToList();
        // Beat maps are keyed by full path. When the track has none, beats stays null.
        _beatMaps.TryGetValue(Path.GetFullPath(path), out var beats);
        var options = new VideoRecordingOptions
        {
            TrackPath = path,
            OutputPath = string.Empty,
            Presets = presets,
            PresetIndex = _visualizer.PresetIndex,
            Auto = _visualizer.AutoCycle,
            AutoChoices = choices is { Count: > 0 } ? choices : null,
            AutoCycleSeconds = _visualizer.AutoCycleSeconds,
            TransitionSeconds = _visualizer.TransitionSeconds,
            MorphTransitionsOnly = _visualizer.MorphTransitionsOnly,
            Detail = _visualizer.Quality,
            BloomStrength = _visualizer.BloomStrength,
            TargetPixels = _visualizer.TargetPixels,
            Beats = beats,
        };
        // A blank now-playing line falls back to the file name without its extension.
        var title = string.IsNullOrWhiteSpace(NowPlayingText.Text)
            ? Path.GetFileNameWithoutExtension(path) : NowPlayingText.Text!;
        // The track's duration and the current position are passed to the export window as well.
        VideoExportWindow.Open(owner, options, title, _player.Duration, _player.Position);
    }

    public void AddGraphicsItems(ItemsControl menu)
    {
        // Each list is turned into a submenu of radio items by Choices. The checked item is fixed
        // from the settings when the menu is built.
        menu.Items.Add(Choices("Resolution", new[] { (RenderResolution.Auto, "Automatic"), (RenderResolution.Window, "Window size"), (RenderResolution.FullHd, "1080p"), (RenderResolution.QuadHd, "1440p"), (RenderResolution.UltraHd, "4K") }, _settings.Resolution, value => _settings.Resolution = value, "How many pixels visuals are drawn at. Automatic matches the window and draws fewer while a visual can't keep up, so it stays smooth. Higher is sharper but more work for the graphics card."));
        menu.Items.Add(Choices("Detail", new[] { (DetailLevel.Low, "Low"), (DetailLevel.Normal, "Normal"), (DetailLevel.High, "High"), (DetailLevel.Ultra, "Ultra") }, _settings.Detail, value => _settings.Detail = value, "Finer detail in the 3D and fractal visuals. Higher is more work for the graphics card."));
        menu.Items.Add(Choices("Glow", new[] { (GlowLevel.Off, "Off"), (GlowLevel.Soft, "Soft"), (GlowLevel.Normal, "Normal"), (GlowLevel.Strong, "Strong") }, _settings.Glow, value => _settings.Glow = value, "How much light blooms around the bright parts of the visuals."));
        menu.Items.Add(Choices("Power", new[] { (PowerMode.Auto, AutoPowerLabel()), (PowerMode.Smoothest, "Smoothest"), (PowerMode.Balanced, "Balanced"), (PowerMode.PowerSaver, "Power saver") }, _settings.Power, value => _settings.Power = value, "Auto picks for your computer: Smoothest on a desktop, Balanced on a laptop, Power saver on battery, in low power mode, or when it runs hot. Smoothest matches your screen's refresh rate, Balanced draws up to 60 frames a second, and Power saver up to 30 at fewer pixels."));
        var buildUps = new MenuItem { Header = "Build-ups and drops", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.BuildUpsAndDrops };
        ToolTip.SetTip(buildUps, "Visuals close in and change color through a song's build-up, then burst on the drop.");
        buildUps.Click += (_, _) => ChangeGraphics(() => _settings.BuildUpsAndDrops = !_settings.BuildUpsAndDrops);
        menu.Items.Add(buildUps);
        var mouseParticles = new MenuItem { Header = "Mouse moves particles", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.MouseMovesParticles };
        ToolTip.SetTip(mouseParticles, "Move the mouse over a particle visual to push its dots aside, or hold the button to grab and throw them.");
        mouseParticles.Click += (_, _) => ChangeGraphics(() => _settings.MouseMovesParticles = !_settings.MouseMovesParticles);
        menu.Items.Add(mouseParticles);
        // HDR can be switched on only when the display has HDR on, but it stays enabled while the
        // setting is on, so it can always be switched off.
        var hdr = new MenuItem { Header = "HDR", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.Hdr, IsEnabled = _display.HdrOn || _settings.Hdr };
        ToolTip.SetTip(hdr, _display.HdrOn ? "Let highlights shine brighter than normal white on an HDR screen." : HdrOffHint);
        hdr.Click += (_, _) => ChangeGraphics(() => _settings.Hdr = !_settings.Hdr);
        menu.Items.Add(hdr);
        var frameRate = new MenuItem { Header = "Show frame rate", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.ShowFrameRate };
        ToolTip.SetTip(frameRate, "Show how many frames a second the visuals are drawn at.");
        frameRate.Click += (_, _) => ChangeGraphics(() => _settings.ShowFrameRate = !_settings.ShowFrameRate);
        menu.Items.Add(frameRate);
        menu.Items.Add(new Separator());
        var options = new MenuItem { Header = "All options…", InputGesture = KeyGesture.Parse("O") };
        // Fullscreen visuals are left first. Options opens only if it is closed, because
        // ToggleOptions would otherwise close it.
        options.Click += (_, _) => { if (_visuals.IsFullscreen) _visuals.ToggleFullscreen(); if (!OptionsPopup.IsOpen) ToggleOptions(); };
        menu.Items.Add(options);
    }

    public void ShowOptionsState()
    {
        ShowOptionValues();
        UpdateHdrHint();
    }

    /// <summary>
    /// Outside Auto mode the label is just "Auto". In Auto it names the mode in effect, such as
    /// "Auto (Balanced now)". PowerSaver is spelled out because the enum name has no space.
    /// </summary>
    private static string AutoPowerLabel()
        => VisualsPower.Mode != PowerMode.Auto ? "Auto"
            : $"Auto ({(VisualsPower.Effective == PowerMode.PowerSaver ? "Power saver" : VisualsPower.Effective.ToString())} now)";

    private MenuItem Choices<T>(string header, (T value, string label)[] choices, T current, Action<T> choose, string tip) where T : struct, Enum
    {
        var menu = new MenuItem { Header = header };
        ToolTip.SetTip(menu, tip);
        foreach (var (value, name) in choices)
        {
            // An item starts checked when its value equals the current setting.
            var item = new MenuItem { Header = name, ToggleType = MenuItemToggleType.Radio, IsChecked = value.Equals(current) };
            item.Click += (_, _) => ChangeGraphics(() => choose(value));
            menu.Items.Add(item);
        }
        return menu;
    }

    private void ChangeGraphics(Action change)
    {
        // Steps run in order: change the setting, apply it to the visualizer, redraw the option
        // state, then save. Every graphics menu item saves this way.
        change();
        ApplyVisualizerSettings();
        ShowOptionsState();
        _settings.Save();
    }

    private void SetUpWindowPlaces()
    {
        WindowLocks.Settings = _settings;
        // This is a delegate, so each snap reads the link setting as it is at that moment, not as
        // it was at setup.
        _snapper.MoveEveryWindow = () => _settings.LinkWindows;
        LinkToggle.IsChecked = _settings.LinkWindows;
        LinkMenuItem.IsChecked = _settings.LinkWindows;
    }

    private void OnToggleLink(object sender, RoutedEventArgs e) => ToggleLink();

    private void ToggleLink()
    {
        _settings.LinkWindows = !_settings.LinkWindows;
        _settings.Save();
        // Both the toggle and the menu item are set, so the two controls never disagree.
        LinkToggle.IsChecked = _settings.LinkWindows;
        LinkMenuItem.IsChecked = _settings.LinkWindows;
    }

    /// <summary>
    /// Places an owned window where it was last left, remembered in the settings file.
    /// Returns true when it was;
    /// until then there's nothing to remember, so the caller puts the window
    /// where it thinks it belongs.
    /// </summary>
    private bool OpenWhereLeft(Window window, bool evenDocked = false)
    {
        var name = WindowLocks.NameOf(window);
        // Gives up when the window has no name or no saved place. It also gives up on a place
        // saved as docked, unless windows are being opened, evenDocked is set, or the window is
        // locked.
        if (name is null || Saved(name) is not { } saved
            || saved.Docked && !_openingWindows && !evenDocked && !WindowLocks.IsLocked(window))
            return false;
        // A window that WindowLocks holds counts as placed without being moved here.
        if (WindowLocks.Holds(window)) return true;
        // A resizable window gets its saved size too. A fixed-size window is only moved, and its
        // startup location is set to manual so the move isn't overridden.
        if (window.CanResize)
                Place(window, saved.Left, saved.Top, saved.Width, saved.Height);
        else
        {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                Placement.MoveTo(window, saved.Left, saved.Top);
        }
        // A window that hasn't shown yet is put in its place once it has opened.
        if (!window.IsVisible)
        {
            EventHandler? opened = null;
            // The handler removes itself so it runs only once. Saved coordinates are rounded to
            // whole pixels, so 100.6 becomes 101.
            opened = (_, _) =>
            {
                window.Opened -= opened;
                window.Position = new PixelPoint((int)Math.Round(saved.Left), (int)Math.Round(saved.Top));
            };
            window.Opened += opened;
        }
        return true;
    }

    /// <summary>The small tool windows that are open.</summary>
    private static IEnumerable<Window> SmallWindows =>
        new Window?[] { EqualizerWindow.Current, AnalyzerWindow.Current, ArtworkWindow.Current, VideoWindow.Current }.OfType<Window>();

    /// <summary>The player and the windows that still count as part of it.</summary>
    private List<Rect> DockedGroup()
    {
        // Grows the group outward from the player. Any visible, normal-state owned window that
        // touches a window already in the group joins it. Because the loop walks the growing list,
        // chains count: B touching only A still joins when A touches the player. The visuals
        // window is left out while it is fullscreen.
        var group = new List<Rect> { Placement.BoundsOf(this) };
        var rest = OwnedWindows.Where(other => other.IsVisible && other.WindowState == WindowState.Normal && (other != (Window)_visuals || !_visuals.IsFullscreen))
            .Select(Placement.BoundsOf).ToList();
        for (var g = 0; g < group.Count; g++)
            foreach (var window in rest.ToList())
                if (Touches(group[g], window))
                {
                    group.Add(window);
                    rest.Remove(window);
                }
        return group;
    }

    /// <summary>Reopens the analyzer and artwork windows that the settings say should be showing.</summary>
    private void ReopenSmallWindows()
    {
        // Each tool is toggled only when it is closed, since toggling an open one would close it.
        if (_settings.ShowAnalyzer && !AnalyzerWindow.IsOpen) ToggleAnalyzer();
        if (_settings.ShowArtwork && !ArtworkWindow.IsOpen) ToggleArtwork();
    }

    /// <summary>Where a window is left is where it opens next time, whether or not it's then shown.</summary>
    private void RememberWhenClosed(Window window) => window.Closing += (_, e) =>
    {
        // Places are saved only for a close with reason WindowClosing, and not during shutdown.
        if (e.CloseReason == WindowCloseReason.WindowClosing && !IsShuttingDown) SavePlacements();
    };

    /// <summary>Moves the player, with the windows still holding to it carried along.</summary>
    private void MovePlayer(double left, double top)
    {
        // Positions of held windows are recorded before the move and given back to them
        // afterwards.
        var held = OwnedWindows.Where(WindowLocks.Holds).Select(window => (Window: window, window.Position)).ToList();
        Placement.MoveTo(this, left, top);
        foreach (var (window, position) in held) window.Position = position;
    }

    /// <summary>
    /// Sets the windows back to how Lucent first lays them out: nothing locked into
    /// a layout or filling a screen, the player at its normal size, the equalizer and
    /// visuals showing and the other tools closed.
    /// </summary>
    public void ResetLayout()
    {
        // Single-window and full-screen modes are left before anything is unlocked or cleared, so
        // the cleared settings aren't written back by leaving them.
        LeaveSingleWindow();
        LeaveLucentFullScreen(false);
        RestoreAllWindows();
        if (_visuals.IsFullscreen) _visuals.ToggleFullscreen();
        // The snapper's windows are copied before unlocking each one.
        foreach (var window in _snapper.Windows.ToList()) WindowLocks.SetLocked(window, false);
        _settings.LockedWindows.Clear();
        _settings.FullScreenStyle = TileStyle.AsTheyAre;
        _settings.SingleWindowPlace = null;
        _settings.SingleWindowStyle = TileStyle.AsTheyAre;
        _settings.SingleWindowSwaps.Clear();
        _settings.SingleWindowDividers.Clear();
        _settings.SingleWindowSizes.Clear();
        // Player scale and equalizer width are reset only outside classic mode.
        if (!IsClassic)
        {
            _settings.PlayerScale = 1;
            ApplyPlayerSize();
            EqualizerWindow.Current?.FitTo(PlayerWidth);
        }
        _queue.Hide();
        _libraryWindow.Hide();
        // The analyzer and artwork toggles run only when the window is open, so they close it. The
        // equalizer opens only when none is open.
        if (AnalyzerWindow.IsOpen) ToggleAnalyzer();
        if (ArtworkWindow.IsOpen) ToggleArtwork();
        if (OpenEqualizerWindow is null) OpenEqualizer();
        ShowTool(_visuals);
        // A second restore is posted at background priority, so it runs after the work queued by
        // the steps above.
        Dispatcher.UIThread.Post(RestoreAllWindows, DispatcherPriority.Background);
    }
}
