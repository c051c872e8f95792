using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaWindow = Avalonia.Controls.Window;
using Lucent.Audio;
using Lucent.Library;
using Lucent.Mac.Audio;
using Lucent.Mac.Streaming;
using Lucent.Playlist;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac;

/// <summary>What is shown and controls what - the computer's own playback, or a web player that's been taken over.</summary>
public partial class MainWindow : AvaloniaWindow
{
    /// <summary>
    /// This is the web player's length while one is controlled, and zero until it reports a track.
    /// </summary>
    private TimeSpan ShownDuration => _remote == null ? _player.Duration : _remote.State?.Track?.Duration ?? TimeSpan.Zero;

    /// <summary>What the shuffle button shows - the web player's, while it's being controlled.</summary>
    private bool ShownShuffle => _remote == null || _streamed != null ? _settings.Shuffle : _remote.State?.Shuffle == true;

    /// <summary>
    /// The controls show Lucent's own settings when no web player is controlled, or when its songs
    /// come through Lucent.
    /// </summary>
    private RepeatMode ShownRepeat => _remote == null || _streamed != null ? _settings.Repeat : _remote.State?.Repeat ?? RepeatMode.Off;

    /// <summary>Takes up the web player that was being controlled last time, with the listening and the volume bar that go with it.</summary>
    private void StartStreaming()
    {
        // Startup passes signIn false, while clicks pass true.
        if (_settings.RemoteApp != RemoteApp.None) ConnectRemote(_settings.RemoteApp, signIn: false);
        UpdateListening();
        ShowVolume();
    }

    /// <summary>Turning a web player on or off by clicking its name - turning it off leaves it playing.</summary>
    private void ToggleRemote(RemoteApp app)
    {
        if (_settings.RemoteApp == app)
            StopControllingRemote(pause: false);
        else
            ConnectRemote(app, signIn: true);
    }

    /// <summary>Hands control back to Lucent, pausing the web player there first (when <paramref name="pause"/>).</summary>
    private void StopControllingRemote(bool pause)
    {
        // This is cleared before the early return, so it is reset even when no web player was
        // being controlled.
        _streamed = null;
        RemoteControl remote = _remote;

        if (remote == null)
            return;

        // The field is cleared and the handler removed before pausing, so late Changed events from
        // this player aren't shown. OnRemoteChanged also drops events whose sender isn't the
        // current player.
        _remote = null;
        remote.Changed -= OnRemoteChanged;
        ShowWhereItPlays();

        if (pause)
        {
            // The web player is disposed only after the pause has finished, so the pause isn't cut
            // off. The continuation runs on the UI thread, and it runs even when the pause fails,
            // so the player is disposed either way.
            remote.PauseAsync().ContinueWith(_ => remote.Dispose(), TaskScheduler.FromCurrentSynchronizationContext());
        }
        else
        {
            remote.Dispose();
        }

        // Saved as None so that StartStreaming on the next launch takes up no player.
        _settings.RemoteApp = RemoteApp.None;
        _settings.Save();
        _libraryWindow.RemoteAppChanged();
        _shownRemoteTrack = null;
        _shownRemoteArtwork = null;
        ShowVolume();
        ShowOpenApp();
        ShowRemoteList();
        UpdateListening();
        ShowNowPlaying(_current?.Track);
        UpdatePlayPauseButton();
        UpdateShuffleRepeatButtons();
        UpdatePosition();
    }

    /// <summary>Hands a button press to the web player when one is in control, so everything presses it rather than Lucent's own playback - returns whether it did.</summary>
    private bool RemoteTakes(Func<RemoteControl, Task> press)
    {
        RemoteControl remote = _remote;

        if (remote == null)
            return false;

        // The press isn't awaited. The buttons update at once from the state already known, and
        // the player's Changed event updates them again once it reports back.
        _ = press(remote);
        UpdatePlayPauseButton();
        UpdatePosition();
        return true;
    }

