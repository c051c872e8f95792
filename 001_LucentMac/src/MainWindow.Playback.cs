/*
 * Routes the player's transport commands (next, previous, shuffle, repeat, ratings, play/pause,
 * stop), keyboard and wheel input, and the seek bar, time and now-playing display. Most commands
 * are offered first to a remote source through RemoteTakes, then to a radio station, and only then
 * to the local queue and player. The flags _isDraggingSeek and _updatingSeekBar are shared by the
 * seek handlers and UpdatePosition, so that code writing the bar is not mistaken for the user
 * seeking. Closing saves state, detaches window events and disposes services in turn. Beat maps
 * are analysed off the UI thread and kept in a bounded cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Lucent;
using Lucent.Audio;
using Lucent.Layout;
using Lucent.Library;
using Lucent.Mac.Editor;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Radio;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class MainWindow
{
    /// <summary>Start the next track, in the chosen order, wrapping if asked.</summary>
    private void PlayNext(bool wrap)
    {
        // With no streamed track, a remote source gets the command first; when RemoteTakes returns
        // true, nothing local changes.
        if (_streamed == null && RemoteTakes(remote => remote.NextAsync()))
        {
            return;
        }
        if (_station != null)
        {
            StepStation(1);
            return;
        }
        // When SkipWithinTrack returns true the step is finished and the queue position stays
        // where it is.
        if (SkipWithinTrack(true))
        {
            return;
        }
        if (_playlist.Count == 0)
        {
            return;
        }
        // An up-next entry already held is played unless it only repeats the current track; in
        // that case, or when none is held, ChooseNext picks one using wrap.
        UpNext? next = _upNext is { RepeatsCurrent: false } kept ? kept : ChooseNext(wrap);
        if (next == null)
        {
            // ChooseNext returning null means there is nothing left to play, so playback stops
            // rather than looping.
            StopAtEnd();
            return;
        }
        if (next.StartsNewRound)
        {
            // Starting a new round clears the shuffle history, so PlayPrevious can only step back
            // through tracks from this round.
            _shuffleHistory.Clear();
        }
        PlayEntry(next.Entry);
    }

    private void StopAtEnd()
    {
        // Unlike StopPlayback, this leaves editors, remotes and stations alone and does not
        // refresh the position display.
        _player.Stop();
        UpdatePlayPauseButton();
    }

    private void PlayPrevious()
    {
        // Same order as PlayNext: a remote takes the command only when no track is streamed.
        if (_streamed == null && RemoteTakes(remote => remote.PreviousAsync()))
        {
            return;
        }
        // Past the first few seconds, a streamed track restarts instead of stepping back.
        if (_streamed != null && ShownPosition > TimeSpan.FromSeconds(3)
            && RemoteTakes(remote => remote.SeekAsync(TimeSpan.Zero)))
        {
            return;
        }
        if (_station != null)
        {
            StepStation(-1);
            return;
        }
        if (_playlist.Count == 0)
        {
            return;
        }
        if (SkipWithinTrack(false))
        {
            return;
        }
        // A local track past three seconds restarts instead of stepping back, matching the
        // streamed rule above.
        if (_player.HasTrack && _player.Position > TimeSpan.FromSeconds(3))
        {
            _player.Position = TimeSpan.Zero;
            return;
        }
        if (_settings.Shuffle && _current != null)
        {
            // History example: [A, B, C] with C current gives index 2, so B plays and C is
            // removed, leaving [A, B]. An index of 0 or -1 falls through to queue order.
            int index = _shuffleHistory.IndexOf(_current);
            if (index > 0)
            {
                PlaylistEntry back = _shuffleHistory[index - 1];
                _shuffleHistory.RemoveAt(index);
                PlayEntry(back);
                return;
            }
        }
        // If _current is not in the queue, IndexOf gives -1 and Math.Max turns -2 into 0. On the
        // first entry, 0 - 1 also clamps to 0, so the first entry plays again.
        int current = _current == null ? 0 : _playlist.IndexOf(_current);
        PlayEntry(_playlist[Math.Max(0, current - 1)]);
    }

    private void OnToggleShuffle(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ToggleShuffle();

    private void ToggleShuffle()
    {
        if (_streamed == null && RemoteTakes(remote => remote.ToggleShuffleAsync()))
        {
            return;
        }
        // The history restarts holding only the current track, so a back-step right after toggling
        // falls through to queue order. Any up-next choice is dropped because it was made under
        // the old order.
        _settings.Shuffle = !_settings.Shuffle;
        _shuffleHistory.Clear();
        if (_current != null)
        {
            _shuffleHistory.Add(_current);
        }
        ForgetUpNext();
        UpdateShuffleRepeatButtons();
        _settings.Save();
    }

    private void OnCycleRepeat(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CycleRepeat();

    private void CycleRepeat()
    {
        if (_streamed == null && RemoteTakes(remote => remote.CycleRepeatAsync()))
        {
            return;
        }
        // The cycle is Off, All, One, then Off again; any other value also goes to Off.
        _settings.Repeat = _settings.Repeat switch
        {
            RepeatMode.Off => RepeatMode.All,
            RepeatMode.All => RepeatMode.One,
            _ => RepeatMode.Off,
        };
        // The held up-next entry depends on the repeat mode, so it is discarded and chosen again
        // later.
        ForgetUpNext();
        UpdateShuffleRepeatButtons();
        _settings.Save();
    }

    private void OnThumbUp(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ThumbUp();
    private void OnThumbDown(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ThumbDown();

    private void ThumbUp()
    {
        // Only a remote with HasRating gets the command; the buttons are refreshed either way.
        if (_remote is { HasRating: true })
        {
            RemoteTakes(remote => remote.ThumbUpAsync());
        }
        UpdateShuffleRepeatButtons();
    }

    private void ThumbDown()
    {
        if (_remote is { HasRating: true })
        {
            RemoteTakes(remote => remote.ThumbDownAsync());
        }
        UpdateShuffleRepeatButtons();
    }

    private void UpdateShuffleRepeatButtons()
    {
        // A remote that rates but neither shuffles nor repeats shows its thumbs in
        // place of the shuffle and repeat buttons.
        bool rated = _remote is { HasRating: true } && _remote.HasShuffle == false && _remote.HasRepeat == false;
        ShuffleButton.IsVisible = !rated;
        RepeatButton.IsVisible = !rated;
        ThumbUpButton.IsVisible = rated;
        ThumbDownButton.IsVisible = rated;
        if (rated)
        {
            // rated is true only when _remote is non-null, which is what the ! relies on. A
            // missing State leaves both thumbs unchecked.
            ThumbUpButton.IsChecked = _remote!.State?.Rating == SongRating.Up;
            ThumbDownButton.IsChecked = _remote.State?.Rating == SongRating.Down;
            ToolTip.SetTip(ThumbUpButton, _remote.ThumbUpTip);
            ToolTip.SetTip(ThumbDownButton, _remote.ThumbDownTip);
        }

        ShuffleButton.IsChecked = ShownShuffle;
        RepeatButton.IsChecked = ShownRepeat != RepeatMode.Off;
        RepeatOneBadge.IsVisible = ShownRepeat == RepeatMode.One;
        // The remote's own tooltips apply only while no track is streamed; otherwise the local
        // texts below describe _settings.
        if (_remote != null && _streamed == null)
        {
            ToolTip.SetTip(ShuffleButton, _remote.ShuffleTip);
            ToolTip.SetTip(RepeatButton, _remote.RepeatTip);
            return;
        }
        ToolTip.SetTip(ShuffleButton, _settings.Shuffle ? "Shuffle is on (S)" : "Shuffle (S)");
        ToolTip.SetTip(RepeatButton, _settings.Repeat switch
        {
            RepeatMode.All => "Repeating the whole queue. Click to repeat just this track (R)",
            RepeatMode.One => "Repeating this track. Click to stop repeating (R)",
            _ => "Repeat is off. Click to repeat the whole queue (R)",
        });
    }

    private void OnPlayPause(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => TogglePlayPause();
    private void OnStop(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => StopPlayback();

    private void StopPlayback()
    {
        // Editors are stopped before anything else, even when a remote then takes the stop.
        AudioTools.StopEditors();
        // Unlike next and previous, stop is offered to a remote whether or not a track is
        // streamed.
        if (RemoteTakes(remote => remote.StopAsync()))
        {
            return;
        }
        if (_station != null)
        {
            StopStation();
            return;
        }
        _player.Stop();
        UpdatePlayPauseButton();
        UpdatePosition();
    }

    private void OnNext(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => PlayNext(true);
    private void OnPrevious(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => PlayPrevious();

    private void TogglePlayPause()
    {
        if (RemoteTakes(remote => remote.PlayPauseAsync()))
        {
            return;
        }
        if (_station is RadioStation station)
        {
            // A station that is playing or still tuning is stopped; an idle one is started again
            // from _radioList.
            if (_player.IsPlaying || _tuning != null)
            {
                StopStation();
                return;
            }
            PlayStation(station, _radioList);
            return;
        }
        if (!_player.HasTrack)
        {
            // With nothing loaded, the queue's selected entry plays, or else the first entry; an
            // empty queue with no selection does nothing.
            if ((_queue.PlaylistView.SelectedItem as PlaylistEntry ?? _playlist.FirstOrDefault()) is { } entry)
            {
                PlayEntry(entry);
            }
            return;
        }
        if (_player.IsPlaying)
        {
            _player.Pause();
        }
        else
        {
            _player.Play();
        }
        UpdatePlayPauseButton();
    }

    private void OnPreviewKeyDown(
        object? sender,
        Avalonia.Input.KeyEventArgs e)
    {
        // When KeyForPane returns true the pane has used the key and no shortcut runs.
        if (KeyForPane(e))
        {
            return;
        }
        HandleShortcut(e);
    }

    /// <summary>The shortcuts, for whichever window has the keys.</summary>
    public void HandleShortcut(
        Avalonia.Input.KeyEventArgs e)
    {
        // A key already handled elsewhere, for example by another window passing it on, is
        // skipped.
        if (e.Handled)
        {
            return;
        }
        if (e.Key == Avalonia.Input.Key.I && e.KeyModifiers == Avalonia.Input.KeyModifiers.Meta)
        {
            EditInfoForSelection();
            e.Handled = true;
            return;
        }
        // Meta+0 is taken only while the player is enlarged; otherwise it reaches the rest of the
        // checks.
        if ((e.Key == Avalonia.Input.Key.D0 || e.Key == Avalonia.Input.Key.NumPad0)
            && e.KeyModifiers == Avalonia.Input.KeyModifiers.Meta && PlayerIsEnlarged)
        {
            NormalPlayerSize();
            e.Handled = true;
            return;
        }
        // Media keys are matched before the text-box test, so they work even while typing.
        if (MediaCommandFor(e.Key) is { } media)
        {
            RunMediaCommand(media, true);
            e.Handled = true;
            return;
        }
        // The keys type into any field — left out of it, they're about the player.
        if (e.Source is Avalonia.Controls.TextBox
            || e.KeyModifiers is Avalonia.Input.KeyModifiers.Control or Avalonia.Input.KeyModifiers.Alt
                or Avalonia.Input.KeyModifiers.Meta)
        {
            return;
        }
        // Each case that runs ends in e.Handled = true after the switch. Shift alone passes the
        // test above, which is what Shift+F11, Shift+D and Shift+T use.
        switch (e.Key)
        {
            case Avalonia.Input.Key.Space:
                TogglePlayPause();
                break;
            case Avalonia.Input.Key.Z:
                PlayPrevious();
                break;
            case Avalonia.Input.Key.X:
                PlayNext(true);
                break;
            case Avalonia.Input.Key.F11:
                if (e.KeyModifiers == Avalonia.Input.KeyModifiers.Shift)
                {
                    ToggleLucentFullScreen();
                }
                else
                {
                    _visuals.ToggleFullscreen();
                }
                break;
            // Escape is taken only while visuals are fullscreen; otherwise it goes to the default
            // branch.
            case Avalonia.Input.Key.Escape when _visuals.IsFullscreen:
                _visuals.ToggleFullscreen();
                break;
            case Avalonia.Input.Key.N:
                _visuals.ChangePreset(+1);
                break;
            case Avalonia.Input.Key.B:
                _visuals.PreviousPreset();
                break;
            case Avalonia.Input.Key.V:
                _visuals.TogglePresetPicker();
                break;
            case Avalonia.Input.Key.A:
                _visuals.ToggleAutoCycle();
                // The switch is set from _settings.AutoCycle after the toggle, so the control
                // shows the stored value.
                AutoCycleSwitch.IsChecked = _settings.AutoCycle;
                break;
            case Avalonia.Input.Key.F:
                _visuals.ToggleFavorite();
                break;
            case Avalonia.Input.Key.H:
                ToggleTrackFavorite();
                break;
            case Avalonia.Input.Key.W:
                ToggleWindow(_visuals);
                break;
            case Avalonia.Input.Key.Q:
                ToggleWindow(_queue);
                break;
            case Avalonia.Input.Key.D:
                if (e.KeyModifiers == Avalonia.Input.KeyModifiers.Shift)
                {
                    TidyLayout();
                }
                else
                {
                    ArrangeWindows();
                }
                break;
            case Avalonia.Input.Key.G:
                FillScreen();
                break;
            case Avalonia.Input.Key.K:
                ShrinkWindows();
                break;
            case Avalonia.Input.Key.L:
                ToggleWindow(_libraryWindow);
                break;
            case Avalonia.Input.Key.J:
                ToggleLink();
                break;
            case Avalonia.Input.Key.U:
                ToggleSingleWindow();
                break;
            case Avalonia.Input.Key.S:
                ToggleShuffle();
                break;
            case Avalonia.Input.Key.T:
                if (e.KeyModifiers == Avalonia.Input.KeyModifiers.Shift)
                {
                    ThumbDown();
                }
                else
                {
                    ThumbUp();
                }
                break;
            case Avalonia.Input.Key.R:
                CycleRepeat();
                break;
            case Avalonia.Input.Key.C:
                ToggleArtwork();
                break;
            case Avalonia.Input.Key.E:
                ToggleEqualizer();
                break;
            case Avalonia.Input.Key.Y:
                ToggleAnalyzer();
                break;
            case Avalonia.Input.Key.P:
                ToggleVideo();
                break;
            case Avalonia.Input.Key.O:
                // The window is activated before the options or sources popup opens.
                Activate();
                ToggleOptions();
                break;
            case Avalonia.Input.Key.M:
                Activate();
                ToggleSources(SourcesButton);
                break;
            default:
                // An unmodified key that maps to a layout number with a saved layout opens that
                // layout.
                if (e.KeyModifiers == Avalonia.Input.KeyModifiers.None
                    && LayoutNumber(e.Key) is { } number
                    && SavedLayouts.ForKey(_settings.Layouts, number) is { } layout)
                {
                    OpenLayout(layout);
                    break;
                }
                // Returning here leaves e.Handled false, so the key can still be used elsewhere.
                return;
        }
        e.Handled = true;
    }

    private void OnPreviewMouseWheel(
        object? sender,
        Avalonia.Input.PointerWheelEventArgs e)
    {
        // The wheel is left alone while the options popup is open or the pointer is over a pane.
        if (OptionsPopup.IsOpen || PaneAt(e.Source) != null)
        {
            return;
        }
        // Small deltas add up. For example 0.4, 0.4 and 0.4 reach 1.2, which gives one step and
        // leaves 0.2. Truncation works toward zero, so -1.7 gives -1 and keeps -0.7.
        _wheel += e.Delta.Y;
        int steps = (int)Math.Truncate(_wheel);
        if (steps != 0)
        {
            _wheel -= steps;
            // Each step is 5% of volume, capped at three steps (15%) per event, and the result is
            // clamped to 0 through 1.
            VolumeSlider.Value = Math.Clamp(VolumeSlider.Value + (Math.Sign(steps) * 0.05 * Math.Min(Math.Abs(steps), 3)), 0, 1);
        }
        e.Handled = true;
    }

    private void OnVolumeChanged(
        object? sender,
        Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // While _showingVolume is set, the slider change is not passed on to any output.
        if (_showingVolume)
        {
            return;
        }
        // The bar drives the computer volume when it is flagged to, or when there is no remote and
        // BarIsComputerVolume holds.
        if (_barShowsComputerVolume || (_remote == null && BarIsComputerVolume))
        {
            SetComputerVolume(e.NewValue);
            VolumeText.Text = $"{e.NewValue * 100:0}%";
            return;
        }
        if (_remote != null)
        {
            if (_remote.HasVolume)
            {
                _remote.SetVolume(e.NewValue);
                VolumeText.Text = $"{e.NewValue * 100:0}%";
            }
            else
            {
                ShowVolume();
            }
            return;
        }
        // Local playback takes the value as a float, and it is kept in _settings as well.
        _player.Volume = (float)e.NewValue;
        _settings.Volume = e.NewValue;
        // This can be raised before VolumeText exists.
        if (VolumeText != null)
        {
            VolumeText.Text = $"{e.NewValue * 100:0}%";
        }
    }

    private void OnSeekDragStarted()
    {
        // A drag only counts while the bar is enabled, so a disabled bar never seeks on release.
        if (SeekBar.IsEnabled)
        {
            _isDraggingSeek = true;
        }
    }

    private void OnSeekDragCompleted()
    {
        if (!_isDraggingSeek)
        {
            return;
        }
        _isDraggingSeek = false;
        // The seek happens once, on release, from the bar's final value.
        SeekTo(TimeSpan.FromSeconds(SeekBar.Value));
    }

    private void OnSeekValueChanged(
        object? sender,
        Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // UpdatePosition sets _updatingSeekBar around its own writes, so those never trigger a
        // seek.
        if (_updatingSeekBar)
        {
            return;
        }
        if (_isDraggingSeek)
        {
            // During a drag only the time text follows the thumb; the seek waits for
            // OnSeekDragCompleted.
            ShowTime(TimeSpan.FromSeconds(e.NewValue), ShownDuration);
            return;
        }
        // Arrows and clicks on the track, which skip the drag entirely.
        SeekTo(TimeSpan.FromSeconds(e.NewValue));
    }

    private void OnTimeClick(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
        {
            ToggleRemainingTime();
        }
    }

    private void ToggleRemainingTime()
    {
        _settings.ShowRemainingTime = !_settings.ShowRemainingTime;
        _settings.Save();
        UpdatePosition();
    }

    private void OnMeterClick(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
        {
            CycleMeter();
        }
    }

    private void CycleMeter()
    {
        _settings.Meter = _settings.Meter switch
        {
            MeterMode.Bars => MeterMode.Off,
            MeterMode.Off => MeterMode.Scope,
            _ => MeterMode.Bars,
        };
        _meter.Mode = _settings.Meter;
        _settings.Save();
    }

    private void UpdatePosition()
    {
        // Don't fight the user while they are scrubbing.
        if (_isDraggingSeek)
        {
            return;
        }
        TimeSpan duration = ShownDuration;
        TimeSpan position = ShownPosition;
        _updatingSeekBar = true;
        SeekBar.IsEnabled = ShownHasTrack && duration > TimeSpan.Zero;
        // Maximum is at least 1, so a zero-length source still has a valid range and the bar is
        // disabled by the line above. Value is clamped so a position past the end cannot exceed
        // the range.
        SeekBar.Maximum = Math.Max(1, duration.TotalSeconds);
        SeekBar.Value = Math.Min(position.TotalSeconds, SeekBar.Maximum);
        _updatingSeekBar = false;
        ShowTime(position, duration);
        UpdatePlayState();
    }

    private void ShowTime(TimeSpan position, TimeSpan duration)
    {
        // Remaining time needs a known duration. For example, 3:00 long at 0:45 shows "-" followed
        // by TimeFormat of 2:15.
        TimeText.Text = _settings.ShowRemainingTime && duration > TimeSpan.Zero
            ? "-" + TimeFormat.Format(duration - position)
            : TimeFormat.Format(position);
    }

    private void UpdatePlayPauseButton()
    {
        bool playing = ShownIsPlaying;
        PlayPauseIcon.Data = (Avalonia.Media.Geometry?)this.FindResource(playing ? "PauseIcon" : "PlayIcon");

        // The triangle's optical centre is left of its bounding box.
        PlayPauseIcon.Margin = playing ? new(0) : new(2, 0, 0, 0);
        UpdatePlayState();
        UpdateMediaControls();
        UpdateIconControls();
    }

    private void UpdatePlayState()
    {
        // Playing shows the small play icon. A loaded track with a position above zero counts as
        // paused. Anything else shows stop.
        string icon = ShownIsPlaying
            ? "PlaySmallIcon"
            : ShownHasTrack && ShownPosition > TimeSpan.Zero
                ? "PauseIcon"
                : "StopIcon";
        PlayStateIcon.Data = (Avalonia.Media.Geometry?)this.FindResource(icon);
    }

    /// Fill the player's title and track details from what the current source has.
    private void ShowNowPlaying(Track? track)
    {
        // A remote, then a station, supplies the title display instead of the track; the local
        // details below are skipped.
        if (_remote != null)
        {
            ShowRemote();
            UpdateMediaControls();
            return;
        }
        if (_station != null)
        {
            ShowStation();
            UpdateMediaControls();
            return;
        }
        // Streamed tracks get no artwork here, so null is passed for them.
        ArtworkWindow.ShowTrack(track is { IsStreamed: true } ? null : track);
        UpdateMediaControls();
        UpdateTrackFavoriteButton();
        if (track == null)
        {
            SetMarquee("Nothing playing");
            TrackDetails.Text = _playlist.Count == 0 ? "Drop music here, or open Sources to begin" : $"{_playlist.Count} in the queue";
            ToolTip.SetTip(TrackDetails, null);
            Title = "Lucent";
            return;
        }
        string now = string.IsNullOrEmpty(track.Artist) ? track.Title : $"{track.Artist} – {track.Title}";
        // The number shown is 1-based. A current entry missing from the queue gives -1 + 1 = 0, so
        // no number appears; the third entry of a 2:30 track shows "3. Artist – Title" followed by
        // its DurationText in brackets.
        int position = _current == null ? 0 : _playlist.IndexOf(_current) + 1;
        SetMarquee(position > 0 ? $"{position}. {now}{(track.Duration > TimeSpan.Zero ? $" ({track.DurationText})" : string.Empty)}" : now);
        string details = track.AudioDetails;
        // Streamed tracks say where they play; local ones show their audio details, or the file
        // name when there are none.
        TrackDetails.Text = track.IsStreamed ? "Plays in Spotify"
            : string.IsNullOrEmpty(details) ? Path.GetFileName(track.Path) : details;
        ToolTip.SetTip(TrackDetails, track.Path);
        Title = now + TitleSuffix;
    }

    private void SetMarquee(string text)
    {
        NowPlayingText.Text = text;
        NowPlayingRepeat.Text = text;
        UpdateMarquee();
    }

    private void OnMarqueeSizeChanged(
        object? sender,
        Avalonia.Controls.SizeChangedEventArgs e)
    {
        UpdateMarquee();
    }

    private void UpdateMarquee()
    {
        // Every text or size change restarts the scroll from the left edge with a fresh clock.
        _marqueeDistance = 0;
        _marqueeClock.Reset();
        Avalonia.Controls.Canvas.SetLeft(MarqueeStrip, 0);
        NowPlayingText.Measure(Avalonia.Size.Infinity);
        double text = NowPlayingText.DesiredSize.Width;
        double area = MarqueeArea.Bounds.Width;
        // Before layout the area width is 0, so nothing scrolls; OnMarqueeSizeChanged runs this
        // again once the area has a size.
        if (area <= 0 || text <= area)
        {
            NowPlayingRepeat.IsVisible = false;
            return;
        }
        NowPlayingRepeat.IsVisible = true;
        NowPlayingRepeat.Margin = new(MarqueeGap, 0, 0, 0);
        // The scroll distance is the text width plus the gap, so after one loop the repeated copy
        // sits exactly where the first began.
        _marqueeDistance = text + MarqueeGap;
        _marqueeClock.Start();
    }

    private void StepMarquee()
    {
        if (_marqueeDistance <= 0)
        {
            return;
        }
        const double HoldAtStart = 2.0;
        // Example: distance 300 at speed 60 gives a 7 s loop. The first 2 s hold at 0; at 4.5 s,
        // left is -300 × 2.5 / 5 = -150.
        double loop = HoldAtStart + (_marqueeDistance / MarqueeSpeed);
        double phase = _marqueeClock.Elapsed.TotalSeconds % loop;
        double left = phase < HoldAtStart ? 0 : -_marqueeDistance * (phase - HoldAtStart) / (loop - HoldAtStart);
        Avalonia.Controls.Canvas.SetLeft(MarqueeStrip, left);
    }

    private async void ShowError(string message, Exception ex)
    {
        // The button is refreshed before the dialog is awaited, so it reflects the failed state
        // while the message is open.
        UpdatePlayPauseButton();
        await MessageWindow.ShowAsync(this, message + "\n\nDetails: " + ex.Message, "Lucent", MessageButtons.Ok, MessageResult.None);
    }

    public void ShowStores()
    {
        StoreWindow.Open(
            this,
            _stores,
            _settings);
    }

    /// Put a finished recording where the library would have it.
    public void AddRecordingToLibrary(string path)
    {
        // A recording in a folder not yet linked to a library folder is marked as together before
        // the folder is linked.
        string? folder = System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder) == false)
        {
            if (LibraryFolderList.LinkedFolderOf(_settings.LibraryFolders, folder) == null)
            {
                LibraryFolderList.SetTogether(_settings.LibraryFoldersTogether, folder, true);
            }
            LinkLibraryFolder(folder);
        }
    }

    private void LinkLibraryFolder(string folder)
    {
        // The counts before and after Add show whether anything changed; only then are settings
        // saved and the library told about the new folders.
        int folders = _settings.LibraryFolders.Count;
        int hidden = _settings.HiddenLibraryFolders.Count;
        LibraryFolderList.Add(_settings.LibraryFolders, _settings.HiddenLibraryFolders, folder);
        if (_settings.LibraryFolders.Count != folders || _settings.HiddenLibraryFolders.Count != hidden)
        {
            _settings.Save();
            _library.SetFolders(_settings.LibraryFolders, _settings.HiddenLibraryFolders, _settings.LibraryFiles, _settings.LibraryFoldersTogether);
        }
    }

    private void OnClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
    {
        // Placements are saved while the windows are still open, before IsShuttingDown is set.
        SavePlacements();
        IsShuttingDown = true;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        // Handlers added to the tool windows and AudioTools are removed so they stop calling into
        // this closed window.
        TrackInfoWindow.TagsSaved -= OnTagsSaved;
        ArtworkWindow.OpenChanged -= OnArtworkOpenChanged;
        AnalyzerWindow.OpenChanged -= OnAnalyzerOpenChanged;
        VideoWindow.OpenChanged -= OnVideoOpenChanged;
        AudioTools.MainPlayerChanged -= OnMainPlayerChanged;
        AudioTools.FilesReplaced -= OnTagsSaved;
        EqualizerWindow.StreamingActionClicked -= OnStreamingEqualizerAction;
        SaveQueue();
        // The library window's collapsed folders are read before the tool windows are closed
        // below.
        _settings.CollapsedLibraryFolders = _libraryWindow.CollapsedFolders.ToList<string>();
        _settings.Save();
        foreach (Windows.ToolWindow window in ToolWindows)
        {
            window.Close();
        }
        _tempoKey?.Dispose();
        _library.Dispose();
        _stores.Dispose();
        _positionTimer.Stop();
        StopStreaming();
        StopRadio();
        _visualizer.Dispose();
        _player.Dispose();
        // The update install is arranged last, after the player and services are disposed.
        _updater.InstallOnExit(_restartIntoUpdate);
    }

    // ---- Beat analysis ------------------------------------------------------

    /// Keep the clock on what the player is actually doing, lagged to what is
    /// being heard.
    private void UpdateSongClock()
    {
        // The clock trails the player position by 0.15 s and is floored at 0, so a position of 0.1
        // s reports 0.
        double heard = _player.Position.TotalSeconds - 0.15;
        _visualizer.SongClock.Update(_player.CurrentPath, Math.Max(0, heard), _player.IsPlaying);
    }

    /// Beat maps kept; past this many the oldest goes.
    const int BeatMapCacheSize = 50;

    private async void FindBeats(string path)
    {
        // A search still running for an earlier track is cancelled first.
        _beatSearch?.Cancel();
        // Normalized, so one file is cached under one spelling.
        string key = System.IO.Path.GetFullPath(path);
        if (_beatMaps.TryGetValue(key, out BeatMap? cached))
        {
            // A cached map is applied at once, with no analysis.
            _visualizer.SongClock.SetBeats(path, cached);
            return;
        }
        // The local copy lets the finally block tell whether a newer search has replaced this one.
        var search = _beatSearch = new CancellationTokenSource();
        BeatMap map;
        try
        {
            map = await Task.Run(() => BeatMap.Analyze(path, search.Token), search.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled or failed analysis stores nothing and leaves the clock without new
            // beats.
            return;
        }
        catch (Exception)
        {
            // A file that cannot be read or decoded simply plays without a beat map.
            return;
        }
        finally
        {
            // _beatSearch is cleared only if it is still this search; a newer one stays in place.
            if (_beatSearch == search)
            {
                _beatSearch = null;
            }
            search.Dispose();
        }
        // Only new keys are queued, so each key appears once in the order queue.
        if (_beatMaps.ContainsKey(key) == false)
        {
            _beatMapOrder.Enqueue(key);
        }
        _beatMaps[key] = map;
        // Example: storing the 51st key makes the count 51, so the oldest key is dequeued and its
        // map removed.
        while (_beatMapOrder.Count > BeatMapCacheSize && _beatMapOrder.TryDequeue(out string? stale))
        {
            _beatMaps.Remove(stale);
        }
        _visualizer.SongClock.SetBeats(path, map);
    }

    /// <summary>Whether the classic player is what is on screen.</summary>
    private bool IsClassic => _settings.ClassicSkin != null && _classicView != null;
}
