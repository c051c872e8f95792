/*
 * Routes window, player, playlist, pointer and timer events in the main window to other members of
 * the class, and exposes small getters and setters for its shared state. Most handlers only
 * forward to a single method. The playlist handler and the clock tick run several updates in a
 * fixed order. Window, pane and tile handlers feed the tiling layout, and the graphics toggles
 * flip a settings flag through ChangeGraphics.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lucent.Layout;
using Lucent.Mac.Audio;
using Lucent.Mac.Visualizer;
using Lucent.Playlist;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    private static readonly TimeSpan MediaKeyEcho = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// A fresh object instance, so it compares equal by reference only to itself.
    /// </summary>
    public static readonly object StationItemMark = new();

    private static readonly int[] CrossfadeChoices = [1, 2, 3, 5, 8, 10, 12];

    /// <summary>
    /// One client shared by all streaming requests; any request that runs past 15 seconds fails
    /// with a timeout instead of hanging.
    /// </summary>
    private static readonly HttpClient StreamingHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private void NotePlayerClosing(object? sender, EventArgs e)
    {
        SavePlacements();
    }

    private void OnPlayerResizeEnded(object? sender, EventArgs e)
    {
        OnPlayerResizeFinished();
    }

    private void OnPlayerLayoutChanged(object? sender, EventArgs e)
    {
        KeepPlayerShape();
    }

    private void OnPlaylistChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ShowQueueSize();
        // Drops shuffle-history entries that the playlist no longer contains, so the history only
        // refers to tracks still in the queue.
        _shuffleHistory.RemoveAll(entry => !_playlist.Contains(entry));
        // Clears any lined-up next track before the view is refreshed and the queue is saved.
        ForgetUpNext();
        ShowNowPlaying(_current?.Track);
        SaveQueueSoon();
    }

    private void OnPlayerTrackEnded(object? sender, EventArgs e)
    {
        OnTrackEnded();
    }

    private void OnPlayerTrackAdvanced(object? sender, EventArgs e)
    {
        OnTrackAdvanced();
    }

    private void OnPlayerVideoChanged(object? sender, EventArgs e)
    {
        OnVideoChanged();
    }

    private void OnPlaybackError(object? sender, Exception ex)
    {
        ShowError("Playback stopped because of an audio device error.", ex);
    }

    /// <summary>
    /// Runs these steps in this order on every tick, beginning with the position and clock display
    /// and ending with the listening watch.
    /// </summary>
    private void OnClockTick(object? sender, EventArgs e)
    {
        UpdatePosition();
        UpdateSongClock();
        LineUpNext();
        FollowStreamedSong();
        UpdateStationStatus();
        ObserveForScrobbling();
        FollowComputerVolume();
        WatchListening();
    }

    private void OnDisplayChanged(object? sender, DisplayInfo display)
    {
        _display = display;
        UpdateHdrHint();
    }

    private void OnPlayHereRequested(object? sender, EventArgs e)
    {
        RemoteTakes(remote => remote.PlayHereAsync());
    }

    private IReadOnlyList<string> GetStoreFolders()
    {
        return _stores.StoreFolders;
    }

    private void OnToolWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty)
        {
            OnToolWindowVisibilityChanged();
        }
    }

    private void OnPlayerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty)
        {
            // Passes the previous state along; the new state can be read from WindowState.
            OnPlayerWindowStateChanged(e.GetOldValue<WindowState>());

            if (WindowState == WindowState.Normal)
            {
                // Only a change that lands back on Normal triggers the width adjustment.
                KeepPlayerWidthSoon();
            }
        }
    }

    private void OnSeekPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        OnSeekDragStarted();
    }

    private void OnSeekPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        OnSeekDragCompleted();
    }

    /// <summary>
    /// Losing pointer capture without a release still ends the drag, so a seek drag cannot stay
    /// open.
    /// </summary>
    private void OnSeekCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        OnSeekDragCompleted();
    }

    private void OnSeekThumbDragStarted(object? sender, VectorEventArgs e)
    {
        OnSeekDragStarted();
    }

    private void OnSeekThumbDragCompleted(object? sender, VectorEventArgs e)
    {
        OnSeekDragCompleted();
    }

    private void SeekToFraction(double fraction)
    {
        // Scales the shown duration by the fraction; for example, 0.25 of a 200-second duration
        // seeks to 50 seconds.
        SeekTo(ShownDuration * fraction);
    }

    private void SetVolumePercent(double volume)
    {
        VolumeSlider.Value = volume;
    }

    private bool InGameMode()
    {
        return _settings.LucentFullScreen;
    }

    private bool PlayerResizable()
    {
        return PlayerIsEnlarged;
    }

    private void PreserveTileContent(Window window, RoutedEventArgs args)
    {
        // Windows with no tile kind are left out of tiling entirely.
        if (!TileKindOf(window).HasValue)
        {
            return;
        }

        // Handlers are attached only when Add reports the window as new, so repeated calls for one
        // window don't stack duplicate subscriptions.
        if (_tileFollowed.Add(window))
        {
            window.PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.IsVisibleProperty)
                {
                    TileSoon();
                }
            };
            window.Closed += (_, _) => TileSoon();
        }

        // Retiles on every call, including for windows that were already followed.
        TileSoon();
    }

    private (Window Window, TileWindow Tile) ToTile((string Name, Window Window) entry)
    {
        return (entry.Window, TileOf(entry.Name, entry.Window));
    }

    internal static Rect PaneToRect(WindowBounds place)
    {
        return new Rect(place.Left, place.Top, place.Width, place.Height);
    }

    private void StationPrevious(object? sender, RoutedEventArgs e)
    {
        UseListenSource(null, 0);
    }

    private void PlayNextByRequest()
    {
        PlayNext(true);
    }

    private Point PaneToWindow(double x, double y)
    {
        // TranslatePoint gives null when the pane area and the window have no common visual tree.
        Point? point = _paneArea.TranslatePoint(new Point(x, y), this);

        if (!point.HasValue)
        {
            // Falls back to the untranslated pane coordinates.
            return new Point(x, y);
        }

        return point.GetValueOrDefault();
    }

    private bool IsSingleWindow()
    {
        return InSingleWindow;
    }

    private bool IsNotClassic()
    {
        return !IsClassic;
    }

    private Control? PaneBoxOf(Window window)
    {
        // A window with no registered pane yields null rather than throwing.
        if (!_panes.TryGetValue(window, out Pane pane))
        {
            return null;
        }

        return pane.Box;
    }

    private void OnTileWindowPropertyChanged(Window window, AvaloniaPropertyChangedEventArgs e)
    {
        OnWindowShownOrHidden(window);
    }

    private bool IsRetileCandidate((string Name, Window Window) entry)
    {
        // The main window always qualifies; any other window qualifies only if it can be hosted.
        return entry.Window == this || Hostable(entry.Window);
    }

    private void OnPaneAreaSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        RetileSoon(false);
    }

    private bool IsNotPlayer((string Name, Window Window) entry)
    {
        return entry.Window != this;
    }

    private void OnPanelsDragCompleted(object? sender, PointerCaptureLostEventArgs e)
    {
        EndPanelDrag(false);
    }

    private bool IsChosenOutputDevice(OutputDevice device)
    {
        // Matches the device id against the id stored in settings.
        return device.Id == _settings.OutputDevice;
    }

    private void SetResolution(RenderResolution value)
    {
        // These setters write the setting directly, unlike the toggles below, which go through
        // ChangeGraphics.
        _settings.Resolution = value;
    }

    private void SetDetail(DetailLevel value)
    {
        _settings.Detail = value;
    }

    private void SetGlow(GlowLevel value)
    {
        _settings.Glow = value;
    }

    private void SetPower(PowerMode value)
    {
        _settings.Power = value;
    }

    private void OnBuildUpsClicked(object? sender, RoutedEventArgs e)
    {
        // Inverts the current flag inside ChangeGraphics, so each click switches it on or off.
        ChangeGraphics(() => _settings.BuildUpsAndDrops = !_settings.BuildUpsAndDrops);
    }

    private void OnMouseParticlesClicked(object? sender, RoutedEventArgs e)
    {
        ChangeGraphics(() => _settings.MouseMovesParticles = !_settings.MouseMovesParticles);
    }
}