    /// <summary>Moves the song in the player being controlled - the web player's, while one is being controlled.</summary>
    private void SeekTo(TimeSpan position)
    {
        if (!RemoteTakes(remote => remote.SeekAsync(position)))
            _player.Position = position;
    }

    /// <summary>What's showing in the queue's size spot - the song count of the history's playlist or, while a web player's is being watched, its size there.</summary>
    private void ShowQueueSize()
    {
        // While the web player's list is shown, the size spot belongs to it.
        if (_queue.ShowingRemoteList) return;

        _queue.EmptyPlaylistHint.IsVisible = _playlist.Count == 0;
        _queue.QueueCount.Text = _playlist.Count switch { 0 => "Empty", 1 => "1 track", var count => $"{count} tracks" };
    }

    /// <summary>Puts the web player's playlist of the moment in the queue and the size spot - the player's name and size when nothing is coming through Lucent, which already shows its own playlist.</summary>
    private void ShowRemoteList()
    {
        bool wasShowing = _queue.ShowingRemoteList;

        _queue.ShowRemoteList(_remote?.Player.Name ?? string.Empty, _streamed == null ? _remote?.List : null,
            _remote?.State?.Track);

        // The history's size is restored only on the change from showing the list to not showing
        // it.
        if (wasShowing && !_queue.ShowingRemoteList)
            ShowQueueSize(); // back to the history's playlist
    }

    /// <summary>The order the web player's playlist is shown in after a click on its name - kept.</summary>
    public RemoteListOrder RemoteListOrder
    {
        get => _settings.RemoteListOrder;
        set
        {
            _settings.RemoteListOrder = value;
            _settings.Save();
        }
    }

    /// <summary>Starts playing a track of the web player's playlist, wherever it is in it.</summary>
    public void PlayFromRemoteList(RemoteTrack track) => RemoteTakes(remote => remote.PlayFromListAsync(track));

    /// <summary>Your Spotify account's playlists, remembered along with when they were read.</summary>
    public async Task<IReadOnlyList<RemotePlaylist>> SpotifyPlaylistsAsync()
    {
        IReadOnlyList<RemotePlaylist> playlists = await WithSpotifyAsync(spotify => spotify.PlaylistsAsync(CancellationToken.None));
        _spotifyPlaylists = playlists;
        _spotifyPlaylistsReadAt = DateTime.UtcNow;
        return playlists;
    }

    /// <summary>Asks for the playlists again the next time one is looked at - the account changing.</summary>
    private void SpotifyAccountChanged()
    {
        _spotifyPlaylists = null;
        _libraryWindow.SpotifyChanged();
    }

    /// <summary>Your Spotify account's playlists, for the file menu's "Add to playlist" - the last list asked for while one's fresh, so its menu isn't slow to open.</summary>
    public async Task<IReadOnlyList<RemotePlaylist>> SpotifyPlaylistsToAddToAsync() =>
        ((_spotifyPlaylists != null && DateTime.UtcNow - _spotifyPlaylistsReadAt < TimeSpan.FromMinutes(10)
            ? _spotifyPlaylists : await SpotifyPlaylistsAsync()))?
        .Where(playlist => playlist.CanAdd).ToList() ?? [];

    /// <summary>Asks Spotify through its remote when that's the one in control, or through one made for the moment with the saved sign-in - null when there's nothing to ask with.</summary>
    private async Task<T> WithSpotifyAsync<T>(Func<SpotifyRemote, Task<T>> ask) where T : class
    {
        // The controlled player's own remote is used and left open. A temporary one is awaited
        // inside its using, so it isn't disposed before the answer arrives.
        if (_remote?.Player is SpotifyRemote spotify)
            return await ask(spotify);

        string token = SpotifyAccount.Load();

        if (token is null)
            return null;

        using var remote = new SpotifyRemote(StreamingHttp, token, SpotifyAccount.Save);
        return await ask(remote);
    }

