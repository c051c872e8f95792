/*
 * Handles the main window's options popup and its play queue. Option handlers write the chosen
 * value into _settings, push the settings to the visualizer and other parts through
 * ApplyVisualizerSettings, and then save. ShowOptionValues copies the settings back into the
 * popup's controls each time it opens. Queue methods turn picked, dropped or library paths into
 * PlaylistEntry items in _playlist. PlayEntry and ShowEntryPlaying then load the track, mark it as
 * _current and refresh the views. OnTrackEnded counts the finished track and picks what plays next
 * from the repeat setting.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent;
using Lucent.Audio;
using Lucent.Diagnostics;
using Lucent.Library;
using Lucent.Mac.Themes;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Track = Lucent.Playlist.Track;
using Lucent.Settings;
using Lucent.Visualizer;
using Lucent.Visualizer.MilkDrop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    /// <summary>Closes the options and opens the bug report form.</summary>
    private void OnReportBug(object sender, RoutedEventArgs e)
    {
        OptionsPopup.IsOpen = false;
        BugReport.Open();
    }

    /// <summary>Applies the displayed-visualizer settings to the visualizer, and the performance setting to the frame limit and motion.</summary>
    public void ApplyVisualizerSettings()
    {
        // GraphicsOptions maps each enum level to a number. For Auto, TargetPixels still gets the
        // mapped value, and AutoResolution is also switched on.
        _visualizer.TargetPixels = GraphicsOptions.Pixels(_settings.Resolution);
        _visualizer.AutoResolution = _settings.Resolution == RenderResolution.Auto;
        _visualizer.Quality = GraphicsOptions.Quality(_settings.Detail);
        _visualizer.BloomStrength = GraphicsOptions.BloomStrength(_settings.Glow);
        // These three looks are set through their types, not through _visualizer, so every visual
        // that reads them sees the change.
        Lucent.Visualizer.Avs.AvsVisual.ModernLook = _settings.ModernAvs;
        MilkDropLook.Modern = _settings.ModernMilkDrop;
        SongLook.On = _settings.BuildUpsAndDrops;
        _visualizer.Pointer.On = _settings.MouseMovesParticles;
        _visualizer.Hdr = _settings.Hdr;
        _visualizer.AutoCycle = _settings.AutoCycle;
        _visualizer.AutoCycleSeconds = _settings.AutoCycleSeconds;
        _visualizer.TransitionSeconds = GraphicsOptions.Seconds(_settings.TransitionSpeed);
        _visualizer.MorphTransitionsOnly = _settings.MorphTransitionsOnly;
        _visuals.ShowFrameRate(_settings.ShowFrameRate);
        // Runs after the visualizer fields are set, so the buttons refreshed next see the new
        // auto-cycle and power values.
        ApplyPower();
        _visuals.UpdateAutoCycleButton();
        _visuals.UpdatePreviousButton();
        // Keeps the switch in step when auto-cycle was changed from somewhere other than the
        // popup.
        AutoCycleSwitch.IsChecked = _settings.AutoCycle;
    }

    private void OnToggleOptions(object sender, RoutedEventArgs e)
    {
        ToggleOptions();
    }

    private void ToggleOptions()
    {
        // Three cases: an open popup is closed. In fullscreen, or within 250 ms of the last close,
        // only the button is unchecked. Otherwise the popup opens. For example, a click that
        // light-dismisses the popup stamps _optionsClosedAt, and the button's own click 40 ms
        // later lands in the middle case.
        if (OptionsPopup.IsOpen)
        {
            OptionsPopup.IsOpen = false;
        }
        else if (_visuals.IsFullscreen || (DateTime.UtcNow - _optionsClosedAt).TotalMilliseconds < 250)
        {
            // A click that just closed the popup must not reopen it at once.
            OptionsButton.IsChecked = false;
        }
        else
        {
            ShowOptions();
        }
    }

    private void ShowOptions()
    {
        // Controls are refilled from _settings before the popup shows, so it never opens with
        // stale values. The Updates tab is refreshed only when it is the visible tab.
        ShowOptionValues();
        UpdateHdrHint();
        BuildClassicSkinSwatches();
        if (UpdatesTab.IsVisible)
        {
            ShowDefaultPlayerState();
        }
        OptionsPopup.IsOpen = true;
    }

    private void OnOptionsOpened(object sender, EventArgs e)
    {
        OptionsButton.IsChecked = true;
    }

    private void OnOptionsClosed(object sender, EventArgs e)
    {
        OptionsButton.IsChecked = false;
        // ToggleOptions reads this timestamp for its 250 ms guard.
        _optionsClosedAt = DateTime.UtcNow;
    }

    private void OnOptionsTab(object sender, RoutedEventArgs e)
    {
        // The tag picks the single visible tab. A sender without a string tag leaves tag null,
        // which matches no name, so every tab is hidden.
        var tag = (sender as RadioButton)?.Tag as string;
        GraphicsTab.IsVisible = tag == "Graphics";
        VisualsTab.IsVisible = tag == "Visuals";
        SoundTab.IsVisible = tag == "Sound";
        ThemeTab.IsVisible = tag == "Theme";
        UpdatesTab.IsVisible = tag == "Updates";
        LastfmTab.IsVisible = tag == "Lastfm";
        LibraryTab.IsVisible = tag == "Library";
        if (tag == "Updates")
        {
            ShowDefaultPlayerState();
        }
    }

    private void ShowUpdatesTab()
    {
        // In fullscreen the popup stays shut, but the Updates tab is still selected, so it is the
        // tab shown the next time the popup opens.
        Activate();
        if (!OptionsPopup.IsOpen && !_visuals.IsFullscreen)
        {
            ShowOptions();
        }

        UpdatesTabButton.IsChecked = true;
        // The tab handler is called directly, with the button as sender, so its tag-based switch
        // runs.
        OnOptionsTab(UpdatesTabButton, new RoutedEventArgs());
    }

    private void OnOptionChosen(object sender, RoutedEventArgs e)
    {
        // Ignores anything that isn't a radio button with both a group name and a string tag.
        if (sender is not RadioButton option || option.GroupName is not { } group || option.Tag is not string value)
        {
            return;
        }

        // Each case parses the tag in its when guard. If the parse fails, no later case matches
        // the group, so default returns without applying or saving. For example, a Detail tag that
        // names no DetailLevel changes nothing.
        switch (group)
        {
            case "Resolution" when Enum.TryParse(value, out RenderResolution resolution):
                _settings.Resolution = resolution;
                break;
            case "Detail" when Enum.TryParse(value, out DetailLevel detail):
                _settings.Detail = detail;
                break;
            case "Glow" when Enum.TryParse(value, out GlowLevel glow):
                _settings.Glow = glow;
                break;
            case "Power" when Enum.TryParse(value, out PowerMode power):
                _settings.Power = power;
                break;
            // Invariant culture, so a tag of "30" always becomes 30 seconds whatever the user's
            // locale.
            case "AutoCycleSeconds" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds):
                _settings.AutoCycleSeconds = seconds;
                break;
            case "TransitionSpeed" when Enum.TryParse(value, out TransitionSpeed speed):
                _settings.TransitionSpeed = speed;
                break;
            case "PreviousVisual" when Enum.TryParse(value, out PreviousVisualMode previous):
                _settings.PreviousVisual = previous;
                break;
            // The look is applied at once; the shared tail below still applies the visualizer
            // settings and saves.
            case "Theme":
                _settings.Theme = value;
                ApplyLook();
                break;
            // ChooseSkin only sets the values; the save happens in the shared tail below.
            case "Skin":
                ChooseSkin(value);
                break;
            case "Updates":
                // The update channel saves on its own and returns early, skipping the visualizer
                // step. The update button and status are cleared because they described the old
                // channel.
                _settings.EveryBuild = value == "EveryBuild";
                _settings.Save();
                _updater.EveryBuild = _settings.EveryBuild;
                _updater.ChannelChanged();
                UpdateButton.IsVisible = false;
                ShowUpdateStatus(null, false);
                return;
            default:
                return;
        }

        // Shared tail for every case that breaks instead of returning.
        ApplyVisualizerSettings();
        _settings.Save();
    }

    private void OnOptionSwitched(object sender, RoutedEventArgs e)
    {
        // A null state, from an indeterminate box or a sender that isn't a CheckBox, counts as
        // off.
        bool? state = (sender as CheckBox)?.IsChecked;
        bool value = state == true;
        // The sender is matched by reference against each named switch. A sender that matches none
        // still reaches the apply-and-save tail.
        if (ReferenceEquals(sender, HdrSwitch))
        {
            _settings.Hdr = value;
        }
        else if (ReferenceEquals(sender, FrameRateSwitch))
        {
            _settings.ShowFrameRate = value;
        }
        else if (ReferenceEquals(sender, BuildUpsSwitch))
        {
            _settings.BuildUpsAndDrops = value;
        }
        else if (ReferenceEquals(sender, MouseParticlesSwitch))
        {
            _settings.MouseMovesParticles = value;
        }
        else if (ReferenceEquals(sender, AutoCycleSwitch))
        {
            _settings.AutoCycle = value;
        }
        else if (ReferenceEquals(sender, MorphsOnlySwitch))
        {
            _settings.MorphTransitionsOnly = value;
        }
        else if (ReferenceEquals(sender, LucentVisualsSwitch))
        {
            // The three visual-set switches also tell _visuals to show or hide that set.
            _settings.LucentVisuals = value;
            _visuals.ShowLucentOriginals(value);
        }
        else if (ReferenceEquals(sender, MilkDropSwitch))
        {
            _settings.MilkDropVisuals = value;
            _visuals.ShowMilkDrop(value);
        }
        else if (ReferenceEquals(sender, AvsSwitch))
        {
            _settings.AvsVisuals = value;
            _visuals.ShowAvs(value);
        }
        else if (ReferenceEquals(sender, AutoInstallUpdatesSwitch))
        {
            // Auto-install skips the visualizer step. If the updater already has a ready version,
            // the button and status are shown again for it.
            _settings.InstallUpdatesAutomatically = value;
            _updater.InstallAutomatically = value;
            _settings.Save();
            string? ready = _updater.ReadyVersion;
            if (ready != null)
            {
                ShowUpdateButton(ready);
                ShowUpdateStatus(ReadyStatus(ready), true);
            }
            return;
        }
        else if (ReferenceEquals(sender, CrashReportsSwitch))
        {
            _settings.SendCrashReports = value;
            // CrashReporter.Enabled is set through the type, and the method returns without
            // touching the visualizer.
            CrashReporter.Enabled = value;
            _settings.Save();
            return;
        }
        else if (ReferenceEquals(sender, ModernAvsSwitch))
        {
            // Unlike the other switches, no _settings field is written here. The change goes
            // through _visuals, and ApplyVisualizerSettings below then reads _settings.ModernAvs.
            _visuals.UseModernAvs(value);
        }
        else if (ReferenceEquals(sender, ModernMilkDropSwitch))
        {
            _visuals.UseModernMilkDrop(value);
        }

        ApplyVisualizerSettings();
        // The HDR switch can change which hint text is shown, so the hint is refreshed after every
        // switch.
        UpdateHdrHint();
        _settings.Save();
    }

    private void ShowOptionValues()
    {
        // Each radio button's group is mapped to the string its tag should equal, compared
        // case-insensitively. For example, Detail set to High checks the button tagged "high" and
        // unchecks its siblings. Groups missing from the map keep their current state.
        foreach (var option in OptionsPanel.GetLogicalDescendants().OfType<RadioButton>())
        {
            string? shown = option.GroupName switch
            {
                "Resolution" => _settings.Resolution.ToString(),
                "Detail" => _settings.Detail.ToString(),
                "Glow" => _settings.Glow.ToString(),
                "Power" => _settings.Power.ToString(),
                "Theme" => ThemeManager.Find(_settings.Theme).Name,
                "Skin" => SkinManager.Find(_settings.Skin).Name,
                "AutoCycleSeconds" => _settings.AutoCycleSeconds.ToString(CultureInfo.InvariantCulture),
                "TransitionSpeed" => _settings.TransitionSpeed.ToString(),
                "PreviousVisual" => _settings.PreviousVisual.ToString(),
                "Updates" => _settings.EveryBuild ? "EveryBuild" : "Stable",
                _ => null,
            };
            if (shown != null)
            {
                option.IsChecked = string.Equals(option.Tag as string, shown, StringComparison.OrdinalIgnoreCase);
            }
        }

        HdrSwitch.IsChecked = _settings.Hdr;
        FrameRateSwitch.IsChecked = _settings.ShowFrameRate;
        BuildUpsSwitch.IsChecked = _settings.BuildUpsAndDrops;
        MouseParticlesSwitch.IsChecked = _settings.MouseMovesParticles;
        AutoCycleSwitch.IsChecked = _settings.AutoCycle;
        MorphsOnlySwitch.IsChecked = _settings.MorphTransitionsOnly;
        LucentVisualsSwitch.IsChecked = _settings.LucentVisuals;
        MilkDropSwitch.IsChecked = _settings.MilkDropVisuals;
        AvsSwitch.IsChecked = _settings.AvsVisuals;
        ModernAvsSwitch.IsChecked = _settings.ModernAvs;
        ModernMilkDropSwitch.IsChecked = _settings.ModernMilkDrop;
        CrashReportsSwitch.IsChecked = _settings.SendCrashReports;
        AutoInstallUpdatesSwitch.IsChecked = _settings.InstallUpdatesAutomatically;
        // The version text is refreshed along with the option values.
        VersionText.Text = $"You have Lucent {AppInfo.Version}.";
        ShowSoundValues();
        ShowTempoKeyState();
        ShowLastfmState();
    }

    internal void ChooseSkin(string name)
    {
        // Picking a skin clears any classic skin choice and rebuilds the classic swatches.
        _settings.Skin = name;
        _settings.ClassicSkin = null;
        ApplyClassicSkin();
        BuildClassicSkinSwatches();
        // The theme is replaced by the skin's default, so an earlier theme choice is dropped.
        _settings.Theme = SkinManager.Find(name).DefaultTheme;
        ApplyLook();
        // Once after the new look is laid out, and once more when everything has settled.
        Dispatcher.UIThread.Post(FitEqualizerToSkin, DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(FitEqualizerToSkin, DispatcherPriority.ApplicationIdle);
        // Runs last so the Theme and Skin radio buttons reflect the values just set.
        ShowOptionValues();
    }

    /// <summary>
    /// Records the equalizer's bottom edge before FitToSkin resizes it, then moves the windows
    /// below by the height change. For example, an old height of 116 and a new one of 130 passes
    /// the old bottom and 14 to ShiftColumnUnder.
    /// </summary>
    private void FitEqualizerToSkin()
    {
        var equalizer = EqualizerWindow.Current;
        if (equalizer == null)
        {
            return;
        }

        // Forces a layout pass so the sizes read next come from the new skin.
        UpdateLayout();
        double shadeHeight = Placement.SizeOf(equalizer).Height;
        double oldBottom = Placement.Top(equalizer) + shadeHeight;
        equalizer.FitToSkin();
        // In single-window mode the layout is retiled instead of shifting windows.
        if (InSingleWindow)
        {
            RetileSoon(false);
            return;
        }

        // Height is NaN when it was never set explicitly. Changes under half a pixel are treated
        // as no change.
        if (equalizer.IsVisible && equalizer.WindowState == WindowState.Normal
            && !double.IsNaN(equalizer.Height) && Math.Abs(equalizer.Height - shadeHeight) >= 0.5)
        {
            ShiftColumnUnder(oldBottom, equalizer.Height - shadeHeight);
        }
    }

    private void ApplyLook()
    {
        // The skin is applied together with the theme, and the meter is asked to redraw under the
        // new look.
        Theme theme = ThemeManager.Find(_settings.Theme);
        SkinManager.Apply(SkinManager.Find(_settings.Skin), theme);
        _meter.InvalidateVisual();
        // Swatches sample the new framing themselves, so build them once it is done.
        Dispatcher.UIThread.Post(() => BuildSkinSwatches(theme), DispatcherPriority.Input);
        // Right after the layout has arranged the new skin, so the title rides the moved meter.
        Dispatcher.UIThread.Post(UpdateMarquee, DispatcherPriority.Loaded);
    }

    private void BuildSkinSwatches(Theme theme)
    {
        // Swatches are rebuilt from scratch each time, with previews drawn in the given theme.
        // Only the swatch whose name matches the current skin, compared ordinally, starts checked.
        SkinSwatches.Children.Clear();
        foreach (Skin skin in SkinManager.Skins)
        {
            var swatch = new RadioButton
            {
                Theme = (ControlTheme?)this.FindResource("ThemeSwatch"),
                GroupName = "Skin",
                Tag = skin.Name,
                Content = SkinManager.CreatePreview(skin, theme),
                IsChecked = string.Equals(skin.Name, SkinManager.Find(_settings.Skin).Name, StringComparison.Ordinal),
            };
            // Clicks arrive in OnOptionChosen under the "Skin" group and end in ChooseSkin.
            swatch.Click += OnOptionChosen;
            SkinSwatches.Children.Add(swatch);
        }
    }

    private void BuildThemeSwatches()
    {
        // Theme swatches are appended without clearing the panel first. Their checked state is
        // left for ShowOptionValues to set.
        foreach (Theme theme in ThemeManager.Themes)
        {
            var swatch = new RadioButton
            {
                Theme = (ControlTheme?)this.FindResource("ThemeSwatch"),
                GroupName = "Theme",
                Tag = theme.Name,
                Content = ThemeManager.CreatePreview(theme),
            };
            swatch.Click += OnOptionChosen;
            ThemeSwatches.Children.Add(swatch);
        }
    }

    /// <summary>Tells the person what the monitor is doing, and how much brightness it actually had.</summary>
    private void UpdateHdrHint()
    {
        // Picks one of three texts: the off hint when the display isn't in HDR, the peak
        // brightness when HDR is on and the setting is on, or a general note otherwise. The peak
        // uses no decimals, so 1600.4 shows as "1600".
        HdrHint.Text = !_display.HdrOn
            ? HdrOffHint
            : _settings.Hdr
                ? $"On. Highlights can reach about {_display.PeakNits:0} nits on this screen."
                : "Your screen is showing HDR, so highlights can shine far brighter than normal white.";
    }

    /// <summary>Asks for music and adds it to the queue. When the queue was empty, it starts playing.</summary>
    public async void AddFilesFromDialog(Window owner)
    {
        // The window itself is passed as the drop-target control for the load step.
        await AddPathsAsync(await PickMusicFiles(owner, "Add Music"), this);
    }

    /// <summary>
    /// Asks for music or video files. The combined filter comes first, then music alone, videos
    /// alone, and all files.
    /// </summary>
    private static async Task<List<string>> PickMusicFiles(Window owner, string title)
    {
        IStorageProvider storage = owner.StorageProvider;
        // Each extension becomes a glob, so ".mp3" becomes "*.mp3". The combined filter drops
        // duplicate extensions. Picks without a local path come back null and are dropped by
        // OfType. A cancelled dialog gives an empty list.
        List<string> files = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Music and videos") { Patterns = Lucent.Audio.AudioReaderFactory.SupportedExtensions.Concat(Lucent.Video.VideoFiles.Extensions).Distinct().Select(ext => "*" + ext).ToList() },
                new FilePickerFileType("Music files") { Patterns = Lucent.Audio.AudioReaderFactory.SupportedExtensions.Select(ext => "*" + ext).ToList() },
                new FilePickerFileType("Videos") { Patterns = Lucent.Video.VideoFiles.Extensions.Select(ext => "*" + ext).ToList() },
                FilePickerFileTypes.All,
            ],
        })).Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        return files;
    }

    /// <summary>Asks for music folders and adds what they hold to the queue.</summary>
    public async void AddFolderFromDialog(Window owner)
    {
        IStorageProvider storage = owner.StorageProvider;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Add Music Folder", AllowMultiple = true });
        // No control is passed here, so the load step gets null.
        await AddPathsAsync(folders.Select(folder => folder.TryGetLocalPath()).OfType<string>().ToList());
    }

    /// <summary>Adds files or folders that were dropped on the window.</summary>
    public async void AddDroppedPaths(IEnumerable<string> paths, Control? over = null)
    {
        // Whatever TakeDroppedSkins returns is treated as music and added.
        await AddPathsAsync(TakeDroppedSkins(paths), over);
    }

    /// <summary>Replaces the queue with dropped music and starts it.</summary>
    public async void PlayDroppedPaths(IEnumerable<string> paths, Control? over = null)
    {
        List<string> music = TakeDroppedSkins(paths);
        // An empty result returns before LoadPathsAsync, so the queue is left alone.
        if (music.Count == 0)
        {
            return;
        }
        List<Track>? tracks = await LoadPathsAsync(music, over, "Playing");
        if (tracks != null)
        {
            // The queue is replaced only when loading returned a list, and the first track is
            // started.
            ReplaceQueue(tracks, 0);
        }
    }

    /// <summary>Empties the queue and stops the music.</summary>
    public void ClearQueue()
    {
        // While a station is playing, the player is left running; only the queue and its markers
        // are cleared.
        if (_station == null)
        {
            _player.Close();
        }
        _current = null;
        _libraryWindow.ShowLocalPlaying(null);
        _playlist.Clear();
        _shuffleHistory.Clear();
        ShowNowPlaying(null);
        UpdatePlayPauseButton();
    }

    /// <summary>Anywhere on the window a song or folder can be dropped.</summary>
    private static void OnDragOver(object? sender, DragEventArgs e) => DroppedMusic.Accept(e);

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Pane-specific drops are handled first. Anything else with paths replaces the queue and
        // plays, rather than adding.
        if (DropForPane(e))
        {
            return;
        }
        IReadOnlyList<string>? paths = DroppedMusic.Paths(e);
        if (paths is { Count: > 0 })
        {
            PlayDroppedPaths(paths, this);
        }
    }

    private async Task AddPathsAsync(IEnumerable<string> paths, Control? over = null)
    {
        // A null result from loading adds nothing.
        List<Track>? tracks = await LoadPathsAsync(paths.ToList(), over, "Added");
        if (tracks != null)
        {
            AddToQueue(tracks);
        }
    }

    /// <summary>Adds tracks to the end and starts playback when the queue was empty.</summary>
    public void AddToQueue(IReadOnlyList<Track> tracks)
    {
        // Emptiness is read before adding. Playback starts only if the queue was empty, something
        // was added, and the player has no track. With shuffle on, any entry can start: with 5
        // tracks, Next(5) gives an index from 0 to 4.
        bool wasEmpty = _playlist.Count == 0;
        foreach (Track track in tracks)
        {
            _playlist.Add(new PlaylistEntry(track));
        }
        if (wasEmpty && _playlist.Count > 0 && !_player.HasTrack)
        {
            PlayEntry(_settings.Shuffle ? _playlist[_random.Next(_playlist.Count)] : _playlist[0]);
        }
    }

    /// <summary>Opens Finder with the music file selected.</summary>
    public void ShowInExplorer(string path)
    {
        // Streamed tracks have no file to reveal, so nothing happens.
        if (Track.IsStreamedPath(path))
        {
            return;
        }
        try
        {
            // "open -R" reveals the file in Finder. ArgumentList passes the path as a single
            // argument, so spaces in it are not split. The process handle is disposed without
            // waiting for it.
            var open = new ProcessStartInfo("open") { UseShellExecute = false };
            open.ArgumentList.Add("-R");
            open.ArgumentList.Add(path);
            Process.Start(open)?.Dispose();
        }
        catch (Exception ex)
        {
            ShowError("Couldn't open Finder.", ex);
        }
    }

    /// <summary>Plays a track from the library, adding it after the current track when it isn't queued yet.</summary>
    public void PlayFromLibrary(LibraryItem item)
    {
        // The path match ignores case, and an entry already in the queue is reused instead of
        // duplicated.
        PlaylistEntry? entry = _playlist.FirstOrDefault(e => string.Equals(e.Track.Path, item.Path, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            entry = new PlaylistEntry(item.ToTrack());
            // A new entry goes right after the current one, or at the end when nothing is current.
            // With _current at index 3 it is inserted at 4. A _current missing from the list gives
            // IndexOf -1, so the insert goes to 0.
            int at = _current == null ? _playlist.Count : _playlist.IndexOf(_current) + 1;
            _playlist.Insert(at, entry);
        }
        PlayEntry(entry);
    }

    /// <summary>Replaces the queue with the album, artist, or playlist and starts playing.</summary>
    public void ReplaceQueue(IReadOnlyList<Track> tracks, int startIndex)
    {
        // An empty list returns before ClearQueue, so the old queue keeps playing.
        if (tracks.Count == 0)
        {
            return;
        }
        ClearQueue();
        foreach (Track track in tracks)
        {
            _playlist.Add(new PlaylistEntry(track));
        }
        // The start index is clamped into range: 10 with 4 tracks starts at index 3, and -1 starts
        // at 0.
        PlayEntry(_playlist[Math.Clamp(startIndex, 0, _playlist.Count - 1)]);
    }

    /// <summary>Removes the selected tracks from the queue.</summary>
    public void RemoveFromQueue(IEnumerable<PlaylistEntry> entries)
    {
        // Iterates over a copy, so the source may be a view over _playlist that the removal
        // changes.
        foreach (PlaylistEntry entry in entries.ToList())
        {
            // Removing the playing entry closes the player and clears _current. If that entry was
            // being streamed remotely, remote control stops first. No next track is started.
            if (ReferenceEquals(entry, _current))
            {
                if (ReferenceEquals(_streamed?.Entry, entry))
                {
                    StopControllingRemote(true);
                }
                _player.Close();
                _current = null;
                _libraryWindow.ShowLocalPlaying(null);
            }
            _playlist.Remove(entry);
        }
        ShowNowPlaying(_current?.Track);
        UpdatePlayPauseButton();
    }

    /// <summary>Loads a track and starts it, or starts the Spotify track that plays elsewhere.</summary>
    public void PlayEntry(PlaylistEntry entry)
    {
        // Streamed tracks are handed to Spotify and skip everything below.
        if (entry.Track.IsStreamed)
        {
            PlayInSpotify(entry);
            return;
        }
        // Remote control and radio are stopped before the local file loads.
        StopControllingRemote(true);
        LeaveRadio();

        try
        {
            // If loading throws, the error is shown and _current and the up-next state stay as
            // they were.
            _player.Load(entry.Track.Path);
        }
        catch (Exception ex)
        {
            ShowError($"Couldn't play \"{entry.Track.Title}\". The file may be damaged or in a format macOS can't decode.", ex);
            return;
        }
        ForgetUpNext();
        _player.Play();
        ShowEntryPlaying(entry);
    }

    private void ShowEntryPlaying(PlaylistEntry entry)
    {
        // The old entry's flag is cleared first, so only the new entry is marked current.
        if (_current != null)
        {
            _current.IsCurrent = false;
        }

        _current = entry;
        _current.IsCurrent = true;
        SaveQueueSoon();
        // An entry is added to the shuffle history only once, however often it plays.
        if (!_shuffleHistory.Contains(entry))
        {
            _shuffleHistory.Add(entry);
        }

        _queue.PlaylistView.SelectedItem = entry;
        _queue.PlaylistView.ScrollIntoView(entry);
        _libraryWindow.ShowLocalPlaying(entry.Track.Path);
        ShowNowPlaying(entry.Track);
        OutputStatus.Text = DescribeOutput();
        UpdatePlayPauseButton();
        UpdatePosition();
        UpdateSongClock();
        // Beat finding and tempo-key tracking run only for local files.
        if (!entry.Track.IsStreamed)
        {
            FindBeats(entry.Track.Path);
            _tempoKey?.Played(entry.Track.Path);
        }
    }

    /// <summary>The current track finished on its own.</summary>
    private void OnTrackEnded()
    {
        // While a station is playing, its own end handling replaces the queue logic.
        if (_station != null)
        {
            OnStationEnded();
            return;
        }
        // Count the track that finished, not whichever one the jump below moves to.
        PlaylistEntry? played = _current;
        if (played != null)
        {
            CountPlay(played.Track.Path);
        }
        // Repeat One replays the same entry. Otherwise PlayNext runs, wrapping around only when
        // Repeat is All.
        if (_settings.Repeat == RepeatMode.One && _current != null)
        {
            PlayEntry(_current);
            return;
        }
        PlayNext(_settings.Repeat == RepeatMode.All);
    }
}
