using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lucent.Layout;
using Lucent.Mac.Audio;
using Lucent.Mac.Streaming;
using Lucent.Settings;
using Lucent.Streaming;
using Lucent.Visualizer;
using SkiaSharp;
using PlaylistEntry = Lucent.Playlist.PlaylistEntry;
using Track = Lucent.Playlist.Track;
using SavedPlaylists = Lucent.Playlist.SavedPlaylists;
using RemoteListStore = Lucent.Streaming.RemoteListStore;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    /// <summary>Starts a divider drag.</summary>
    void OnGripPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is not Border grip || grip.Tag is not GripFor change ||
            _paneArea == null || _laidOutBase == null || _laidOutTiles == null ||
            !e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed)
            return;
        var shown = change.Line;
        var others = _settings.SingleWindowDividers.Where(divider => !shown.Is(divider)).ToList();
        var from = _settings.SingleWindowDividers.FirstOrDefault(shown.Is)?.Offset ?? 0;

        var othersLayout = PanelDividers.Apply(_laidOutBase, _laidOutTiles, others);
        var line = PanelDividers.Lines(othersLayout.Places, _laidOutTiles).FirstOrDefault(shown.Is);
        if (line == null) return;
        var (least, most) = PanelDividers.Room(line, othersLayout.Places, _laidOutTiles);
        _settings.SingleWindowDividers = others;
        from = Math.Clamp(from, least, most);
        PanelDividers.Remember(_settings.SingleWindowDividers, line, from);
        _dividerDrag = new DividerDrag(grip, line, e.GetPosition(_paneArea), from, least, most);
        e.Pointer.Capture(grip);
        e.Handled = true;
    }

    void OnGripMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (_dividerDrag is not { } drag || sender != drag.Grip || _paneArea == null) return;
        var here = e.GetPosition(_paneArea);
        var value = Math.Clamp(drag.From + (drag.Line.Across ? here.Y - drag.Start.Y : here.X - drag.Start.X), drag.Least, drag.Most);
        PanelDividers.Remember(_settings.SingleWindowDividers, drag.Line, value);
        foreach (var other in _grips)
            if (other.Tag is GripFor grip && grip.Line.Is(drag.Line))
                PlaceGrip(other, drag.Line, grip.Edge + value);
        Retile(false);
    }

    void OnGripReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (_dividerDrag is not { } drag || sender != drag.Grip) return;
        e.Handled = true;
        e.Pointer.Capture(null);
        EndDividerDrag();
    }

    void EndDividerDrag()
    {
        if (_dividerDrag is not { } drag) return;
        _dividerDrag = null;
        drag.Grip.Background = Brushes.Transparent;
        _settings.Save();
        Retile(false);
    }
    // Gapless and crossfade
    /// <summary>How long before a track ends that Lucent asks for the next one, so it
    /// can read ahead. A crossfade blends over where the track ends, so it needs the
    /// whole fade to have arrived in time.</summary>
    TimeSpan LineUpLead => TimeSpan.FromSeconds(Math.Max(10, CrossfadeSeconds + 5));

    /// <summary>The fade over the end of a track, in seconds; 0 when it is off.</summary>
    int CrossfadeSeconds => !_settings.Crossfade ? 0 : Math.Clamp(_settings.CrossfadeSeconds, 1, 12);

    /// <summary>The next track by the rules, without remembering the choice.</summary>
    UpNext? ChooseNext(bool wrap)
    {
        if (_playlist.Count == 0) return null;
        if (_settings.Shuffle)
        {
            var unheard = _playlist.Where(entry => !_shuffleHistory.Contains(entry)).ToList();
            var newRound = false;
            if (unheard.Count == 0)
            {
                if (!wrap) return null;
                newRound = true;
                unheard = _playlist.Where(entry => !ReferenceEquals(entry, _current) || _playlist.Count == 1).ToList();
            }
            return new UpNext(unheard[_random.Next(unheard.Count)], newRound, false);
        }

        var next = (_current == null ? -1 : _playlist.IndexOf(_current)) + 1;
        if (next >= _playlist.Count)
        {
            if (!wrap) return null;
            next = 0;
        }
        return new UpNext(_playlist[next], false, false);
    }

    /// <summary>Reads the next track ahead, when gapless or crossfade wants one. A
    /// crossfade starts before the track ends, so it cannot wait for the track to end.</summary>
    void LineUpNext()
    {
        if (!(_settings.Gapless || _settings.Crossfade)) return;
        if (!_player.HasTrack || _current == null || _player.Duration - _player.Position > LineUpLead) return;
        if (!_upNextChosen)
        {
            _upNext = _settings.Repeat == RepeatMode.One ? new UpNext(_current, false, true)
                : ChooseNext(_settings.Repeat == RepeatMode.All);
            _upNextChosen = true;
        }
        if (_upNext?.Entry is { Track.IsStreamed: true }) _upNextRejected = true; // a stream can never be read ahead
        if (_upNext != null && !_upNextRejected && _player.QueuedPath == null)
            _upNextRejected = !_player.QueueNext(_upNext.Entry!.Track.Path);
    }

    /// <summary>Forgets the track lined up to follow, because the rules for picking
    /// it have changed. It is chosen again when the lead comes round.</summary>
    void ForgetUpNext()
    {
        _upNext = null;
        _upNextChosen = false;
        _upNextRejected = false;
        _player.QueueNext(null);
    }

    /// <summary>The player has moved on to the queued track without stopping, so the
    /// window has to follow.</summary>
    void OnTrackAdvanced()
    {
        var upNext = _upNext;
        _upNext = null;
        _upNextChosen = false;
        _upNextRejected = false;
        var entry = upNext != null && _player.IsCurrentFile(upNext.Entry!.Track.Path)
            ? upNext.Entry
            : _playlist.FirstOrDefault(candidate => _player.IsCurrentFile(candidate.Track.Path));
        if (entry == null) return; // a track that was not in the playlist

        if (upNext is { StartsNewRound: true }) _shuffleHistory.Clear();
        ShowEntryPlaying(entry);
    }
    // Output settings
    /// <summary>The sound settings, as the player is to hear them.</summary>
    void ApplySoundSettings()
    {
        _player.Gapless = _settings.Gapless;
        _player.CrossfadeSeconds = CrossfadeSeconds;
        _player.OutputDeviceId = _settings.OutputDevice;
        _player.Exclusive = _settings.ExclusiveOutput;
        ApplyOwnVolume();
    }

    /// <summary>Puts the sound toggles and the choice lists in line with the settings.</summary>
    void ShowSoundValues()
    {
        ExclusiveSwitch.IsChecked         = _settings.ExclusiveOutput;
        GaplessSwitch.IsChecked           = _settings.Gapless;
        CrossfadeSwitch.IsChecked         = _settings.Crossfade;
        EqualizeStreamingSwitch.IsChecked = _settings.EqualizeStreamingApps;
        CrossfadeLengthName.Text          = $"{Math.Clamp(_settings.CrossfadeSeconds, 1, 12)} seconds  ▾";
        OutputDeviceName.Text             = _settings.OutputDevice == null
            ? "Mac default output  ▾"
            : $"{OutputDevices.List().FirstOrDefault(device => device.Id == _settings.OutputDevice)?.Name ?? "Output not connected"}  ▾";

        OutputStatus.Text = DescribeOutput();
    }

    /// <summary>Says, in plain words, what the output is actually doing.</summary>
    string DescribeOutput()
    {
        var output = _player.Output;
        if (output == null) return "";
        if (output.Problem != null) return output.Problem;

        var rate = output.SampleRate % 1000 == 0 ? $"{output.SampleRate / 1000} kHz" : $"{output.SampleRate / 1000.0:0.0} kHz";
        var format = "32-bit float";
        var mode = output.Exclusive ? "exclusive" : "through macOS's mixer";
        var note = _player.IsBitPerfect ? " · bit-perfect"
            : !output.Exclusive ? ""
            : output.Resampled ? " · resampled: your output can't take this rate"
            : output.SourceBits == 0 ? " · lossy file"
            : _player.Volume < 1f ? " · not bit-perfect below 100% volume"
            : !_player.Equalizer.Design.IsBypass ? " · not bit-perfect with the equalizer on"
            : "";
        return $"Now: {rate} · {format} · {mode}{note}";
    }

    /// <summary>Chooses which device the sound plays through, or that macOS's own default.</summary>
    void OnChooseOutputDevice(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = OutputDeviceButton, Placement = PlacementMode.Bottom };
        void Add(string text, string? id)
        {
            var choice = new MenuItem { Header = text };
            choice.Click += delegate { ChangeSound(delegate { _settings.OutputDevice = id; }); };
            menu.Items.Add(choice);
        }

        Add("Mac default output", null);
        var devices = OutputDevices.List();
        if (devices.Count > 0) menu.Items.Add(new Separator());
        foreach (var device in devices) Add(device.Name, device.Id);
        menu.Open(OutputDeviceButton);
    }

    /// <summary>One of the four sound switches.</summary>
    void OnSoundSwitched(object? sender, RoutedEventArgs e)
    {
        var on = (sender as CheckBox)?.IsChecked == true;
        if (sender == ExclusiveSwitch)   ChangeSound(() => _settings.ExclusiveOutput = on);
        else if (sender == GaplessSwitch)
        {
            _settings.Gapless = on;
            _player.Gapless = on;
            ForgetUpNext();
            _settings.Save();   // changes nothing playing, so there is no need to reload the file
        }
        else if (sender == CrossfadeSwitch)
        {
            _settings.Crossfade = on;
            ChangeCrossfade();
        }
        else if (sender == EqualizeStreamingSwitch)
        {
            _settings.EqualizeStreamingApps = on;
            _settings.Save();
            _equalizeFailed   = false;   // judged anew: the equalizer can be switched off since the failure
            UpdateListening();
            ShowWhereItPlays();
        }
    }

    /// <summary>The length of the overlap, in seconds.</summary>
    void OnChooseCrossfadeLength(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = CrossfadeLengthButton, Placement = PlacementMode.Bottom };
        foreach (var seconds in CrossfadeChoices)
        {
            var choice = new MenuItem { Header = $"{seconds} seconds", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.CrossfadeSeconds == seconds };
            choice.Click += delegate { _settings.CrossfadeSeconds = seconds; _settings.Crossfade = true; ChangeCrossfade(); };
            menu.Items.Add(choice);
        }
        menu.Open(CrossfadeLengthButton);
    }

    /// <summary>A change to the crossfade needs nothing else remade, only the settings saved.</summary>
    void ChangeCrossfade()
    {
        _player.CrossfadeSeconds = CrossfadeSeconds;
        ForgetUpNext();
        _settings.Save();
        ShowSoundValues();
    }

    /// <summary>
    /// Change a setting that the sound device is handed out over, and make it
    /// take effect. The file is taken and given back.
    /// </summary>
    void ChangeSound(Action change)
    {
        change();
        ApplySoundSettings();
        _settings.Save();
        if (_player.HasTrack && _player.CurrentPath is { } path)
        {
            var at = _player.Position;
            var wasPlaying = _player.IsPlaying;
            try
            {
                _player.Load(path);
                _player.Position = at;
                if (wasPlaying) _player.Play();
            }
            catch (Exception ex)
            {
                ShowError("Couldn't switch the music over to that output.", ex);
            }
            ForgetUpNext();       // the new output can take a track once it couldn't, or the other way round
            UpdatePlayPauseButton();
        }
        ShowSoundValues();
    }

    /// <summary>Opens or closes the Sources popup from its own button.</summary>
    void OnToggleSources(object? sender, RoutedEventArgs e) => ToggleSources(SourcesButton);

    /// <summary>Opens or closes the Sources popup from the Open button.</summary>
    void OnOpenMenu(object? sender, RoutedEventArgs e) => ToggleSources(OpenButton);

    /// <summary>Opens the Sources popup beside the given control, or closes it.</summary>
    void ToggleSources(Control from)
    {
        if (SourcesPopup.IsOpen) { SourcesPopup.IsOpen = false; return; }

        // Don't pop over the visuals that are filling the screen; and the same click that closed the popup
        // also arrives, so don't open it again straight after.
        if (_visuals.IsFullscreen
            || (DateTime.UtcNow - _sourcesClosedAt).TotalMilliseconds < 250) { SourcesButton.IsChecked = false; return; }

        // A control that isn't shown can't hold the popup; place it by the player instead.
        if (!from.IsEffectivelyVisible) from = PlayerRoot;

        UpdateSourcesPanel();
        SourcesPopup.PlacementTarget = from;
        var fromBar = from == SourcesButton;
        SourcesPopup.Placement       = fromBar ? PlacementMode.BottomEdgeAlignedRight : PlacementMode.BottomEdgeAlignedLeft;
        SourcesPopup.HorizontalOffset = fromBar ? 16 : -16;
        SourcesPopup.IsOpen = true;
    }

    void OnSourcesOpened(object? sender, EventArgs e) => SourcesButton.IsChecked = true;

    void OnSourcesClosed(object? sender, EventArgs e)
    {
        SourcesButton.IsChecked = false;
        _sourcesClosedAt        = DateTime.UtcNow;   // so the click that closed this popup doesn't re-open it
    }

    /// <summary>The Sources popup, set to the sources as they are right now.</summary>
    void UpdateSourcesPanel()
    {
        var hasClient = SpotifySignIn.ClientId != null;
        var signedIn = SpotifyAccount.Load() != null;
        SpotifySwitch.Content   = _signingIn != null ? "Spotify: signing in…"
                                : signedIn           ? "Spotify"
                                :                      "Spotify: sign in";
        SpotifySwitch.IsChecked = _settings.RemoteApp == Lucent.Streaming.RemoteApp.Spotify;
        SpotifySwitch.IsEnabled = hasClient && _signingIn == null;
        ToolTip.SetTip(SpotifySwitch, hasClient
            ? "Show what Spotify is playing and use the player's buttons for it. The sound stays in Spotify. Playing, pausing and skipping need Premium."
            : "This copy of Lucent wasn't built with a Spotify app to sign in with.");
        SpotifySignOutButton.IsVisible = signedIn;

        AppleMusicSwitch.IsChecked = _settings.RemoteApp == Lucent.Streaming.RemoteApp.AppleMusic;
        ToolTip.SetTip(AppleMusicSwitch, "Show what the Music app is playing and use the player's buttons for it. The sound stays in Music. macOS asks once whether Lucent may control Music.");

        YouTubeSwitch.IsChecked  = _settings.RemoteApp == Lucent.Streaming.RemoteApp.YouTube;
        ToolTip.SetTip(YouTubeSwitch, "Show the YouTube video playing in Safari, Chrome, Edge or Brave and use the player's buttons for it. The sound stays in the browser. The browser needs \"Allow JavaScript from Apple Events\" turned on, and macOS asks once whether Lucent may control it.");

        TidalSwitch.IsChecked    = _settings.RemoteApp == Lucent.Streaming.RemoteApp.Tidal;
        ToolTip.SetTip(TidalSwitch, "Show what TIDAL's web player (tidal.com) is playing in Safari, Chrome, Edge or Brave and use the player's buttons for it. TIDAL's Mac app can't be controlled by other apps. The browser needs \"Allow JavaScript from Apple Events\" turned on, and macOS asks once whether Lucent may control it.");

        SoundCloudSwitch.IsChecked = _settings.RemoteApp == Lucent.Streaming.RemoteApp.SoundCloud;
        ToolTip.SetTip(SoundCloudSwitch, "Show what SoundCloud is playing in Safari, Chrome, Edge or Brave and use the player's buttons for it. The sound stays in the browser. The browser needs \"Allow JavaScript from Apple Events\" turned on, and macOS asks once whether Lucent may control it.");

        PandoraSwitch.IsChecked  = _settings.RemoteApp == Lucent.Streaming.RemoteApp.Pandora;
        ToolTip.SetTip(PandoraSwitch, "Show what Pandora's web player (pandora.com) is playing in Safari, Chrome, Edge or Brave and use the player's buttons for it, thumbs up and down included. Pandora has no Mac app. The browser needs \"Allow JavaScript from Apple Events\" turned on, and macOS asks once whether Lucent may control it.");

        ListenSwitch.IsChecked  = _settings.ListenToOtherApps;
        ListenSwitch.IsEnabled  = SystemAudio.IsSupported;
        ListenHint.Text = !SystemAudio.IsSupported
            ? "Listening to other apps needs macOS 14.2 or later."
            : _remote != null && !_settings.ListenToOtherApps
                ? $"While Lucent controls {_remote.Player.Name}, the visuals hear only {_remote.Player.Name}. Turn this on to have them hear every app."
                : $"The visuals, meter, and analyzer react to whatever is playing on {SystemAudio.DefaultOutputName() ?? "this Mac"}: Spotify, a browser, a game. macOS asks once whether Lucent may record the Mac's sound.";
        UpdateListenSource();
    }

    void OnSourcesAddFiles(object? sender, RoutedEventArgs e)
    {
        SourcesPopup.IsOpen = false;
        AddFilesFromDialog(this);
    }

    void OnSourcesAddFolder(object? sender, RoutedEventArgs e)
    {
        SourcesPopup.IsOpen = false;
        AddFolderFromDialog(this);
    }

    void OnSourcesImport(object? sender, RoutedEventArgs e)
    {
        SourcesPopup.IsOpen = false;
        ShowImport();
    }

    void OnSourcesStores(object? sender, RoutedEventArgs e)
    {
        SourcesPopup.IsOpen = false;
        ShowStores();
    }

    void OnSourcesRadio(object? sender, RoutedEventArgs e)
    {
        SourcesPopup.IsOpen = false;
        ShowRadio();
    }

    /// <summary>Starts or stops one remote app, from its switch in the Sources popup.</summary>
    void OnSourcesRemoteSwitched(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string name && Enum.TryParse<Lucent.Streaming.RemoteApp>(name, out var player))
            ToggleRemote(player);
        UpdateSourcesPanel();
    }

    /// <summary>Deauthorises Lucent from the Spotify account.</summary>
    void OnSignOutOfSpotify(object? sender, RoutedEventArgs e)
    {
        if (_settings.RemoteApp == Lucent.Streaming.RemoteApp.Spotify)
            StopControllingRemote(false);  // it can no longer be followed
        SpotifyAccount.Clear();
        RemoteListStore.ForgetAll();
        SpotifyAccountChanged();
        UpdateSourcesPanel();
    }

    /// <summary>Turns listening to the whole Mac's sound on or off; the change is remembered.</summary>
    void OnListenSwitched(object? sender, RoutedEventArgs e)
    {
        _settings.ListenToOtherApps = !_settings.ListenToOtherApps;
        _settings.Save();
        UpdateListening();
        ApplyOwnVolume();
        ShowVolume();
        UpdateSourcesPanel();
    }

    /// <summary>Plays one song through Spotify.</summary>
    void PlayInSpotify(PlaylistEntry entry)
    {
        if (_remote is { } other && other.Player is not SpotifyRemote)
            StopControllingRemote(true);
        LeaveRadio();   // a song from the playlist isn't the station that was playing
        ForgetUpNext();
        _player.Close();
        var streamed = new StreamedSong(entry);
        Func<RemoteControl, Task> play = control => control.PlayFromListAsync(streamed.List, streamed.Song);
        ShowEntryPlaying(entry);

        if (_remote is not { Player: SpotifyRemote } spotify)
        {
            _playWhenConnected = (Lucent.Streaming.RemoteApp.Spotify, play);
            ConnectRemote(Lucent.Streaming.RemoteApp.Spotify, true, streamed);
            return;
        }

        _streamed = streamed;
        spotify.ReadsList = false;
        if (_settings.RemoteApp != Lucent.Streaming.RemoteApp.None)
        {
            _settings.RemoteApp = Lucent.Streaming.RemoteApp.None;
            _settings.Save();
            _libraryWindow.RemoteAppChanged();
        }
        RemoteTakes(play);
        ShowRemoteList();
        ShowRemote();
        UpdateShuffleRepeatButtons();
    }

    /// <summary>Moves on to the next song once the streamed one has ended.</summary>
    void FollowStreamedSong()
    {
        if (_streamed is not { } streamed || _remote is not { } remote || !streamed.HasEnded(remote.State)) return;
        if (_settings.Repeat == RepeatMode.One)
        {
            PlayEntry(streamed.Entry);
            return;
        }
        var next = ChooseNext(_settings.Repeat == RepeatMode.All);
        if (next == null)
        {
            StopControllingRemote(true);   // and the sound goes back to this app
            return;
        }
        if (next.StartsNewRound) _shuffleHistory.Clear();
        PlayEntry(next.Entry);
    }

    /// <summary>'Add to playlist', for a track streamed from Spotify.</summary>
    MenuItem? LucentPlaylistsMenu(RemoteTrack song, Action<string> notice, Lucent.Streaming.RemoteApp? app = null)
    {
        if (!(Controls(app) ? _remote.Player is SpotifyRemote : app == Lucent.Streaming.RemoteApp.Spotify)) return null;

        var saving = new MenuItem { Header = "Lucent playlists" };
        var track = StreamedSong.TrackOf(song);
        if (track == null)
        {
            saving.Items.Add(new MenuItem { Header = "Spotify hasn't said which song this is yet. Try again in a moment.", IsEnabled = false });
            return saving;
        }

        foreach (var name in SavedPlaylists.Names())
        {
            var playlist = new MenuItem { Header = name };
            playlist.Click += delegate
                { if (SavePlaylist(() => SavedPlaylists.Append(name, new[] { track }))) notice($"Added {song.Title} to {name}."); };
            saving.Items.Add(playlist);
        }
        if (saving.Items.Count > 0) saving.Items.Add(new Separator());

        var create = new MenuItem { Header = "New playlist…" };
        create.Click += async delegate
        {
            var name = await AskForPlaylistName(this, "New playlist",
                $"A Lucent playlist, with {song.Title} in it. Files and Spotify songs can go in it together.", "Create", "");
            if (name != null && SavePlaylist(() => SavedPlaylists.Write(name, new[] { track })))
                notice($"Added {song.Title} to {name}.");
        };
        saving.Items.Add(create);
        return saving;
    }

    /// <summary>Is there any song in the player right now?</summary>
    bool ShownHasTrack => _remote == null ? _player.HasTrack : _remote.State?.Track != null;

    /// <summary>Is it playing, from whichever source?</summary>
    bool ShownIsPlaying => _remote is { } remote ? remote.IsPlaying : _player.IsPlaying || _tuning != null;

    /// <summary>Where the shown source has got to.</summary>
    TimeSpan ShownPosition => _remote is { } remote ? remote.State?.PositionNow ?? TimeSpan.Zero : _player.Position;
}