    /// <summary>The three web players a playlist can be played in, in the menu's order.</summary>
    public IReadOnlyList<RemoteApp> PlaylistApps { get; } = [RemoteApp.AppleMusic, RemoteApp.Spotify, RemoteApp.Tidal];

    /// <summary>The controlled player's name and what it says limits its playlists, while a player that isn't one of the playlist apps is in control.</summary>
    public (string App, string What)? RemotePlaylistsLimit
    {
        get
        {
            RemoteControl remote = _remote;
            // A limit is given only for players outside PlaylistApps.
            string what = remote != null && !PlaylistApps.Contains(_settings.RemoteApp) ? remote.Player.PlaylistsLimit : null;
            return what == null ? null : (remote.Player.Name, what);
        }
    }

    /// <summary>Your playlists in the player being controlled - no connecting to it: the menu offers them only while it's in control.</summary>
    public async Task<IReadOnlyList<RemotePlaylist>> RemotePlaylistsAsync(RemoteApp app)
    {
        RemoteControl remote = _remote;

        // This message is what the caller sees when the player isn't in control.
        if (remote == null || _settings.RemoteApp != app)
            throw new InvalidOperationException("Switch the player on first.");

        return remote.Player is IRemotePlaylists playlists ? await playlists.PlaylistsAsync(CancellationToken.None) : [];
    }

    /// <summary>Starts a playlist in whichever web player is being controlled - switching to that one first when there isn't one.</summary>
    public void PlayRemotePlaylist(RemoteApp app, RemotePlaylist playlist) => PlayInRemote(app, control => control.PlayPlaylistAsync(playlist));

    /// <summary>Takes over one of the player's playlists (<paramref name="app"/>, <paramref name="list"/>) and starts it at <paramref name="track"/> - switching to it first when it isn't the one being controlled.</summary>
    public void PlayFromRemotePlaylist(RemoteApp app, RemoteList list, RemoteTrack track) =>
        PlayInRemote(app, control => control.PlayFromListAsync(list, track));

    /// <summary>Presses whichever of the web player's buttons it takes to change what it's playing to a playlist's, switching to that player first when it isn't the one being controlled.</summary>
    private void PlayInRemote(RemoteApp app, Func<RemoteControl, Task> play)
    {
        if (_remote != null && _settings.RemoteApp == app)
            RemoteTakes(play);
        else
        {
            // The press is remembered and made once the player has connected.
            _playWhenConnected = (app, play);
            ConnectRemote(app, signIn: true);
        }
    }

    /// <summary>Asks a playlist's songs of the player being controlled, or of Spotify with the saved sign-in while it isn't the one being controlled.</summary>
    public async Task<RemoteList> RemotePlaylistSongsAsync(RemoteApp app, RemotePlaylist playlist)
    {
        RemoteControl remote = _remote;

        if (remote != null && _settings.RemoteApp == app)
            return await remote.PlaylistSongsAsync(playlist);

        // Whenever the given app isn't the one in control, the saved Spotify sign-in is used.
        string token = SpotifyAccount.Load();

        if (token is null)
            throw new InvalidOperationException(SpotifyRemote.NotConnected);

        using var spotify = new SpotifyRemote(StreamingHttp, token, SpotifyAccount.Save);

        return await spotify.PlaylistSongsAsync(playlist);
    }

    /// <summary>The song a web player is playing right now, to mark it in the library when it has a playlist of the player's open - null when there's nothing to mark.</summary>
    public RemoteTrack RemotePlayingTrack => _remote?.State?.Track;

    private void OnRemoteChanged(object sender, EventArgs e)
    {
        // Events from a player that has since been replaced or stopped are ignored.
        if (sender != _remote) return;

        ShowRemote();
        ShowRemoteList();
        _libraryWindow.MarkRemotePlaying(_remote?.State?.Track);
        UpdateListening();
        ShowWhereItPlays();
        UpdatePlayPauseButton();
        UpdateShuffleRepeatButtons();
        UpdatePosition();
        FollowStreamedSong();
    }

