/*
 * Runs the main window's radio tuning, fetches songs and playlists from Spotify or Apple Music,
 * saves window layouts under number keys, puts the saved queue back at startup, and shows timed
 * song notices and the what's-new list. Tuning shares the fields _tuning, _station and
 * _radioStream with the rest of the window. Each new tune cancels the one before it, and only the
 * tune whose token source is still in _tuning may finish. Stream events are posted to
 * Dispatcher.UIThread before they touch any control.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Mac.Windows;
using Lucent.Audio;
using Lucent.Radio;
using Lucent.Streaming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucent.Layout;
using Lucent.Playlist;
using Lucent.Library;
using TagLib;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops remote control and local playback, forgets up-next and clears station state, then
    /// awaits TuneInWithBackupAsync, which may answer from a backup host. Only after that does it
    /// load, wire up and start the stream.
    /// </summary>
    async void BeginTuning(RadioStation station, IReadOnlyList<RadioStation> list)
    {
        station = FeaturedStations.Latest(station);
        StopControllingRemote(true);
        _tuning?.Cancel();
        // The source is stored before the first await, so a later call can cancel it, and checking
        // _tuning == cancel afterwards tells whether this call is still the newest.
        CancellationTokenSource cancel = _tuning = new();

        _player.Close();
        _radioStream = null;
        if (_current != null) { _current.IsCurrent = false; _current = null; _libraryWindow.ShowLocalPlaying(null); }
        ForgetUpNext();
        // A different station has its own host and its own logo.
        if (_station?.Id != station.Id) { _liveShow = null; _liveShowPicture = null; _liveShowCheckedAt = default; _radioLogo = null; LoadStationLogo(station); }
        _station = station;
        // An empty list becomes a one-station list, so _radioList always holds at least the tuned
        // station.
        _radioList = list.Count > 0 ? list : new[] { station };
        _radioProblem = null;
        _stationTrack = null;
        ShowStationChange();

        ILiveStream stream;
        RadioStation shown;
        try
        {
            (stream, shown) = await TuneInWithBackupAsync(station, cancel.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error)
        {
            // Only the newest tune reports a failure. RadioProblem messages are shown as they are,
            // and other errors get a prefix.
            if (_tuning == cancel) { _tuning = null; _radioProblem = error is RadioProblem ? error.Message : "Lucent couldn't play the station. " + error.Message; ErrorLog.Write("Radio", error); ShowStationChange(); }
            return;
        }

        // A newer tune or a changed station makes this stream stale, so it is disposed here
        // because nothing else will hold it.
        if (_tuning != cancel || _station != station) { stream.Dispose(); return; }
        _tuning = null;
        if (shown != station) _station = shown;                         // it answered from a backup host
        else if (stream is RadioStream row && RadioGuide.NamedByStream(station, row.StationName) is var named && named != station)
        { station = named; _station = named; }                          // and it is a different station than the one we tuned

        try { _player.Load(shown.StreamUrl, stream.Sound); }
        catch (Exception error)
        {
            _radioProblem = "Lucent couldn't play the station through your output."; ShowStationChange();
            ShowError(_radioProblem, error);
            return;
        }

        _radioStream = stream;
        if (stream is Lucent.Video.VideoStream video) video.PictureStarted += () => Dispatcher.UIThread.Post(() => VideoWindow.ShowVideo(video, _station?.Name));
        stream.TitleChanged += title => Dispatcher.UIThread.Post(() => ShowTitle(title));
        // Here station is the tuned one, or the one the stream named itself as, never the backup
        // host, so fallback starts from it.
        stream.Lost += error => Dispatcher.UIThread.Post(() => FallBackTo(station, error));
        _player.Play();
        RadioGuide.Remember(_settings, station);
        _settings.Save();
        // Not awaited, so playback and the status update don't wait on the play count.
        RadioDirectory.CountPlayAsync(station);
        ShowStationChange();                                            // and says which host
        OutputStatus.Text = DescribeOutput();
    }
    /// <summary>
    /// Returns null for any app other than Spotify or Apple Music. The Apple Music remote is
    /// disposed once its call ends.
    /// </summary>
    async Task<RemoteList?> RemoteSongsAsync(RemotePlaylist playlist, RemoteApp app)
    {
        switch (app)
        {
            case RemoteApp.Spotify:
                return await WithSpotifyAsync(spotify => spotify.PlaylistSongsAsync(playlist));
            case RemoteApp.AppleMusic:
                using (var apple = new Lucent.Mac.Streaming.AppleMusicRemote()) return await apple.SongsAsync(playlist, CancellationToken.None);
            default: return null;
        }
    }
    async Task<IReadOnlyList<RemotePlaylist>?> LoadRemotePlaylistsAsync(RemoteApp app)
    {
        switch (app)
        {
            case RemoteApp.Spotify:
                return await SpotifyPlaylistsAsync();
            case RemoteApp.AppleMusic:
                using (var remote = new Lucent.Mac.Streaming.AppleMusicRemote())
                {
                    try { return await remote.PlaylistsAsync(CancellationToken.None); }
                    catch (RemoteProblem problem) when (problem.Message.StartsWith("Open the Music app", StringComparison.Ordinal)) { return null; }
                }
            default: return null;
        }
    }
    public async void SaveCurrentLayoutForKey(Window over)
    {
        string? warned = null;
        // The check returns null to accept a name or a message to refuse it. A taken name is
        // refused once and remembered in warned, and pressing Save again with the same name
        // accepts it. For example, with "Studio" saved, typing "studio" warns first and replaces
        // it on the second press.
        string? name = await PromptWindow.AskAsync(over, "Save layout", "A name for the windows as they are now, such as Studio or Party. Your first nine layouts are on the keys 1 to 9.", "Save",
            UnusedLayoutName(), answer =>
            {
                string name = SavedLayouts.CleanName(answer);
                SavedLayout? taken = SavedLayouts.Find(_settings.Layouts, name);
                if (taken == null || string.Equals(warned, name, StringComparison.OrdinalIgnoreCase)) return null;
                warned = name;
                return $"There's already a layout called {taken.Name}. Press Save again to replace it.";
            });
        if (name == null) return;
        SavedLayout layout = CurrentLayout(name);
        SavedLayouts.Save(_settings.Layouts, layout);
        _settings.Save();
        // Null when the layout isn't among the first nine, so the toast then leaves out the key
        // hint.
        string? key = SavedLayouts.KeyOf(_settings.Layouts, layout);
        Lucent.Mac.Windows.Toast.Show(this, key != null ? $"Saved {layout.Name}. Press {key} to go back to it." : $"Saved {layout.Name}");
    }
    async void RestoreSavedQueue()
    {
        if (_previewing) return;
        // a track library can hold a great many tracks, so reading it off the disk
        // is kept off the running of the app
        (List<SavedSong> songs, int current) = await Task.Run(SavedQueue.Read);
        List<Track> tracks = await Task.Run(() => songs.Select(song => song.ToTrack()).OfType<Track>().ToList());
        // Marked as restored even when shutting down or when the queue is empty, so restoring
        // counts as done either way.
        _queueRestored = true;
        if (IsShuttingDown || tracks.Count == 0) return;
        IReadOnlyList<PlaylistEntry> entries = tracks.Select(track => new PlaylistEntry(track)).ToList();
        // Inserting at 0, 1, 2 and so on puts the restored tracks ahead of anything already
        // queued, in their saved order.
        for (int index = 0; index < entries.Count; index++) _playlist.Insert(index, entries[index]);
        // The saved current entry is selected only when its index is in range and nothing is
        // playing yet.
        if (current >= 0 && current < entries.Count && _current == null)
        {
            _queue.PlaylistView.SelectedItem = entries[current];
            _queue.PlaylistView.ScrollIntoView(entries[current]);
        }
    }
    async void AlertChange(string text)
    {
        // Each call bumps _songNotices. After four seconds, only the latest notice redraws. With
        // notices at 0s and 2s, the first delay sees 2 ≠ 1 and does nothing, and the second
        // redraws at 6s.
        int generation = ++_songNotices; _songNotice = text; _songNoticeUntil = DateTime.UtcNow + TimeSpan.FromSeconds(4); ShowRemote();
        Lucent.Mac.Windows.Toast.Show(this, text);
        await Task.Delay(TimeSpan.FromSeconds(4)); if (generation == _songNotices) ShowRemote();
    }
    async void ShowWhatsNew()
    {
        IReadOnlyList<string> changes = await _updater.WhatsNewAsync();
        // The list is only filled while the restart-to-update button is showing, and the panel
        // stays hidden when there are no changes.
        if (!RestartToUpdateButton.IsVisible) return;
        WhatsNewText.Text = string.Join("\n", changes.Select(change => "• " + change));
        WhatsNewPanel.IsVisible = changes.Count > 0;
    }
}
