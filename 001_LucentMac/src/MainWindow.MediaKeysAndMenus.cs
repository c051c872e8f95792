/*
 * Connects the main window to the system media controls and media keys, and builds the playback
 * menu rows, the listen-source picker and the macOS menu bar. Commands from the system controls
 * and from keys both go through RunMediaCommand, which drops an echo arriving from the other
 * source within MediaKeyEcho, runs the action, then pushes track, state and position out through
 * UpdateMediaControls. The MediaControls object is created on the first open only and is disposed,
 * with its one-second position timer, when the window closes. Listen-source choices are saved to
 * settings before listening and the sources panel are refreshed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using Lucent.Mac.Audio;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Settings;
using Lucent.Visualizer;
using Lucent.Radio;
using Lucent.Streaming;
using Lucent.Audio;
using System.Text.Json;
using Avalonia.Threading;
using Lucent.Mac.Interop;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    public void PlayOrPause() => TogglePlayPause();

    /// <summary>
    /// Builds a menu below ListenSourceButton. The first entry captures all output sound
    /// (ListenInput null), then each live input follows; an input with more than two channels gets
    /// a submenu of stereo pairs instead of a click handler of its own. Checkmarks come from the
    /// saved settings.
    /// </summary>
    void OnChooseListenSource(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = ListenSourceButton, Placement = PlacementMode.Bottom };

        var allItem = new MenuItem
        {
            Header = $"Every app's sound on {Lucent.Mac.Audio.SystemAudio.DefaultOutputName() ?? "this Mac"}",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.ListenInput is null
        };
        // A null id with channel 0 is how "all app sound" is stored in settings.
        allItem.Click += (_, _) => UseListenSource(null, 0);
        menu.Items.Add(allItem);

        var inputs = Lucent.Mac.Audio.LiveInputs.ListForVisuals();
        if (inputs.Count > 0) menu.Items.Add(new Separator());
        foreach (var input in inputs)
        {
            // A pair submenu entry is checked only if the device matches and ListenInputChannel
            // equals that pair's first channel.
            var isChecked = _settings.ListenInput == input.Id;
            var channels = Lucent.Mac.Audio.LiveInputs.InputChannels(input.ObjectId);
            var item = new MenuItem
            {
                Header = input.Name,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = isChecked
            };
            // Mono and stereo inputs always listen from channel 0.
            if (channels <= 2)
                item.Click += (_, _) => UseListenSource(input.Id, 0);
            else
            {
                // Pairs start at even channels while a second channel exists: with 5 channels,
                // pair=0 (0<5... 1<5) and pair=2 (3<5) are listed, pair=4 stops because 5<5 fails,
                // so a trailing odd channel gets no entry.
                for (var pair = 0; pair + 1 < channels; pair += 2)
                {
                    // A C# for-loop variable is shared by all iterations, so without this copy
                    // every Click lambda would see the final value of pair.
                    var p = pair;
                    var sub = new MenuItem
                    {
                        Header = PairName(p),
                        ToggleType = MenuItemToggleType.CheckBox,
                        IsChecked = isChecked && _settings.ListenInputChannel == p
                    };
                    sub.Click += (_, _) => UseListenSource(input.Id, p);
                    item.Items.Add(sub);
                }
            }
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var setup = new MenuItem { Header = "Audio MIDI Setup…" };
        setup.Click += (_, _) => OpenAudioMidiSetup();
        menu.Items.Add(setup);
        menu.Open(ListenSourceButton);
    }

    /// <summary>
    /// Runs the `open` command on the utility's bundle path; any failure to start it is swallowed
    /// and nothing is shown.
    /// </summary>
    static void OpenAudioMidiSetup()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("open") { UseShellExecute = false };
            psi.ArgumentList.Add("/System/Applications/Utilities/Audio MIDI Setup.app");
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Saves the choice first, then clears _inputFailed so the recorded failure of a previous
    /// source does not carry over into UpdateListening.
    /// </summary>
    void UseListenSource(string? id, int firstChannel)
    {
        _settings.ListenInput = id;
        _settings.ListenInputChannel = firstChannel;
        _settings.Save();
        _inputFailed = null;
        UpdateListening();
        UpdateSourcesPanel();
    }

    /// <summary>
    /// The null check makes setup run once even if OnOpened fires again.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_mediaControls is not null) return;
        var controls = new MediaControls();
        _mediaControls = controls;
        // System-control commands are tagged fromKey: false so RunMediaCommand can pair them with
        // a matching key press.
        controls.CommandReceived += (_, command) => RunMediaCommand(command, fromKey: false);
        // Seek requests are ignored while no track is loaded.
        controls.SeekRequested += (_, position) =>
        {
            if (!_player.HasTrack) return;
            _player.Position = position;
            UpdatePosition();
            UpdateMediaControls();
        };
        // The position timer exists only when the controls are available; ShowMediaPosition itself
        // skips unchanged positions.
        if (controls.IsAvailable)
        {
            _mediaPositionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _mediaPositionTimer.Tick += (_, _) => ShowMediaPosition();
            _mediaPositionTimer.Start();
        }
        // Stops the timer before disposing the controls it writes to.
        Closed += (_, _) =>
        {
            _mediaPositionTimer?.Stop();
            controls.Dispose();
        };
        UpdateMediaControls();
    }

    /// <summary>
    /// Only the four media keys map to commands; every other key yields null.
    /// </summary>
    static MediaCommand? MediaCommandFor(Key key) => key switch
    {
        Key.MediaPlayPause => MediaCommand.PlayPause,
        Key.MediaStop => MediaCommand.Stop,
        Key.MediaNextTrack => MediaCommand.Next,
        Key.MediaPreviousTrack => MediaCommand.Previous,
        _ => null,
    };

    /// <summary>
    /// Echo filter: a command equal to the last one, from the other source (key vs. system control)
    /// and within MediaKeyEcho, is dropped. Example: a PlayPause key press followed shortly by the
    /// same PlayPause from the system controls toggles once, not twice. Repeats from the same
    /// source always run.
    /// </summary>
    void RunMediaCommand(MediaCommand command, bool fromKey)
    {
        var now = DateTime.UtcNow;
        if (command == _lastMediaCommand && fromKey != _lastMediaCommandWasKey
            && now - _lastMediaCommandAt < MediaKeyEcho)
            return;
        _lastMediaCommand = command;
        _lastMediaCommandWasKey = fromKey;
        _lastMediaCommandAt = now;

        switch (command)
        {
            case MediaCommand.PlayPause: TogglePlayPause(); break;
            // Play and Pause toggle only when the shown state differs, so a redundant Play does
            // not pause.
            case MediaCommand.Play: if (!ShownIsPlaying) TogglePlayPause(); break;
            case MediaCommand.Pause: if (ShownIsPlaying) TogglePlayPause(); break;
            case MediaCommand.Stop: StopPlayback(); break;
            case MediaCommand.Next: PlayNext(true); break;
            case MediaCommand.Previous: PlayPrevious(); break;
        }
        UpdateMediaControls();
    }

    void UpdateMediaControls()
    {
        var controls = _mediaControls;
        if (controls is null || !controls.IsAvailable) return;

        // While _remote is set, the controls show no track and the Closed state.
        if (_remote is not null)
        {
            controls.ShowTrack(null);
            controls.ShowState(MediaState.Closed, false);
            return;
        }

        controls.ShowTrack(_station is not null ? StationTrack() : _current?.Track);
        // Not playing with a track past zero gives Paused; not playing with no track, an empty
        // playlist and no station gives Closed; any other non-playing case gives Stopped.
        var state = !_player.IsPlaying
            ? (_player.HasTrack && _player.Position > TimeSpan.Zero) ? MediaState.Paused
                : (!_player.HasTrack && _playlist.Count == 0 && _station is null) ? MediaState.Closed
                : MediaState.Stopped
            : MediaState.Playing;
        // The flag is true for a station when more than one radio entry exists, otherwise when the
        // playlist is non-empty.
        controls.ShowState(state, _station is not null ? _radioList.Count > 1 : _playlist.Count > 0);
        // MinValue can't equal a real position, so the next ShowMediaPosition always sends even if
        // playback hasn't moved.
        _shownMediaPosition = TimeSpan.MinValue;
        ShowMediaPosition();
    }

    void ShowMediaPosition()
    {
        if (_mediaControls is null) return;
        var position = _player.Position;
        // Skips resending while paused, when each timer tick reads the same position.
        if (position == _shownMediaPosition) return;
        _shownMediaPosition = position;
        _mediaControls.ShowPosition(position, _player.Duration);
    }

    /// <summary>
    /// Appends in order: a disabled now-playing title, a seek row, then play/pause, stop, next,
    /// previous and volume. The title and seek rows appear only when a track is shown, the seek row
    /// only with a positive duration.
    /// </summary>
    public void AddPlaybackItems(ItemsControl menu) {
        if (ShownHasTrack && !string.IsNullOrWhiteSpace(NowPlayingText.Text))
            menu.Items.Add(new MenuItem {
                Header = new TextBlock { Text = NowPlayingText.Text, MaxWidth = 280,
                    TextTrimming = TextTrimming.CharacterEllipsis },
                IsEnabled = false,
            });
        if (ShownHasTrack && ShownDuration > TimeSpan.Zero)
            menu.Items.Add(SeekItem());
        // The label is fixed when the menu is built and does not follow later state changes.
        menu.Items.Add(PlaybackItem(ShownIsPlaying ? "Pause" : "Play", "Space", TogglePlayPause));
        menu.Items.Add(PlaybackItem("Stop", "", StopPlayback));
        menu.Items.Add(PlaybackItem("Next track", "X", () => PlayNext(true)));
        menu.Items.Add(PlaybackItem("Previous track", "Z", PlayPrevious));
        menu.Items.Add(VolumeItem());
    }

    MenuItem SeekItem()
    {
        // The duration is captured once; slider range and clamping use this value for the menu's
        // lifetime.
        var total = ShownDuration;
        // `time` holds its width so the menu item doesn't jump as the seconds digits change.
        var time = new TextBlock { Width = 82, VerticalAlignment = VerticalAlignment.Center };
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = total.TotalSeconds,
            Value = Math.Min(ShownPosition.TotalSeconds, total.TotalSeconds),
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            Theme = (ControlTheme)this.FindResource("SeekSlider")!,
        };
        var dragging = false;
        var updating = false;
        // Sync raises `updating` so the ValueChanged it causes does not write the position back to
        // the player.
        void Sync()
        {
            updating = true;
            slider.Value = Math.Min(_player.Position.TotalSeconds, total.TotalSeconds);
            updating = false;
            time.Text = TimeFormat.Format(_player.Position) + " / " + TimeFormat.Format(total);
        }
        Sync();
        // The follow timer runs only while the slider is loaded and skips ticks during a drag so
        // the thumb isn't pulled away from the pointer.
        var follow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        follow.Tick += (_, _) => { if (!dragging) Sync(); };
        slider.Loaded += (_, _) => follow.Start();
        slider.Unloaded += (_, _) => follow.Stop();
        void Seek()
        {
            if (updating) return;
            _player.Position = TimeSpan.FromSeconds(Math.Clamp(slider.Value, 0, total.TotalSeconds));
            UpdatePosition();
        }
        // Passing true for handledEventsToo lets these tunnel handlers see pointer events even
        // after the slider has marked them handled.
        slider.AddHandler(PointerPressedEvent, (_, _) => dragging = true, RoutingStrategies.Tunnel, true);
        slider.AddHandler(PointerReleasedEvent, (_, _) => { dragging = false; Seek(); }, RoutingStrategies.Tunnel, true);
        slider.AddHandler(PointerCaptureLostEvent, (_, _) => { dragging = false; Seek(); }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        slider.AddHandler(Thumb.DragStartedEvent, (_, _) => dragging = true);
        slider.AddHandler(Thumb.DragCompletedEvent, (_, _) => { dragging = false; Seek(); });
        // Any value change other than Sync's own, such as a click on the track, seeks immediately.
        slider.ValueChanged += (_, _) => Seek();
        // The wheel event is marked handled during tunnelling, then the player is seeked to
        // whatever value the slider holds.
        slider.AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            e.Handled = true;
            Seek();
        }, RoutingStrategies.Tunnel, false);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(time);
        panel.Children.Add(slider);
        // StaysOpenOnClick keeps the menu open while the slider is used.
        return new MenuItem { Header = panel, StaysOpenOnClick = true };
    }

    /// <summary>
    /// Mirrors the main VolumeSlider: changes are copied back to it and announced in a toast.
    /// </summary>
    MenuItem VolumeItem()
    {
        var label = new TextBlock { Width = 82, VerticalAlignment = VerticalAlignment.Center };
        var slider = new Slider
        {
            Minimum = 0, Maximum = 1, Value = VolumeSlider.Value,
            Width = 150, VerticalAlignment = VerticalAlignment.Center, Focusable = false,
            Theme = (ControlTheme)this.FindResource("VolumeSlider")!,
        };
        void Sync() => label.Text = FormatLoudness(slider.Value);
        Sync();
        slider.ValueChanged += (_, e) =>
        {
            Sync();
            VolumeSlider.Value = e.NewValue;
            Toast.Show(this, "Loudness " + FormatLoudness(e.NewValue));
        };
        slider.AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            e.Handled = true;
            // Wheel steps of ±0.05 go through AdjustVolume rather than setting this slider
            // directly.
            if (e.Delta.Y > 0) AdjustVolume(0.05);
            else if (e.Delta.Y < 0) AdjustVolume(-0.05);
        }, RoutingStrategies.Tunnel, false);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(label);
        panel.Children.Add(slider);
        return new MenuItem { Header = panel, StaysOpenOnClick = true };
    }

    /// <summary>
    /// An empty `keys` string leaves the item with no displayed shortcut.
    /// </summary>
    static MenuItem PlaybackItem(string header, string keys, Action action)
    {
        var item = new MenuItem { Header = header };
        if (keys.Length > 0) item.InputGesture = KeyGesture.Parse(keys);
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// The shared application menu is filled in place; this window and each tool window get their
    /// own MenuBar() result rather than one shared instance.
    /// </summary>
    void BuildMenuBar() {
        var app = Avalonia.Application.Current;
        if (app is not null)
        {
            var appMenu = Avalonia.Controls.NativeMenu.GetMenu(app);
            if (appMenu is null)
                Avalonia.Controls.NativeMenu.SetMenu(app, appMenu = new Avalonia.Controls.NativeMenu());
            FillAppMenu(appMenu);
        }
        NativeMenu.SetMenu(this, MenuBar());
        foreach (var tool in ToolWindows) NativeMenu.SetMenu(tool, MenuBar());
    }

    void FillAppMenu(NativeMenu menu) {
        // Clearing first lets BuildMenuBar run again without duplicating entries.
        menu.Items.Clear();

        menu.Add(Item("About Lucent", ShowAbout, null));
        menu.Add(Item("Check for Updates…", CheckForUpdatesFromMenu, null));
        menu.Add(new NativeMenuItemSeparator());

        menu.Add(Item("Settings…", OpenOptions, new KeyGesture(Key.OemComma, KeyModifiers.Meta)));
        menu.Add(new NativeMenuItemSeparator());

        var services = ServicesMenu();
        if (services is not null)
        {
            menu.Add(new NativeMenuItem("Services") { Menu = services });
            menu.Add(new NativeMenuItemSeparator());
        }
        menu.Add(Item("Hide Lucent", Interop.AppKit.HideApp, new KeyGesture(Key.H, KeyModifiers.Meta)));
        menu.Add(Item("Hide Others", Interop.AppKit.HideOtherApps, new KeyGesture(Key.H, KeyModifiers.Meta | KeyModifiers.Alt)));
        menu.Add(Item("Show All", Interop.AppKit.ShowAllApps, null));
        menu.Add(new NativeMenuItemSeparator());

        menu.Add(Item("Quit Lucent", Close, new KeyGesture(Key.Q, KeyModifiers.Meta)));
    }

    /// <summary>
    /// Looks up the Avalonia.Native attached property by reflection; if the type, the field or an
    /// AttachedProperty&lt;bool&gt; value is absent, it returns null and FillAppMenu leaves out the
    /// Services entry. Otherwise it returns an empty menu with that flag set.
    /// </summary>
    static NativeMenu? ServicesMenu()
    {
        var field = Type.GetType("Avalonia.Native.MacOSNativeMenuCommands, Avalonia.Native")
            ?.GetField("IsServicesSubmenuProperty", BindingFlags.Public | BindingFlags.Static);
        if (field?.GetValue(null) is not AttachedProperty<bool> flag) return null;
        var menu = new NativeMenu();
        menu.SetValue(flag, true);
        return menu;
    }
}