    /// <summary>Puts the web player's song in the display spot, the window title and the artwork, and keeps the bar in step.</summary>
    private void ShowRemote()
    {
        RemoteControl remote = _remote;

        if (remote == null)
            return;

        RemoteTrack track = remote.State?.Track;
        ShowRemoteHeart(track);
        string song = track == null ? null : string.IsNullOrEmpty(track.Artist) ? track.Title : $"{track.Artist} – {track.Title}";
        // "Connecting" shows only before any state or problem has arrived from the player.
        string nowPlaying = song ?? (remote.State == null && remote.Problem == null ? $"Connecting to {remote.Player.Name}…" : $"Nothing playing in {remote.Player.Name}");

        if (NowPlayingText.Text != nowPlaying)
            SetMarquee(nowPlaying);

        Title = song == null ? "Lucent" : song + TitleSuffix;

        string where;

        if (remote.State?.Device is { } device)
            where = $"{remote.Player.Name} on {device}";
        else
            where = remote.Player.Name;

        TrackDetails.Text = SongNotice ?? remote.Problem ?? (remote.NeedsOpening ? $"{remote.Player.Name} isn't open." : string.IsNullOrEmpty(track?.Album) ? $"Playing in {where}" : $"{track.Album} · in {where}");
        ToolTip.SetTip(TrackDetails, remote.Problem ?? $"The sound comes from {where}. Lucent shows it and presses its buttons.");
        ShowVolume();
        ShowOpenApp();
        // Artwork is passed on only when the track id or the artwork changes, not on every Changed
        // event.
        if (track?.Id != _shownRemoteTrack || remote.Artwork != _shownRemoteArtwork)
        {
            _shownRemoteTrack = track?.Id;
            _shownRemoteArtwork = remote.Artwork;
            ArtworkWindow.ShowRemote(track, remote.Artwork);
        }
    }

    /// <summary>Shows the button that starts the app the web player needs while it isn't open - one that doesn't need it shows nothing.</summary>
    private void ShowOpenApp()
    {
        RemoteControl open = _remote is { NeedsOpening: true } remote ? remote : null;
        OpenAppButton.IsVisible = open != null;

        if (open == null)
            return;

        string name = open.Player.Name;
        OpenAppButton.Content = open.IsOpening ? $"Opening {name}…" : $"Open {name}";
        OpenAppButton.IsEnabled = !open.IsOpening;
        ToolTip.SetTip(OpenAppButton, $"Start {name}, then Lucent carries on");
    }

    private void OnOpenApp(object sender, RoutedEventArgs e) => RemoteTakes(remote => remote.OpenAppAsync());

    /// <summary>Tells the visuals when the web player's sound isn't heard here, and the EQ window what it can do with that player's sound.</summary>
    private void ShowWhereItPlays()
    {
        RemoteControl remote = _remote;
        // The note shows only after 2 seconds with nothing heard.
        string elsewhere = remote != null && _player.Capture.HeardNothingFor(TimeSpan.FromSeconds(2)) ? remote.ElsewhereNote : null;
        _visuals.ShowElsewhere(elsewhere, _remote?.CanPlayHere ?? false);
        EqualizerWindow.ShowStreaming(StreamingEqualizer());
    }

    /// <summary>What the EQ window shows of the web player's sound - turned off in Settings, there's nothing to show.</summary>
    private StreamingEqualizerStatus StreamingEqualizer()
    {
        RemoteControl remote = _remote;

        if (remote == null)
            return null;

        if (!_settings.EqualizeStreamingApps)
            return new StreamingEqualizerStatus(remote.Player.Name, null, null, "Turn on");

        if (!SystemAudio.IsSupported)
            return new StreamingEqualizerStatus(remote.Player.Name, null, $"Shaping {remote.Player.Name}'s sound needs macOS 14.2 or later", null);

        if (_inputFeedsVisuals)
            return new StreamingEqualizerStatus(remote.Player.Name, null, $"The visuals are listening to an input, so the EQ can't reach {remote.Player.Name}", null);

        return new StreamingEqualizerStatus(remote.Player.Name, _systemAudio?.Shaping, _equalizeFailed ? $"macOS wouldn't let Lucent shape {remote.Player.Name}'s sound" : null, null);
    }

