/*
 * Ties the player window to Last.fm, to saved window layouts and to listening to an outside input
 * for the visuals. For Last.fm it works out what is being listened to now, from another app, a
 * station or a playing file in that order, and keeps the title bar heart for another app's song in
 * step with a lookup that a newer song or a click cancels. One button signs in to Last.fm, cancels
 * a sign in under way, or signs out. Layouts are captured from the live windows and settings, and
 * opened in two steps: settings and which windows are open first, then placement, locks and full
 * screen or single window once the dispatcher is idle. Input listening keys its state on the input
 * id and channel, so a choice that failed is not tried again until either of them changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Lastfm;
using Lucent.Layout;
using Lucent.Mac.Audio;
using Lucent.Mac.Lastfm;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Radio;
using Lucent.Settings;
using Lucent.Streaming;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Lucent.Mac;

/// <summary>
/// The player window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// What is being listened to now, as Last.fm counts it: the song another app plays, the song
    /// on the station, or the playing file. Null when nothing counts.
    /// </summary>
    private Lucent.Lastfm.Listening? NowListening()
    {
        // Another app comes before a station and a file. Once it is set, the other branches are
        // never reached, even when its song can't be counted.
        if (_remote != null)
        {
            RemoteState state;
            RemoteTrack remoteTrack;
            ScrobbleSong song;
            // Each assignment runs only if the test before it passed. So the setting being off, no
            // state, no track, or FromApp returning null all end in null.
            if (!_settings.LastfmScrobbleApps || (state = _remote.State) == null || (remoteTrack = state.Track) == null || (song = ScrobbleSong.FromApp(_settings.RemoteApp, remoteTrack)) == null)
            {
                return null;
            }
            // The app's own position is passed, not the player's.
            return new Lucent.Lastfm.Listening(song, state.IsPlaying, state.PositionNow);
        }
        if (_station != null)
        {
            // The stream's own now playing text wins. The live show's title is used only when the
            // stream has none and the show is a song.
            string nowPlaying = _radioStream?.NowPlaying;
            if (nowPlaying == null)
            {
                LiveShow show = _liveShow;
                nowPlaying = show != null && show.IsSong ? show.Title : null;
            }
            // When the text can't be split into an artist and a title, nothing is counted.
            var (artist, title) = SplitSong(nowPlaying);
            if (!_settings.LastfmScrobbleRadio || artist == null || title == null)
            {
                return null;
            }
            // A station song has no album, album artist or length, so empty strings and a zero
            // duration fill those places. The last flag is false here, where a file passes true,
            // and no position is given.
            return new Lucent.Lastfm.Listening(new ScrobbleSong(artist, title, "", TimeSpan.Zero, "", false), _player.IsPlaying, null);
        }
        Lucent.Playlist.Track track = _current?.Track;
        // A current playlist entry alone isn't enough; the player must also have a track loaded.
        if (track == null || !_player.HasTrack)
        {
            return null;
        }
        // A tag length of zero or less falls back to what the player measured. A file tagged with
        // no length that plays for 3:41 is counted as 3:41.
        TimeSpan duration = track.Duration > TimeSpan.Zero ? track.Duration : _player.Duration;
        return new Lucent.Lastfm.Listening(new ScrobbleSong(track.Artist, track.Title, track.Album, duration, track.Tags.AlbumArtist, true), _player.IsPlaying, _player.Position);
    }

    /// <summary>
    /// Passes a love or unlove from the Library to Last.fm only for the file playing now. Nothing
    /// is sent when signed out, while a station plays, or when none of the given paths matches the
    /// current track's path, compared without regard to case.
    /// </summary>
    private void LoveOnLastfm(System.Collections.Generic.IEnumerable<string> paths, bool favorite)
    {
        Scrobbler scrobbler = _scrobbler;
        if (scrobbler == null)
        {
            return;
        }
        if (_station != null)
        {
            return;
        }
        Lucent.Playlist.Track track = _current?.Track;
        if (track != null)
        {
            if (System.Linq.Enumerable.Contains<string>(paths, track.Path, System.StringComparer.OrdinalIgnoreCase))
            {
                scrobbler.LoveAsync(track.Artist, track.Title, favorite);
            }
        }
    }

    /// <summary>
    /// Marks what another app is playing, since the button like on the title bar is for a song that
    /// is played and not one in the Library. The look up for it is cancelled when the song changes.
    /// </summary>
    private void ShowRemoteHeart(Lucent.Streaming.RemoteTrack track)
    {
        // The state is reset only when there is no song, when none was marked before, or when this
        // is a different song. A repeat call for the same song keeps _heartLoved, which is how
        // LookUpLove and ToggleRemoteLove redraw the heart without losing the answer.
        if (track == null || _heartSong == null || !_heartSong.IsSameSong(track))
        {
            _heartSong = track;
            _heartLoved = false;
            // Cancelling the old lookup marks its answer as stale. LookUpLove then drops it
            // instead of showing the old song's heart on the new one.
            _heartLookup?.Cancel();
            _heartLookup = null;
            if (track != null)
            {
                Scrobbler scrobbler = _scrobbler;
                // A lookup is started only when signed in and when the app's track counts as a
                // song.
                if (scrobbler != null && ScrobbleSong.FromApp(_settings.RemoteApp, track) != null)
                {
                    _heartLookup = new CancellationTokenSource();
                    LookUpLove(scrobbler, track, _heartLookup);
                }
            }
        }
        // Worked out again on every call, because signing in or out can happen without the song
        // changing.
        bool allowed = track != null && _scrobbler != null && ScrobbleSong.FromApp(_settings.RemoteApp, track) != null;
        // The tip asks to sign in when signed out, and says only songs count when the track isn't
        // one. Otherwise it offers love or take back, following _heartLoved.
        ShowHeart(allowed && _heartLoved, allowed, !allowed ? ((_scrobbler == null) ? "Sign in to Last.fm in Options to love the songs other apps play" : "Only songs can be loved on Last.fm") : (_heartLoved ? "Take back your love for this song on Last.fm (H)" : "Love this song on Last.fm (H)"));
    }

    /// <summary>
    /// Asks Last.fm whether the song is loved and shows the answer through ShowRemoteHeart, which
    /// keeps the answer because the song is the same.
    /// </summary>
    private async void LookUpLove(Lucent.Lastfm.Scrobbler scrobbler, Lucent.Streaming.RemoteTrack track, System.Threading.CancellationTokenSource lookup)
    {
        bool loved = await scrobbler.IsLovedAsync(track.Artist, track.Title, lookup.Token);
        // The answer is kept only if this lookup is still the current one and wasn't cancelled. A
        // song change replaces _heartLookup and a click cancels it; either one makes the answer
        // stale.
        if (!((_heartLookup != lookup) || lookup.IsCancellationRequested))
        {
            _heartLoved = loved;
            ShowRemoteHeart(_heartSong);
        }
    }

    /// <summary>
    /// Loves or takes back love for the song another app is playing, straight away, and puts it
    /// back if Last.fm said no.
    /// </summary>
    private async void ToggleRemoteLove()
    {
        Scrobbler scrobbler = _scrobbler;
        Lucent.Streaming.RemoteTrack track;
        // Nothing is done when signed out, when no song is marked, or when the marked track isn't
        // a song Last.fm can count.
        if (scrobbler == null || (track = _heartSong) == null || ScrobbleSong.FromApp(_settings.RemoteApp, track) == null)
        {
            return;
        }
        // Flipped before the request, so the heart changes at once.
        bool love = _heartLoved = !_heartLoved;
        // Cancels a lookup still under way, so its later answer can't undo this click.
        _heartLookup?.Cancel();
        ShowRemoteHeart(track);
        bool accepted = await scrobbler.LoveAsync(track.Artist, track.Title, love);
        // Put back only when Last.fm turned the change down and the same song is still marked. If
        // the song changed meanwhile, the old answer no longer matters.
        if (!accepted && (_heartSong?.IsSameSong(track) ?? false))
        {
            _heartLoved = !love;
            ShowRemoteHeart(track);
        }
    }

    /// <summary>
    /// Signing Lucent in through Last.fm's own page in the browser, since that is the only place a
    /// Last.fm account can be signed in to, and asking somewhere else would ask someone to hand over
    /// their password. The button waits, and its caption says to go to the browser.
    /// </summary>
    private async void OnLastfmSignIn(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // While a sign in is under way, a click cancels it. When signed in, a click signs out.
        // Otherwise it starts a sign in.
        if (_lastfmSigningIn != null)
        {
            _lastfmSigningIn.Cancel();
            return;
        }
        if (_settings.LastfmUser != null)
        {
            SignOutOfLastfm();
            ShowLastfmState();
            return;
        }
        // Clears the last problem so it doesn't show beside the waiting caption.
        _lastfmProblem = null;
        // Set before ShowLastfmState so the caption and button switch to waiting and Cancel.
        _lastfmSigningIn = new System.Threading.CancellationTokenSource();
        ShowLastfmState();
        try
        {
            // A cancel from the button ends quietly. Any other cancellation falls through, like
            // HttpRequestException, to the connection message. A LastfmProblem shows Last.fm's own
            // message.
            Lucent.Lastfm.LastfmSession session = await Lucent.Lastfm.LastfmClient.SignInAsync(StreamingHttp, OpenInBrowser, _lastfmSigningIn.Token);
            // The session key and the user name are both stored and saved before StartScrobbling
            // runs.
            LastfmAccount.Save(session.Key);
            _settings.LastfmUser = session.UserName;
            _settings.Save();
            StartScrobbling();
        }
        catch (System.OperationCanceledException) when (_lastfmSigningIn.IsCancellationRequested)
        {
        }
        catch (Lucent.Lastfm.LastfmProblem problem)
        {
            _lastfmProblem = problem.Message;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is System.OperationCanceledException)
        {
            _lastfmProblem = "Couldn't reach Last.fm. Check your internet connection and try again.";
        }
        finally
        {
            // Runs on every way out, including a cancel. The button therefore always goes back to
            // Sign in or Sign out, and the next click starts afresh.
            _lastfmSigningIn.Dispose();
            _lastfmSigningIn = null;
            ShowLastfmState();
        }
    }

    /// <summary>Forgetting the Last.fm sign in.</summary>
    private void SignOutOfLastfm()
    {
        // The scrobbler is told to forget before the stored account is cleared and the settings
        // are saved as signed out.
        _scrobbler?.Forget();
        _scrobbler = null;
        LastfmAccount.Clear();
        _settings.LastfmUser = null;
        _settings.Save();
        // Clearing the marked song makes the next ShowRemoteHeart start from scratch, with the
        // sign in tip instead of an old loved state.
        _heartSong = null;
        UpdateTrackFavoriteButton();
    }

    /// <summary>
    /// Opens the signed in user's Last.fm profile page. Nothing happens when signed out.
    /// </summary>
    private void OnLastfmProfile(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        string lastfmUser = _settings.LastfmUser;
        if (lastfmUser != null)
        {
            // The user name is escaped, so spaces or slashes in it stay part of the one path
            // segment.
            OpenInBrowser("https://www.last.fm/user/" + Uri.EscapeDataString(lastfmUser));
        }
    }

    /// <summary>Changing what Last.fm counts is kept at once and picked up by the next song.</summary>
    private void OnLastfmSwitched(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A switch with no value counts as off.
        _settings.LastfmScrobbleApps = LastfmAppsSwitch.IsChecked ?? false;
        _settings.LastfmScrobbleRadio = LastfmRadioSwitch.IsChecked ?? false;
        _settings.Save();
    }

    /// <summary>Shows what Last.fm says about the account, for signing in and for problems with it.</summary>
    private void ShowLastfmState()
    {
        // With no Last.fm app in this build, a sign in can't be started at all.
        bool hasApp = Lucent.Lastfm.LastfmClient.App != null;
        string lastfmUser = _settings.LastfmUser;
        // Waiting wins over signed in, which wins over not signed in. The last case shows the no
        // app note when the build has none.
        LastfmAccountText.Text = (_lastfmSigningIn != null) ? "Say yes to Lucent on the Last.fm page that opened in your browser. Lucent waits here for the answer." : ((lastfmUser != null) ? ("Signed in as " + lastfmUser + ".") : (hasApp ? "Not signed in." : "This copy of Lucent wasn't built with a Last.fm app to sign in with."));
        LastfmSignInButton.Content = ((_lastfmSigningIn != null) ? "Cancel" : ((lastfmUser != null) ? "Sign out" : "Sign in to Last.fm"));
        // Left enabled when signed in even without an app, so signing out is still possible.
        LastfmSignInButton.IsEnabled = hasApp || lastfmUser != null;
        LastfmProfileButton.IsVisible = lastfmUser != null && _lastfmSigningIn == null;
        // A problem from the last sign in is shown first. Otherwise the scrobbler's status is
        // shown, but only while signed in. With neither, the line is hidden.
        string text = (_lastfmProblem ?? ((lastfmUser != null) ? _scrobbler?.Status : null));
        LastfmStatusText.Text = text;
        LastfmStatusText.IsVisible = text != null;
        // The switches are set from settings each time, so they match after a sign out or a failed
        // sign in.
        LastfmAppsSwitch.IsChecked = _settings.LastfmScrobbleApps;
        LastfmRadioSwitch.IsChecked = _settings.LastfmScrobbleRadio;
    }

    /// <summary>
    /// Everything the Saved layouts menus need: the saved layouts as they are now, and the acts.
    /// </summary>
    private void SetUpSavedLayouts()
    {
        // Handed over as a function, not a list, so the menu reads the layouts again each time and
        // sees saves, renames and deletes.
        SavedLayoutsMenu.Layouts = () => _settings.Layouts;
        SavedLayoutsMenu.Open = OpenLayout;
        SavedLayoutsMenu.Save = SaveLayout;
        SavedLayoutsMenu.Rename = RenameLayout;
        SavedLayoutsMenu.Delete = DeleteLayout;
    }

    /// <summary>
    /// The number along the top row of the keyboard, or along the keypad, that a Saved Layouts slot
    /// at the front of the menu is keyboard shortcut for, counted from one so that it looks like the
    /// key it is.
    /// </summary>
    private static int? LayoutNumber(Avalonia.Input.Key key)
    {
        // Subtracting the zero key makes the result read as the digit: D3 gives 3, and NumPad7
        // gives 7. This relies on each key range running in order. Zero is never a slot.
        if (key >= Key.D1 && key <= Key.D9)
        {
            return key - Key.D0;
        }
        if (key >= Key.NumPad1 && key <= Key.NumPad9)
        {
            return key - Key.NumPad0;
        }
        return null;
    }

    /// <summary>
    /// Asks for a name, then stores the current windows as a new layout, or in place of a layout
    /// found under that name.
    /// </summary>
    private async void SaveLayout(Avalonia.Controls.Window over)
    {
        string name = await PromptWindow.AskAsync(over, "Save layout", $"Keep the windows exactly where they are, so that you can come back to them. A name is all a layout needs.", "Save", UnusedLayoutName(), delegate (string answer)
        {
            Lucent.Layout.SavedLayout layout = Lucent.Layout.SavedLayouts.Find(_settings.Layouts, answer);
            return (layout == null) ? null : "There's already a layout with that name.";
        });
        // Null means the prompt was cancelled, and nothing is saved.
        if (name == null)
        {
            return;
        }
        Lucent.Layout.SavedLayout layout2 = Lucent.Layout.SavedLayouts.Find(_settings.Layouts, name);
        Lucent.Layout.SavedLayout replacement = CurrentLayout(name);
        if (layout2 == null)
        {
            _settings.Layouts.Add(replacement);
        }
        else
        {
            // Replaced at the same index, so the layout keeps its place in the menu and its number
            // key.
            _settings.Layouts[_settings.Layouts.IndexOf(layout2)] = replacement;
        }
        _settings.Save();
    }

    /// <summary>
    /// Suggests "Layout n", starting from one more than the number of layouts and counting up past
    /// names in use. With three layouts it suggests "Layout 4", or "Layout 5" if "Layout 4" is
    /// taken.
    /// </summary>
    private string UnusedLayoutName()
    {
        int number = _settings.Layouts.Count + 1;
        while (Lucent.Layout.SavedLayouts.Find(_settings.Layouts, "Layout " + number) != null)
        {
            number++;
        }
        return "Layout " + number;
    }

    /// <summary>Names a layout: only its name, since the windows are where they are saved for it.</summary>
    private async void RenameLayout(Avalonia.Controls.Window over, Lucent.Layout.SavedLayout layout)
    {
        // The layout's own name is allowed, so keeping the name as it was isn't a clash. Only
        // another layout's name is refused.
        string name = await PromptWindow.AskAsync(over, "Rename layout", "A new name for this layout.", "Rename", layout.Name, delegate (string answer)
        {
            Lucent.Layout.SavedLayout layout2 = Lucent.Layout.SavedLayouts.Find(_settings.Layouts, answer);
            return (layout2 == null || layout2 == layout) ? null : "There's already a layout with that name.";
        });
        // Saved only when a name was given and SavedLayouts.Rename reports that it renamed one.
        if (name != null && Lucent.Layout.SavedLayouts.Rename(_settings.Layouts, layout.Name, name))
        {
            _settings.Save();
        }
    }

    /// <summary>
    /// Deletes by name and saves. The toast shows only when a layout was removed.
    /// </summary>
    private void DeleteLayout(Lucent.Layout.SavedLayout layout)
    {
        if (Lucent.Layout.SavedLayouts.Delete(_settings.Layouts, layout.Name))
        {
            _settings.Save();
            Toast.Show(this, "Deleted " + layout.Name);
        }
    }

    /// <summary>
    /// The windows as they are now, under a name: every open window where it is on screen, which
    /// windows are locked, whether they are linked, full screen, the single window, and the size of
    /// the touch player.
    /// </summary>
    private Lucent.Layout.SavedLayout CurrentLayout(string name)
    {
        // The locked names and the swap lists are copied with ToList, so later changes to those
        // settings lists don't reach into the saved layout.
        SavedLayout layout = new SavedLayout
        {
            Name = name,
            Locked = System.Linq.Enumerable.ToList<string>((System.Collections.Generic.IEnumerable<string>)_settings.LockedWindows),
            Linked = _settings.LinkWindows,
            FullScreen = _settings.LucentFullScreen,
            FullScreenStyle = _settings.FullScreenStyle,
            FullScreenSwaps = System.Linq.Enumerable.ToList<List<string>>(System.Linq.Enumerable.Select<List<string>, List<string>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.List<string>>)_settings.FullScreenSwaps, delegate (List<string> swap)
            {
                return System.Linq.Enumerable.ToList<string>((System.Collections.Generic.IEnumerable<string>)swap);
            })),
            PlayerScale = _settings.PlayerScale
        };
        // Single window state is added only while in the single window. SaveSingleWindowPlace runs
        // first, so the settings hold where the single window is right now.
        if (InSingleWindow)
        {
            SaveSingleWindowPlace();
            layout.SingleWindow = true;
            WindowBounds singleWindowPlace = _settings.SingleWindowPlace;
            layout.SingleWindowPlace = singleWindowPlace != null ? Lucent.Layout.SavedLayouts.Copy(singleWindowPlace) : null;
            layout.SingleWindowStyle = _settings.SingleWindowStyle;
            layout.SingleWindowSwaps = System.Linq.Enumerable.ToList<List<string>>(System.Linq.Enumerable.Select<List<string>, List<string>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.List<string>>)_settings.SingleWindowSwaps, delegate (List<string> swap)
            {
                return System.Linq.Enumerable.ToList<string>((System.Collections.Generic.IEnumerable<string>)swap);
            }));
            layout.SingleWindowDividers = Lucent.Layout.PanelDividers.Copy(_settings.SingleWindowDividers);
            layout.SingleWindowSizes = System.Linq.Enumerable.ToDictionary<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, string, Lucent.Settings.WindowBounds>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>>)_settings.SingleWindowSizes, delegate (System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry)
            {
                return entry.Key;
            }, delegate (System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry)
            {
                return Lucent.Layout.SavedLayouts.Copy(entry.Value);
            });
        }
        // Each window's place comes from the first case that applies. That is its own place in
        // settings while in the single window, or its place from before full screen. Failing
        // those, it is the windowed place of the visuals while they are full screen, or else where
        // the window is on screen now.
        foreach (var (key, window) in TiledWindows())
        {
            // Inside the single window, the screen bounds aren't the windows' own places, so the
            // places kept in settings are used instead.
            if (InSingleWindow && _settings.Windows.TryGetValue(key, out var saved))
            {
                layout.Windows[key] = Lucent.Layout.SavedLayouts.Copy(saved);
            }
            else if (_settings.LucentFullScreen && _settings.WindowsBeforeFullScreen.TryGetValue(key, out var beforeFullScreen))
            {
                layout.Windows[key] = Lucent.Layout.SavedLayouts.Copy(beforeFullScreen);
            }
            else if (window == _visuals && _visuals.IsFullscreen && _settings.Windows.TryGetValue(key, out var windowed))
            {
                layout.Windows[key] = Lucent.Layout.SavedLayouts.Copy(windowed);
            }
            else
            {
                // Reads the live bounds as left, top, width and height.
                Avalonia.Rect rect = Lucent.Mac.Windows.Placement.BoundsOf(window);
                layout.Windows[key] = new WindowBounds
                {
                    Left = rect.X,
                    Top = rect.Y,
                    Width = rect.Width,
                    Height = rect.Height
                };
            }
        }
        return layout;
    }

    /// <summary>
    /// Takes the windows out of the single window and full screen and restores them all first, so
    /// the layout is applied to plain windows.
    /// </summary>
    public void OpenLayout(Lucent.Layout.SavedLayout layout)
    {
        LeaveSingleWindow();
        LeaveLucentFullScreen(putBack: false);
        RestoreAllWindows();
        // Every window the snapper knows is unlocked, iterating a copy of its list taken with
        // ToList.
        foreach (Avalonia.Controls.Window window in System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<Avalonia.Controls.Window>)_snapper.Windows))
        {
            Lucent.Mac.Windows.WindowLocks.SetLocked(window, locked: false);
        }
        // Lock names for windows that aren't open are dropped too. FinishOpeningLayout fills them
        // in again from the layout.
        _settings.LockedWindows.Clear();
        // ToggleLink runs only when the state differs, so linking ends up matching the layout.
        if (_settings.LinkWindows != layout.Linked)
        {
            ToggleLink();
        }
        _settings.FullScreenStyle = layout.FullScreenStyle;
        // The player scale is taken from the layout only when the player isn't classic.
        if (!IsClassic)
        {
            _settings.PlayerScale = layout.PlayerScale;
            ApplyPlayerSize();
        }
        // Places are fitted to this screen first. A window whose place is left out here isn't
        // placed later.
        Dictionary<string, WindowBounds> places = PlacesOnScreen(layout);
        foreach (System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry in places)
        {
            entry.Deconstruct(out var key, out var bounds);
            WindowBounds copy = Lucent.Layout.SavedLayouts.Copy(bounds);
            // Each place is stored undocked, and all are written to settings before any window is
            // opened or closed below.
            copy.Docked = false;
            _settings.Windows[key] = copy;
        }
        // The player is this window and is already open, so it is moved at once, using only the
        // left and top.
        if (places.TryGetValue("Player", out var player))
        {
            Lucent.Mac.Windows.Placement.MoveTo(this, player.Left, player.Top);
        }
        foreach (ToolWindow toolWindow in ToolWindows)
        {
            // A tool window is toggled only when its being shown differs from its having a place
            // in the layout. Open windows missing from the layout close, and closed windows in it
            // open.
            if (toolWindow.IsVisible != layout.Windows.ContainsKey(toolWindow.PlacementName))
            {
                ToggleWindow(toolWindow);
            }
        }
        // This reads as (open) != (in the layout), so the equalizer is toggled only when the two
        // differ. The analyzer and artwork below work the same way.
        if (EqualizerWindow.Current != null != layout.Windows.ContainsKey("Equalizer"))
        {
            ToggleEqualizer();
        }
        if (AnalyzerWindow.IsOpen != layout.Windows.ContainsKey("Analyzer"))
        {
            ToggleAnalyzer();
        }
        if (ArtworkWindow.IsOpen != layout.Windows.ContainsKey("Artwork"))
        {
            ToggleArtwork();
        }
        // Posted at idle priority, so the windows just opened are up before they are placed,
        // locked, or gathered into full screen or the single window.
        Dispatcher.UIThread.Post(delegate
        {
            FinishOpeningLayout(layout, places);
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Placing the windows once the ones just opened are up, then locking those the layout locked,
    /// and last going full screen or into the single window when the layout was saved that way.
    /// </summary>
    private void FinishOpeningLayout(Lucent.Layout.SavedLayout layout, System.Collections.Generic.Dictionary<string, Lucent.Settings.WindowBounds> places)
    {
        // Skipped if the app is closing by the time the posted work runs.
        if (IsShuttingDown)
        {
            return;
        }
        System.Collections.Generic.List<System.ValueTuple<string, Avalonia.Controls.Window>> tiled = TiledWindows();
        foreach (System.ValueTuple<string, Avalonia.Controls.Window> entry in tiled)
        {
            string key = entry.Item1;
            Avalonia.Controls.Window window = entry.Item2;
            if (places.TryGetValue(key, out var place))
            {
                // Windows that size themselves are only moved. The rest also get the layout's
                // width and height.
                if (SizesItself(window))
                {
                    Lucent.Mac.Windows.Placement.MoveTo(window, place.Left, place.Top);
                }
                else
                {
                    Place(window, place.Left, place.Top, place.Width, place.Height);
                }
            }
        }
        foreach (string name in layout.Locked)
        {
            // The default value tuple has a null window, so a locked name with no open window
            // takes the else branch.
            Avalonia.Controls.Window window = System.Linq.Enumerable.FirstOrDefault<System.ValueTuple<string, Avalonia.Controls.Window>>((System.Collections.Generic.IEnumerable<System.ValueTuple<string, Avalonia.Controls.Window>>)tiled, (System.Func<System.ValueTuple<string, Avalonia.Controls.Window>, bool>)((System.ValueTuple<string, Avalonia.Controls.Window> entry) => entry.Item1 == name)).Item2;
            if (window != null)
            {
                Lucent.Mac.Windows.WindowLocks.SetLocked(window, locked: true);
            }
            else if (!_settings.LockedWindows.Contains(name))
            {
                // A locked window that isn't open is remembered by name, and never added twice.
                _settings.LockedWindows.Add(name);
            }
        }
        // Full screen is checked before the single window, so a layout saved with both goes full
        // screen.
        if (layout.FullScreen)
        {
            EnterLucentFullScreen();
            // The swaps are copied into settings after entering full screen and before TileWindows
            // runs.
            _settings.FullScreenSwaps = System.Linq.Enumerable.ToList<System.Collections.Generic.List<string>>(System.Linq.Enumerable.Select<System.Collections.Generic.List<string>, System.Collections.Generic.List<string>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.List<string>>)layout.FullScreenSwaps, (System.Func<System.Collections.Generic.List<string>, System.Collections.Generic.List<string>>)((System.Collections.Generic.List<string> swap) => System.Linq.Enumerable.ToList<string>((System.Collections.Generic.IEnumerable<string>)swap))));
            TileWindows();
        }
        else if (layout.SingleWindow && !IsClassic)
        {
            // Only when not classic. MovedLike gets the saved single window place, the layout's
            // saved window places and the places fitted to this screen.
            _settings.SingleWindowPlace = Lucent.Layout.SavedLayouts.MovedLike(layout.SingleWindowPlace, layout.Windows, places);
            _settings.SingleWindowStyle = layout.SingleWindowStyle;
            _settings.SingleWindowSwaps = System.Linq.Enumerable.ToList<System.Collections.Generic.List<string>>(System.Linq.Enumerable.Select<System.Collections.Generic.List<string>, System.Collections.Generic.List<string>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.List<string>>)layout.SingleWindowSwaps, (System.Func<System.Collections.Generic.List<string>, System.Collections.Generic.List<string>>)((System.Collections.Generic.List<string> swap) => System.Linq.Enumerable.ToList<string>((System.Collections.Generic.IEnumerable<string>)swap))));
            _settings.SingleWindowDividers = Lucent.Layout.PanelDividers.Copy(layout.SingleWindowDividers);
            _settings.SingleWindowSizes = System.Linq.Enumerable.ToDictionary<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, string, Lucent.Settings.WindowBounds>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>>)layout.SingleWindowSizes, (System.Func<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, string>)((System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry) => entry.Key), (System.Func<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, Lucent.Settings.WindowBounds>)((System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry) => Lucent.Layout.SavedLayouts.Copy(entry.Value)));
            // All single window settings are filled before EnterSingleWindow runs.
            EnterSingleWindow();
        }
        else
        {
            // With neither full screen nor the single window, the windows' new places are saved.
            SavePlacements();
        }
        Toast.Show(this, layout.Name);
    }

    /// <summary>
    /// Where a layout's windows go on this screen: when the player would be off it, the whole
    /// layout is moved onto it; otherwise the windows that would be off screen are left out.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, Lucent.Settings.WindowBounds> PlacesOnScreen(Lucent.Layout.SavedLayout layout)
    {
        // Uses the work area of the screen this window is on.
        Avalonia.Rect rect = Lucent.Mac.Windows.Placement.WorkArea(this);
        Lucent.Layout.TileRect screen = new Lucent.Layout.TileRect(rect.X, rect.Y, rect.Width, rect.Height);
        // The whole layout is moved when its player is off screen, or when SavedLayouts.PlayerOn
        // says the player isn't on this work area.
        if (layout.Windows.TryGetValue("Player", out var player) && (!IsOnScreen(PaneToRect(player)) || !Lucent.Layout.SavedLayouts.PlayerOn(layout.Windows, screen)))
        {
            return Lucent.Layout.SavedLayouts.MovedOnto(layout.Windows, screen);
        }
        // Otherwise the places stay as saved, minus the windows that IsOnScreen rejects. A layout
        // with no Player entry always takes this path.
        return System.Linq.Enumerable.ToDictionary<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, string, Lucent.Settings.WindowBounds>(System.Linq.Enumerable.Where<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>>)layout.Windows, (System.Func<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, bool>)((System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry) => IsOnScreen(PaneToRect(entry.Value)))), (System.Func<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, string>)((System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry) => entry.Key), (System.Func<System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds>, Lucent.Settings.WindowBounds>)((System.Collections.Generic.KeyValuePair<string, Lucent.Settings.WindowBounds> entry) => Lucent.Layout.SavedLayouts.Copy(entry.Value)));
    }

    /// <summary>
    /// The input to listen to, with its pair of channels, or null when listening to other apps is
    /// off or no input is chosen in settings.
    /// </summary>
    private string WantedInput()
    {
        string listenInput;
        if (!_settings.ListenToOtherApps || (listenInput = _settings.ListenInput) == null)
        {
            return null;
        }
        // The id and the channel are joined into one key, so changing either reads as a new
        // choice. For example, input X on channel 2 gives "X#2".
        return $"{listenInput}#{_settings.ListenInputChannel}";
    }

    /// <summary>
    /// Starts, ends or restarts listening to the chosen input, as the settings ask. An input that
    /// failed is not tried again until the choice changes. True while what the visuals listen to is
    /// a chosen input.
    /// </summary>
    private bool UpdateInputListening()
    {
        string text = WantedInput();
        // A key that failed is treated as no input, so it isn't tried again until the id or the
        // channel changes.
        if (text != null && text == _inputFailed)
        {
            text = null;
        }
        // Nothing changed, so the method only reports whether a listener is running.
        if (text == _listeningToInput)
        {
            return _inputListening != null;
        }
        // Any other change stops the old listener before a new one starts, or before listening
        // ends.
        StopInputListening();
        if (text == null)
        {
            return false;
        }
        // Listening to an input takes the place of the system audio capture, which is disposed.
        _systemAudio?.Dispose();
        _systemAudio = null;
        _listeningTo = null;
        Lucent.Audio.InputFeed feed = null;
        try
        {
            // An input no longer in the list throws, so it takes the same failure path as a start
            // that fails.
            Lucent.Mac.Audio.RecordingInput input = System.Linq.Enumerable.FirstOrDefault(LiveInputs.ListForVisuals(), (Lucent.Mac.Audio.RecordingInput candidate) => candidate.Id == _settings.ListenInput) ?? throw new System.IO.IOException("The input isn't connected.");
            int inputChannels = LiveInputs.InputChannels(input.ObjectId);
            // The device rate is rounded. A rate of 0 or less falls back to 48000.
            int rate = (int)System.Math.Round(ExclusiveDevice.ReadRate(input.ObjectId));
            feed = new Lucent.Audio.InputFeed(_player.Capture, (rate > 0) ? rate : 48000);
            // The channel is clamped to the input's range. A setting of 4 on a two channel input
            // gives 1, and an input reporting no channels gives 0.
            _inputListening = LiveInput.Start(input, feed, System.Math.Clamp(_settings.ListenInputChannel, 0, System.Math.Max(0, inputChannels - 1)));
            // The fields are set only after Start succeeds.
            _inputFeed = feed;
            _listeningToInput = text;
            return true;
        }
        catch (System.Exception ex)
        {
            // The feed isn't stored yet, so it is disposed here. _listeningToInput stays null, so
            // the next call with the same settings turns the key into null, matches, and returns
            // false without trying again.
            feed?.Dispose();
            ErrorLog.Write("Visuals input", ex);
            Trace.WriteLine($"Couldn't listen to the input for the visuals: {ex}");
            _inputFailed = text;
            return false;
        }
    }

    /// <summary>
    /// Disposes the listener first and then the feed it was given. Clearing the key makes the next
    /// UpdateInputListening start afresh; _inputFailed is left as it is.
    /// </summary>
    private void StopInputListening()
    {
        _inputListening?.Dispose();
        _inputListening = null;
        _inputFeed?.Dispose();
        _inputFeed = null;
        _listeningToInput = null;
    }

    /// <summary>
    /// Shows what the visuals, meter and analyzer listen to while listening to other apps is on:
    /// every app's sound or the chosen input, with a hint on how to use it or why it failed.
    /// </summary>
    private void UpdateListenSource()
    {
        // The source button shows only while listening to other apps is on.
        ListenSourceButton.IsVisible = _settings.ListenToOtherApps;
        if (!_settings.ListenToOtherApps)
        {
            return;
        }
        // Falls back to "this Mac" when there is no default output name.
        string defaultOutputName = SystemAudio.DefaultOutputName() ?? "this Mac";
        // No chosen input means every app's sound.
        if (_settings.ListenInput == null)
        {
            ListenSourceName.Text = "Every app's sound";
            // The hint is set only when system audio capture is supported. Otherwise it keeps its
            // last text.
            if (SystemAudio.IsSupported)
            {
                ListenHint.Text = "The visuals, meter, and analyzer react to whatever is playing on " + defaultOutputName + ": Spotify, a browser, Ableton, a game. macOS asks once whether Lucent may record the Mac's sound. If a DAW plays to another interface, loop it back to an input and pick that input above.";
            }
            return;
        }
        string inputName = ListenInputName();
        ListenSourceName.Text = inputName;
        string wantedInput = WantedInput();
        // The failure text shows only when the key that failed is the one wanted now. Otherwise
        // the how to hint shows.
        ListenHint.Text = ((_inputFailed != null && _inputFailed == wantedInput) ? ("Lucent couldn't listen to " + inputName + ". Is it plugged in, and is Lucent allowed to use inputs (System Settings, Privacy & Security, Microphone)? Pick the input again to retry.") : ("The visuals, meter, and analyzer follow " + inputName + ". For a DAW on an RME interface, turn on Loopback for the output it plays to in TotalMix, and pick that output's channels here. macOS asks once whether Lucent may use inputs."));
    }

    /// <summary>What the chosen input is, for the notes and the badge.</summary>
    private string ListenInputName()
    {
        // Looks the input up by id, the same way UpdateInputListening does.
        Lucent.Mac.Audio.RecordingInput recordingInput = System.Linq.Enumerable.FirstOrDefault(LiveInputs.ListForVisuals(), (Lucent.Mac.Audio.RecordingInput candidate) => candidate.Id == _settings.ListenInput);
        if (recordingInput == null)
        {
            // A general phrase is used when the chosen input isn't listed.
            return "the chosen input";
        }
        // Up to two channels, the name alone is enough. With more, the pair is added: an eight
        // channel input on channel 2 reads as its name followed by ": inputs 3–4".
        if (LiveInputs.InputChannels(recordingInput.ObjectId) <= 2)
        {
            return recordingInput.Name;
        }
        return recordingInput.Name + ": " + PairName(_settings.ListenInputChannel);
    }

    /// <summary>Two channels, the way an audio interface names them to a musician, counted from one.</summary>
    private static string PairName(int first)
    {
        // first counts from zero, so 0 gives "inputs 1–2".
        return $"inputs {first + 1}–{first + 2}";
    }
}
