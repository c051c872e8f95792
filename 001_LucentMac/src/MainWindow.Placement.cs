using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Lucent.Library;
using Lucent.Mac.Audio;
using Lucent.Mac.Updates;
using Lucent.Playlist;
using Lucent.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    private void OnLoaded(object? sender, EventArgs e)
    {
        // Marks the start-up pass so first-run sizing can count the queue as open before it is
        // shown.
        _openingWindows = true;
        foreach (var window in ToolWindows)
        {
            _snapper.Add(window);
            window.PropertyChanged += OnToolWindowPropertyChanged;
        }

        var remember = Saved("Player") is not null;
        // The layout depends on the size of what is open, so the windows are
        // arranged once all of that is known. The equalizer is restored first
        // so the other pieces can open beside and below it.
        if (!remember)
        {
            if (_settings.ShowEqualizer) OpenEqualizer();
            ArrangeFirstTime();
        }
        else
            foreach (var window in ToolWindows)
                RestorePlacement(window);

        if (_settings.ShowVisuals) ShowTool(_visuals);

        // Opening a window that has never been open puts it beside the player,
        // and opening a second one puts it against the first.
        if (_settings.ShowQueue)
        {
            if (Saved(_queue.PlacementName) is null)
                DockToPlayer(_queue);
            ShowTool(_queue);
        }
        if (_settings.ShowLibrary)
        {
            if (Saved(_libraryWindow.PlacementName) is null)
                DockToPlayer(_libraryWindow);
            ShowTool(_libraryWindow);
        }
        // On a restored layout the equalizer opens after the others; on first run it opened before
        // the arrangement.
        if (remember && _settings.ShowEqualizer) OpenEqualizer();
        ReopenSmallWindows();
        _openingWindows = false;
        UpdateWindowToggles();
        AlignBesidePlayerSoon();
        TileSoon();
        ReopenSingleWindow();
        ReopenEditor();
        Activate();

        // Track position animations on the current frame.
        RequestAnimationFrame(OnFrame);

        LayoutCheck.RunIfAsked(this, _visuals);

        _updater.UpdateReady += version => Dispatcher.UIThread.Post(() =>
        {
            ShowUpdateButton(version);
            ShowUpdateStatus(ReadyStatus(version), true);
        });
        _updater.Downloading += version => Dispatcher.UIThread.Post(() =>
            ShowUpdateStatus("Downloading Lucent " + version + "…", false));
        _updater.EveryBuild = _settings.EveryBuild;
        _updater.InstallAutomatically = _settings.InstallUpdatesAutomatically;
        _updater.RunAsync();

        RestoreSavedQueue();
        AddStarterMusic();
        StartOpeningFiles();
        StartStreaming();
    }

    private async void AddStarterMusic()
    {
        // Runs only once: the flag is cleared and saved before the install, so a failed or
        // interrupted install isn't retried next start.
        if (!_settings.AddStarterMusic || _previewing) return;
        _settings.AddStarterMusic = false;
        _settings.Save();

        var tracks = await Task.Run(() => StarterMusic.Install()
            .Select(Track.FromFile).ToList());
        // Nothing was installed, so no library folder is linked and nothing is queued.
        if (tracks.Count == 0) return;

        LinkLibraryFolder(StarterMusic.Folder);
        var first = new PlaylistEntry(tracks[0]);
        _playlist.Add(first);
        foreach (var track in tracks.Skip(1)) _playlist.Add(new PlaylistEntry(track));
        // Playback starts on the first starter track only when nothing is already loaded.
        if (!_player.HasTrack) PlayEntry(first);
    }

    private void ShowTool(Window window)
    {
        if (!window.IsVisible) window.Show(this);
    }

    private void OnPlayerSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Resizing to fit the single window makes the player the same tall as
        // that window, then gives it back its own height.
        if (_sizeFromSingleWindow) return;
        // Only a real height change of a normal-state player with a known previous size moves the
        // column; a first layout reports a previous height of zero.
        if (!e.HeightChanged || e.PreviousSize.Height <= 0 || WindowState != WindowState.Normal || InSingleWindow) return;
        ShiftColumnUnder(Top + e.PreviousSize.Height, e.NewSize.Height - e.PreviousSize.Height);
        AlignBesidePlayer();
    }

    // The windows stacked under the player's edge move with it instead of being
    // left covering it. The last one in the column is resized too when it
    // can be, so the stack keeps the space it had.
    private void ShiftColumnUnder(double edge, double delta)
    {
        var column = ColumnUnderPlayer(edge);
        var bottom = column.Count == 0 ? edge : Placement.Top(column[^1]) + Placement.SizeOf(column[^1]).Height;
        // The running result starts as the shift itself, so with no resizable last window the
        // windows below the column follow the move alone.
        var newBottom = delta;
        for (var i = 0; i < column.Count; i++)
        {
            var window = column[i];
            var height = Placement.SizeOf(window).Height;
            var top = Placement.Top(window) + delta;
            Placement.SetTop(window, top);
            if (i == column.Count - 1 && window.CanResize)
            {
                // The last window gives up the height the player gained so the column's bottom
                // stays put, but never goes below its minimum height.
                window.Height = Math.Max(window.MinHeight, height - delta);
                // How far the column's bottom moved overall. Example: bottom 800, delta 50, last
                // window top 650 after shifting and height cut from 150 to 100 gives 650 + 100 -
                // 800 = -50, an unchanged bottom when the shrink fits, since the window started at
                // 600.
                newBottom = top + window.Height - bottom;
            }
        }
        FollowColumnBottom(bottom, bottom + newBottom, column);
    }

    // The windows in a column above another one change how far down the screen
    // it's possible to put it, so whichever one was against the old bottom is
    // extended to meet wherever that bottom is now.
    private void FollowColumnBottom(double was, double now, List<Window> column)
    {
        // Half a pixel or less counts as no change, and the full-screen layout is left alone.
        if (Math.Abs(now - was) < 0.5 || _settings.LucentFullScreen) return;
        var windows = TiledWindows().Select(entry => entry.Item2)
            .Where(window => window != (Window)this && !column.Contains(window)
                && window.WindowState == WindowState.Normal && !WindowLocks.IsLocked(window)
                && (window != (Window)_visuals || !_visuals.IsFullscreen) && window.CanResize)
            .ToList();
        // Every run of windows that lined up against the bottom, kept together.
        foreach (var window in windows.Where(window => Math.Abs(Placement.Top(window)
                + Placement.SizeOf(window).Height - was) < 2).ToList())
        {
            var stack = new List<Window> { window };
            // Climbs upward from the window touching the old bottom, adding any window of the same
            // left edge and width whose bottom meets the top of the last one added, within 2
            // pixels.
            while (windows.FirstOrDefault(other => !stack.Contains(other)
                    && Math.Abs(Placement.Left(other) - Placement.Left(stack[^1])) < 2
                    && Math.Abs(Placement.SizeOf(other).Width - Placement.SizeOf(stack[^1]).Width) < 2
                    && Math.Abs(Placement.Top(other) + Placement.SizeOf(other).Height - Placement.Top(stack[^1])) < 2)
                is { } above)
                stack.Add(above);
            var heights = stack.Select(window => Placement.SizeOf(window).Height).ToList();
            var left = now - was;
            // The change is taken from the lowest window first; each one only absorbs what its
            // minimum height allows, and the remainder passes to the window above.
            for (var i = stack.Count - 1; i >= 0 && Math.Abs(left) >= 0.5; i--)
            {
                var height = Math.Max(stack[i].MinHeight, heights[i] + left);
                left -= height - heights[i];
                heights[i] = height;
            }
            // If the stack can't absorb the whole change without breaking a minimum height, it is
            // left untouched rather than resized part way.
            if (Math.Abs(left) >= 0.5) continue;
            // The top of the stack keeps its place and the windows are laid back down from it, so
            // they stay butted against each other.
            var placed = Placement.Top(stack[^1]);
            for (var i = stack.Count - 1; i >= 0; i--)
            {
                Placement.SetTop(stack[i], placed);
                stack[i].Height = heights[i];
                placed += heights[i];
            }
        }
    }

    private List<Window> ColumnUnderPlayer(double edge)
    {
        var owned = new List<Window> { _queue, _libraryWindow, _visuals };
        if (EqualizerWindow.Current is { } equalizer)
            owned.Add(equalizer);
        var column = new List<Window>();
        // Follows the chain down from the edge: each window whose top meets the current edge
        // within 2 pixels and overlaps the player horizontally joins, and its bottom becomes the
        // next edge.
        while (owned.FirstOrDefault(window => !column.Contains(window)
                && window.WindowState == WindowState.Normal && !WindowLocks.IsLocked(window)
                && Math.Abs(Placement.Top(window) - edge) < 2
                && Placement.Left(window) < Left + ActualWidth - 2
                && Placement.Left(window) + Placement.SizeOf(window).Width > Left + 2) is { } below)
        {
            column.Add(below);
            edge = Placement.Top(below) + Placement.SizeOf(below).Height;
        }
        return column;
    }

    private void ArrangeFirstTime()
    {
        KeepPlayerWidth();
        var area = Placement.WorkArea(this);
        // The classic players keep their own size.
        var playerWidth = IsClassic ? ActualWidth : PlayerWidth * PlayerScale;
        var playerHeight = ActualHeight;
        // The equalizer opens under the player, as wide as it.
        var equalizer = OpenEqualizerWindow;
        (equalizer as EqualizerWindow)?.FitTo(playerWidth);
        var equalizerHeight = equalizer is null ? 0 : double.IsNaN(equalizer.Height) ? Placement.SizeOf(equalizer).Height : equalizer.Height;

        // The playlist opens under the equalizer, for the first layout only;
        // everything after restores from settings.
        double queueHeight = Math.Clamp(Math.Min(area.Height * 0.36, area.Height - playerHeight - equalizerHeight - 40),
            _queue.MinHeight, Math.Max(_queue.MinHeight, 360));
        var columnHeight = playerHeight + equalizerHeight + (_queue.IsVisible || _openingWindows && _settings.ShowQueue ? queueHeight : 0);
        var leftWidth = _settings.ShowLibrary ? 360.0 : 0;
        // The visualiser takes the width left over, kept between 420 and 860; if that overflows
        // the screen it shrinks to what's left, but not under its minimum width.
        var rightWidth = Math.Clamp(area.Width - playerWidth - leftWidth - 40, 420, 860);
        if (leftWidth + playerWidth + rightWidth > area.Width)
            rightWidth = Math.Max(_visuals.MinWidth, area.Width - playerWidth - leftWidth);
        var totalWidth = leftWidth + playerWidth + rightWidth;
        // The whole group is centred, and starts at the work area's corner when it's larger than
        // the screen.
        var left = area.Left + Math.Max(0, (area.Width - totalWidth) / 2);
        var top = area.Top + Math.Max(0, (area.Height - columnHeight) / 2);

        // A player that's been asked to keep its place keeps it.
        if (WindowLocks.Holds(this))
        {
            // A held player keeps its position, and the library is laid out to its left.
            left = Left - leftWidth;
            top = Top;
        }
        WindowStartupLocation = WindowStartupLocation.Manual;
        MovePlayer(left + leftWidth, top);
        if (equalizer is not null)
            Place(equalizer, Left, top + playerHeight, playerWidth, equalizerHeight);
        Place(_queue, Left, top + playerHeight + equalizerHeight, playerWidth, queueHeight);
        Place(_visuals, Left + playerWidth, top, rightWidth, columnHeight);
        Place(_libraryWindow, Left - 360, top, 360, columnHeight);
    }

    // A window that's been asked to keep its place keeps it.
    private static void Place(Window window, double left, double top, double width, double height)
    {
        if (!WindowLocks.Holds(window)) Placement.Place(window, left, top, width, height);
    }

    private void RestorePlacement(ToolWindow window)
    {
        var saved = Saved(window.PlacementName);
        if (saved is not null)
        {
            Place(window, saved.Left, saved.Top, saved.Width, saved.Height);
            return;
        }

        // A new window stays on screen even when it's as tall as the screen.
        var area = Placement.WorkArea(this);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        var size = Placement.SizeOf(window);
        // A new window is at least as tall as the player plus a visible queue, capped at the work
        // area's height.
        var height = Math.Max(size.Height, ColumnTop - Top + (_queue.IsVisible ? Placement.ActualHeight(_queue) : 0));
        window.Height = Math.Min(height, area.Height);
        // Goes to the player's left if it fits there, otherwise to its right while staying inside
        // the screen.
        var left = Left - size.Width >= area.Left ? Left - size.Width : Math.Min(Left + ActualWidth, area.Right - size.Width);
        Placement.MoveTo(window, left, Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - window.Height)));
    }

    private void PlaceBesidePlayer(ToolWindow window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        if (window == _queue)
        {
            Placement.MoveTo(window, Left, ColumnTop);
            window.Width = ActualWidth;
        }
        else if (window == _visuals)
        {
            Placement.MoveTo(window, Left + ActualWidth, Top);
            window.Height = Math.Max(Placement.SizeOf(window).Height, ColumnTop - Top
                + (_queue.IsVisible ? Placement.ActualHeight(_queue) : 0));
        }
        else
            Placement.MoveTo(window, Left - Placement.SizeOf(window).Width, Top);
    }

    private void DockToPlayer(ToolWindow window)
    {
        // A window that's been asked to keep its place, stays where it is.
        if (WindowLocks.Holds(window)) return;

        var area = Placement.WorkArea(this);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.WindowState = WindowState.Normal;
        var columnTop = ColumnTop;
        if (window == _queue)
        {
            var height = Placement.SizeOf(window).Height;
            // When the queue won't fit under the player, the docked group is lifted up first to
            // make room.
            if (area.Bottom - columnTop < height)
            {
                LiftDocked(height - (area.Bottom - columnTop));
                columnTop = ColumnTop;
            }
            var below = area.Bottom - columnTop;
            var above = Top - area.Top;
            // Below is used if the queue fits, if there is at least as much room below as above,
            // or if above can't hold the queue's minimum height.
            var belowFits = below >= height || below >= above || above < window.MinHeight;
            height = Math.Max(window.MinHeight, Math.Min(height, belowFits ? below : above));
            window.Width = ActualWidth;
            window.Height = height;
            Placement.MoveTo(window, Left, belowFits ? columnTop : Top - height);
            return;
        }
        // As tall as the player together with a queue docked above or below it.
        var top = Top;
        var bottom = columnTop;
        if (_queue.IsVisible && Math.Abs(Placement.Left(_queue) - Left) < 2)
        {
            if (Math.Abs(Placement.Top(_queue) - columnTop) < 2)
                bottom = Placement.Top(_queue) + Placement.ActualHeight(_queue);
            else if (Math.Abs(Placement.Top(_queue) + Placement.ActualHeight(_queue) - Top) < 2)
                top = Placement.Top(_queue);
        }
        // A window to one side is dropped against the player itself; one to the
        // other side goes clear of the opposite window so that one doesn't have
        // to move, and against the player when there's not room beyond it.
        var width = Placement.SizeOf(window).Width;
        if (Left - width < area.Left)
        {
            // Pushes the docked group right to make space on the left, then narrows the window to
            // the gap if that's still not enough and the gap meets its minimum width.
            SlideDocked(area.Left - (Left - width));
            if (Left - width < area.Left && Left - area.Left >= window.MinWidth)
            {
                width = Left - area.Left;
                window.Width = width;
            }
        }
        var left = Left - width;
        if (left < area.Left)
        {
            left = Left + ActualWidth;
            // On the right side, the window goes past a visualiser that is docked there rather
            // than over it.
            if (_visuals.IsVisible && !_visuals.IsFullscreen && Math.Abs(Placement.Left(_visuals) - left) < 2)
                left = Placement.Left(_visuals) + Placement.ActualWidth(_visuals);
            if (left + width > area.Right) left = Math.Max(area.Left, Left - width);
        }
        Placement.MoveTo(window, left, top);
        window.Height = Math.Max(window.MinHeight, Math.Min(bottom - top, area.Height));
    }

    // The player's window and any window that lines up against it, butted
    // against its edges. Minimized and maximized windows and the visualiser's
    // fullscreen window stay where they are; those can't be moved.
    private void LiftDocked(double distance)
    {
        var area = Placement.WorkArea(this);
        var (group, others) = MovableGroup();
        // Never lifts the group above the work area's top.
        var lift = group.Count == 0 ? 0 : Math.Min(distance, group.Min(Placement.Top) - area.Top);
        if (lift > 0) MoveGroup(group, others, 0, -lift);
    }

    private void SlideDocked(double distance)
    {
        var area = Placement.WorkArea(this);
        var (group, others) = MovableGroup();
        var slide = group.Count == 0 ? 0 : Math.Min(distance, area.Right - group.Max(window =>
            Placement.Left(window) + Placement.ActualWidth(window)));
        if (slide > 0) MoveGroup(group, others, slide, 0);
    }

    private (List<Window> group, List<Window> others) MovableGroup()
    {
        // A player that isn't in its normal state or is locked moves nothing.
        if (WindowState != WindowState.Normal || WindowLocks.IsLocked(this))
            return ([], []);

        var group = new List<Window> { this };
        var others = OwnedWindows.Where(other => other.IsVisible && other.WindowState == WindowState.Normal
            && (other != (Window)_visuals || !_visuals.IsFullscreen)).ToList();
        // The group grows as it's walked, so windows touching a window added in this pass are
        // picked up transitively.
        for (var i = 0; i < group.Count; i++)
            foreach (var other in others.ToList())
                if (!WindowLocks.IsLocked(other)
                    && Touches(Placement.BoundsOf(group[i]), Placement.BoundsOf(other)))
                {
                    group.Add(other);
                    others.Remove(other);
                }
        return (group, others);
    }

    // Moving a window with other windows against its edges takes those along,
    // so the joint stays as it was. Windows outside the group are put back
    // where they were.
    private void MoveGroup(List<Window> group, List<Window> others, double dx, double dy)
    {
        // Positions of windows outside the group are recorded before moving, since moving the
        // player can move its owned windows.
        var positions = others.Select(other => (other, other.Position)).ToList();
        // Targets are computed before the player moves, for the same reason.
        var places = group.Skip(1).Select(window => (window,
            left: Placement.Left(window) + dx, top: Placement.Top(window) + dy)).ToList();
        Placement.MoveTo(this, Left + dx, Top + dy);
        foreach (var (window, left, top) in places)
            Placement.MoveTo(window, left, top);
        foreach (var (other, position) in positions)
            other.Position = position;
    }

    public void DockNewWindow(Window window)
    {
        _snapper.Add(window);
        RememberWhenClosed(window);
        // What's already in view keeps its place: anything extra goes into the
        // space left over rather than over the windows that are already there.
        if (OpenWhereLeft(window, false)) return;
        DockToGroup(window, Array.Empty<Window>());
    }
}
