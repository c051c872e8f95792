/*
 * Connects a streaming-app remote, loads music files and folders, asks macOS to make Lucent the
 * default player, and looks up Apple Music links. ConnectRemote builds one remote player for the
 * chosen app, signing in to Spotify first if needed. It then replaces any current remote control,
 * hooks its change event and refreshes the window. LoadPathsAsync claims each path in the shared
 * _loadingPaths set for the length of the load, so overlapping calls skip paths already in
 * progress. The default-player and link helpers run their blocking or network work off the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Lucent.Mac.Interop;
using Lucent.Mac.Streaming;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    /// <summary>Connects to a streaming app and takes over controlling it, signing in to Spotify first when
    /// no account is saved and signing in is wanted.</summary>
    private async void ConnectRemote(RemoteApp app, bool signIn = true, StreamedSong? streamed = null)
    {
        // The pending play request is taken and cleared first, so it runs at most once. It is
        // dropped if connecting fails or is cancelled, and it runs only when its app matches.
        var playing = _playWhenConnected;
        _playWhenConnected = null;
        IRemotePlayer control;
        try
        {
            switch (app)
            {
                case RemoteApp.Spotify:
                    var token = Lucent.Mac.Streaming.SpotifyAccount.Load();
                    if (token is null)
                    {
                        // With no saved account and signing in not wanted, the remembered app is
                        // reset to None and saved, and nothing connects.
                        if (!signIn)
                        {
                            _settings.RemoteApp = RemoteApp.None;
                            _settings.Save();
                            return;
                        }
                        // _signingIn holds the sign-in's cancellation source only while it runs.
                        // It is cleared in finally. Cancelling it ends the method quietly through
                        // the OperationCanceledException handler.
                        _signingIn = new CancellationTokenSource();
                        try
                        {
                            token = await Lucent.Streaming.SpotifySignIn.SignInAsync(StreamingHttp, OpenInBrowser, _signingIn.Token);
                        }
                        finally
                        {
                            _signingIn = null;
                        }
                        Lucent.Mac.Streaming.SpotifyAccount.Save(token);
                        SpotifyAccountChanged();
                        Activate();
                    }
                    control = new SpotifyRemote(StreamingHttp, token, Lucent.Mac.Streaming.SpotifyAccount.Save, new SpotifyAppRemote());
                    break;
                case RemoteApp.AppleMusic:
                    control = new AppleMusicRemote();
                    break;
                case RemoteApp.YouTube:
                    control = new YouTubeRemote(StreamingHttp);
                    break;
                case RemoteApp.Tidal:
                    control = new TidalRemote(StreamingHttp);
                    break;
                case RemoteApp.SoundCloud:
                    control = new SoundCloudRemote(StreamingHttp);
                    break;
                case RemoteApp.Pandora:
                    control = new PandoraRemote(StreamingHttp);
                    break;
                // Any other value, such as None, returns without touching the current remote.
                default:
                    return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception problem)
        {
            // A RemoteProblem's message is shown as it is. Any other error gets a lead-in naming
            // the app.
            var explained = problem is RemoteProblem
                ? problem.Message
                : $"Lucent couldn't connect to {RemoteName(app)}. {problem.Message}";
            await MessageWindow.ShowAsync(this, explained, "Lucent", MessageButtons.Ok, MessageResult.None);
            return;
        }

        // When connecting for a streamed song and the current entry changed meanwhile, the new
        // control is disposed and the existing remote is kept.
        if (streamed is not null && _current != streamed.Entry)
        {
            control.Dispose();
            return;
        }
        // The old remote is dropped without pausing it, and the local player is paused, so only
        // the new remote plays.
        StopControllingRemote(pause: false);
        if (_player.IsPlaying)
            _player.Pause();
        _streamed = streamed;
        // Only app-wide connects, those with no streamed song, are saved to settings and read the
        // remote's list.
        if (streamed is null)
        {
            _settings.RemoteApp = app;
            _settings.Save();
        }
        // One SharperCover is created on first use and reused by every later connect.
        _remote = new RemoteControl(control, _sharperCover ??= new SharperCover(StreamingHttp)) { ReadsList = streamed is null };
        _remote.Changed += OnRemoteChanged;
        _libraryWindow.RemoteAppChanged();
        // The pending action's task is started but not awaited.
        if (playing is var (wantedApp, then) && wantedApp == app)
            _ = then(_remote);
        UpdateListening();
        ShowRemote();
        ShowWhereItPlays();
        UpdateShuffleRepeatButtons();
    }

    /// <summary>Loads songs from files and folders that aren't loading already, with a progress notice when a
    /// folder is among them; null when there was nothing new to load.</summary>
    private async Task<List<Track>?> LoadPathsAsync(IReadOnlyList<string> paths, Control? over, string done)
    {
        var input = new List<string>();
        var keys = new List<string>();
        foreach (var path in paths)
        {
            var key = MusicFiles.Key(path);
            // Add returns false for a key already loading, so the same folder dropped twice while
            // the first load runs gives null the second time.
            if (_loadingPaths.Add(key))
            {
                input.Add(path);
                keys.Add(key);
            }
        }
        if (input.Count == 0)
            return null;

        Toast.Busy? busy = null;
        try
        {
            over ??= this;
            Action<MusicLoadProgress>? report = null;
            // The busy toast appears only when a folder is among the inputs. Progress arrives from
            // the background thread, so updates are posted to the UI thread.
            if (MusicFiles.AnyFolder(input))
            {
                var shown = Toast.ShowBusy(over, new MusicLoadProgress(0, 0, false).Text);
                report = progress => Dispatcher.UIThread.Post(() => shown.Update(progress.Text, progress.Fraction));
                busy = shown;
            }

            var tracks = await Task.Run(() => MusicFiles.Load(input, report));
            // The result toast shows only in the folder case. Loads of files alone finish with no
            // notice.
            if (busy is not null)
            {
                busy.Close();
                Toast.Show(over, tracks.Count switch
                {
                    0 => "No music found there",
                    1 => $"{done} 1 song",
                    _ => $"{done} {tracks.Count:N0} songs"
                });
            }
            return tracks;
        }
        finally
        {
            // This covers a failed load. On success the toast was already closed above. Keys are
            // always released so the paths can be loaded again.
            busy?.Close();
            foreach (var key in keys)
                _loadingPaths.Remove(key);
        }
    }

    /// <summary>Asks macOS to open audio files with Lucent, and tells how that went.</summary>
    private async void MakeDefaultPlayer(bool everyType)
    {
        // The buttons stay disabled while macOS asks about each type, and finally enables them
        // again even on error.
        DefaultPlayerButtons.IsEnabled = false;
        DefaultPlayerStatusText.Text = "macOS asks about each file type: click Use for Lucent, or Keep to stop.";
        DefaultPlayerStatusText.IsVisible = true;
        try
        {
            var change = await Task.Run(() => LaunchServices.MakeDefault(everyType));
            // A kept type such as ".flac" is shown as "FLAC". With no change at all,
            // CouldNotMakeDefault is shown.
            DefaultPlayerStatusText.Text = change.Kept is { } kept
                ? $"You kept your app for {kept.TrimStart('.').ToUpperInvariant()} files, so Lucent " + $"stopped asking. {DefaultPlayerState()}"
                : change.Any ? DefaultPlayerState() : CouldNotMakeDefault;
        }
        catch (Exception problem)
        {
            ErrorLog.Write("Making Lucent the default player", problem);
            DefaultPlayerStatusText.Text = CouldNotMakeDefault;
        }
        finally
        {
            DefaultPlayerButtons.IsEnabled = true;
        }
    }

    /// <summary>The song's address in Apple Music, looked up through the song-link service.</summary>
    private static async Task<string> AppleMusicLinkAsync(RemoteTrack track)
    {
        // The Apple Music remote is disposed once the awaited lookup finishes.
        using var apple = new AppleMusicRemote();
        return await SongLinks.FindAsync(StreamingHttp, apple, track, CancellationToken.None);
    }

}