    private void OnStreamingEqualizerAction(object sender, EventArgs e)
    {
        _settings.EqualizeStreamingApps = true;
        _settings.Save();
        _equalizeFailed = false;
        ShowSoundValues();
        UpdateListening();
        ShowWhereItPlays();
    }

    private void ShowVolume()
    {
        // This marks the slider as being set from code for the length of this method. It's reset
        // in finally, even if something throws.
        _showingVolume = true;

        try
        {
            bool fits = true;
            _barShowsComputerVolume = BarIsComputerVolume && ShowComputerVolume();

            // Once the app's sound isn't heard here, the hand-off is forgotten.
            if (!AppHeardHere)
                _appVolumeHanded = null; // its own volume control again

            if (_barShowsComputerVolume)
            {
                if (_remote is { } computerRemote)
                {
                    fits = !computerRemote.NeedsOpening;
                    HandAppVolumeToComputer(computerRemote);
                }
            }
            else if (_remote is { } remote)
            {
                double? volume = remote.HasVolume ? remote.State?.Volume : null;
                fits = volume != null && !remote.NeedsOpening;

                if (volume is { } percent)
                {
                    string where = remote.State?.Device is { } device ? $"{remote.Player.Name} on {device}" : remote.Player.Name;
                    VolumeSlider.Value = percent;
                    VolumeText.Text = $"{percent * 100:0}%";
                    ToolTip.SetTip(VolumeSlider, $"{where}'s volume (scrolling over the player changes it too)");
                }
            }
            else if (BarIsComputerVolume)
            {
                fits = false;
            }
            else
            {
                VolumeSlider.Value = Math.Clamp(_settings.Volume, 0, 1);
                VolumeText.Text = $"{VolumeSlider.Value * 100:0}%";
                ToolTip.SetTip(VolumeSlider, "Volume (scrolling over the player changes it too)");
            }

            if (VolumeSlider.Parent is Control panel)
            {
                // Opacity and hit testing hide the bar while keeping its space in the layout, so
                // the controls around it don't shift.
                panel.Opacity = fits ? 1 : 0;
                panel.IsHitTestVisible = fits;
            }
        }
        finally { _showingVolume = false; }
    }

    /// <summary>Listens to the sound the visuals follow - an input, every other app, or just the web player's apps (through the EQ when it shapes them) - starting again only when that changes.</summary>
    private void UpdateListening()
    {
        // An input feeding the visuals takes priority over listening to apps.
        _inputFeedsVisuals = UpdateInputListening();

        if (_inputFeedsVisuals)
            return;

        List<uint> apps = null;

        if (!SystemAudio.IsSupported)
            return;

        string target;
        // The EQ path is tried only while neither kind of capture has failed.
        bool equalize = _remote != null && _settings.EqualizeStreamingApps && !_oneAppFailed && !_equalizeFailed;

        // "*" listens to every app. It's also the fallback while a player is controlled but
        // listening to its app alone has failed.
        if (!equalize && (_settings.ListenToOtherApps || _remote != null && _oneAppFailed))
            target = "*";
        else if (_remote == null)
            target = null;
        else
        {
            apps = SystemAudio.FindApp(RemoteBundles());
            // For example, apps 501 and 502 with the EQ on give "eq:501,502". When no app of the
            // player is running, the target is null and listening stops.
            target = apps.Count == 0 ? null : (equalize ? "eq:" : "") + string.Join(",", apps);
        }

        // When the target is unchanged and a capture is running, it's kept rather than restarted.
        if (target == (_systemAudio == null ? null : _listeningTo))
            return;

        _systemAudio?.Dispose();
        _systemAudio = null;
        _listeningTo = null;

        if (target == null)
            return;

        try
        {
            SystemAudio listening = apps == null
                ? SystemAudio.Start(_player.Capture)
                : equalize
                    ? SystemAudio.StartForApp(_player.Capture, apps, _player.Equalizer)
                    : SystemAudio.StartForApp(_player.Capture, apps);

            // Stopped may be raised off the UI thread, so it is handled there. It acts only if
            // this capture is still the current one, and then listening starts again.
            listening.Stopped += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_systemAudio == listening)
                {
                    listening.Dispose();
                    _systemAudio = null;
                    _listeningTo = null;
                    UpdateListening();
                }
            });

            _systemAudio = listening;
            _listeningWatchdog.Started();
            _listeningTo = target;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Couldn't listen to other apps: {ex}");

            // Each failure sets a flag that UpdateListening checks. A failed EQ capture falls back
            // to plain listening to the app. A failed plain app capture falls back to "*", which
            // starts with apps null and isn't retried, so the fallbacks end.
            if (apps != null && equalize)
            {
                _equalizeFailed = true;
                UpdateListening();
            }
            else if (apps != null)
            {
                _oneAppFailed = true;
                UpdateListening();
            }
        }
    }

    /// <summary>The bundle ids of the apps whose sound the web player being controlled comes out of.</summary>
    private IReadOnlyList<string> RemoteBundles() => _remote?.Player switch
    {
        SpotifyRemote => ["com.spotify.client"],
        AppleMusicRemote => ["com.apple.Music"],
        BrowserTabRemote tab => tab.BundlePrefixes,
        _ => [],
    };

    private static string RemoteName(RemoteApp app) => app switch
    {
        RemoteApp.AppleMusic => "Apple Music",
        RemoteApp.Tidal => "TIDAL",
        _ => app.ToString(),
    };

    private static void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            throw new RemoteProblem("Lucent couldn't open a web browser to sign in with.", ex);
        }
    }

    /// <summary>Every fifth tick, starts listening again when the web player plays but nothing has been heard from it.</summary>
    private void WatchListening()
    {
        // The watch runs on every fifth call. With no capture at all, it only tries to start
        // listening.
        if (++_listeningWatchTicks % 5 != 0) return;

        if (_systemAudio == null)
        {
            UpdateListening();
            return;
        }

        // A player turned (almost) all the way down is expected to be silent
        bool playing = _remote is { State: { IsPlaying: true, IsElsewhere: false } state } &&
            state.Volume is not (<= 0.01);

        if (_listeningWatchdog.ShouldRestart(playing, _player.Capture.HeardNothingFor(ListeningWatchdog.FirstWait)))
        {
            // Only the first restart since sound was last heard is logged, so a silent player
            // doesn't fill the log.
            if (_listeningWatchdog.RestartsSinceSound == 1)
                ErrorLog.Write("Visuals listening",
                    $"Heard nothing from {_remote?.Player.Name} while it played, so listening started again.");

            _systemAudio.Dispose();
            _systemAudio = null;
            _listeningTo = null;
            UpdateListening();
        }
    }

    private void StopStreaming()
    {
        _signingIn?.Cancel();
        _remote?.Dispose();
        _remote = null;
        ShowWhereItPlays();
        _systemAudio?.Dispose();
        _systemAudio = null;
        StopInputListening();
    }

    // Tempo and key

    private void SetUpTempoKey()
    {
        var filler = new TempoKeyFiller(
            path => _player.IsCurrentFile(path) || string.Equals(_player.QueuedPath, path, StringComparison.OrdinalIgnoreCase),
            _player.RunWithFileReleasedAsync,
            runOnMain: a => Dispatcher.UIThread.Post(a))
        { OnPlay = _settings.FillMissingTempoAndKey, ScanLibrary = _settings.FillTempoAndKeyInLibrary };

        filler.Filled += OnTagsSaved;
        filler.StatusChanged += (_, _) => ShowTempoKeyState();
        // The filler gets the library again each time its tags finish loading.
        _library.TagsLoaded += (_, _) => filler.SetLibrary(_library.Items);
        _tempoKey = filler;
    }

    private void OnTempoKeySwitched(object sender, RoutedEventArgs e)
    {
        _settings.FillMissingTempoAndKey = FillTempoKeySwitch.IsChecked ?? false;
        _settings.FillTempoAndKeyInLibrary = FillTempoKeyLibrarySwitch.IsChecked ?? false;
        _settings.Save();

        if (_tempoKey is not null)
        {
            _tempoKey.OnPlay = _settings.FillMissingTempoAndKey;
            _tempoKey.ScanLibrary = _settings.FillTempoAndKeyInLibrary;

            // Turning filling on fills the song playing now at once.
            if (_settings.FillMissingTempoAndKey && _current != null)
                _tempoKey.Played(_current.Track.Path);
        }

        ShowTempoKeyState();
    }

    private void ShowTempoKeyState()
    {
        FillTempoKeySwitch.IsChecked = _settings.FillMissingTempoAndKey;
        FillTempoKeyLibrarySwitch.IsChecked = _settings.FillTempoAndKeyInLibrary;
        // Filling the library depends on filling on play, so its switch is enabled only while that
        // is on.
        FillTempoKeyLibrarySwitch.IsEnabled = _settings.FillMissingTempoAndKey;

        string status = _tempoKey?.Status ?? string.Empty;
        TempoKeyStatusText.Text = status;
        TempoKeyStatusText.IsVisible = status.Length > 0;
    }

    private void OnToggleArtwork(object sender, RoutedEventArgs e)
    {
        ToggleArtwork();
    }

    private void ToggleArtwork()
    {
        ArtToggle.IsChecked = ArtworkWindow.Toggle(this, _player, _settings, _current?.Track);

        if (_remote != null)
            ArtworkWindow.ShowRemote(_remote.State?.Track, _remote.Artwork);
        else
            ShowStationArtwork();
    }

    private void OnArtworkOpenChanged(object sender, EventArgs e)
    {
        ArtToggle.IsChecked = ArtworkWindow.IsOpen;
        // Windows closing during shutdown don't overwrite the saved artwork setting.
        if (!IsShuttingDown) _settings.ShowArtwork = ArtworkWindow.IsOpen;
    }

    private void OnNowPlayingEditInfo(object sender, RoutedEventArgs e)
    {
        if (_current != null)
            EditInfo([_current.Track.Path]);
    }

    /// <summary>The info editor for whatever music is being worked on - selected library rows, list rows, or the songs in the list when nothing specific is selected.</summary>
    private void EditInfoForSelection()
    {
        // The list that has keyboard focus decides which selection is used.
        if (_libraryWindow.LibraryView.IsKeyboardFocusWithin && _libraryWindow.LibraryView.SelectedItems?.Count > 0)
            EditInfo(_libraryWindow.SelectedLibraryItems().Select(item => item.Path));
        else if (_queue.PlaylistView.IsKeyboardFocusWithin && _queue.PlaylistView.SelectedItems?.Count > 0)
            EditInfo(_queue.SelectedEntries().Select(entry => entry.Track.Path));
        else if (_current != null)
            EditInfo([_current.Track.Path]);
        else
            EditInfo(_queue.SelectedEntries().Select(entry => entry.Track.Path));
    }

    /// <summary>Opens the info editor for the given songs, leaving out what isn't a file - nothing opens when none is.</summary>
    public void EditInfo(IEnumerable<string> paths)
    {
        List<string> files = Track.FilesOnly(paths);

        // When none of the paths is a file, nothing opens.
        if (files.Count > 0)
            TrackInfoWindow.Open(this, _player, _settings, files);
    }
}
