using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lucent.Mac.Windows;
using Lucent.Settings;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Layout;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    void DockToGroup(Window window, IReadOnlyCollection<Window> moving)
    {
        // The placement below owns the position. Clear the startup centering first so
        // it can never be applied after Show() and move a reopened window to a new spot.
        window.WindowStartupLocation = WindowStartupLocation.Manual;

        var screen = Placement.WorkArea(this);

        // Every window already in the group, player first, keeping its startup order.
        var others = new Window[] { this }.Concat(OwnedWindows)
            .Where(other => other != window && !moving.Contains(other)
                && other.IsVisible && other.WindowState == WindowState.Normal
                && !(other == _visuals && _visuals.IsFullscreen))
            .Select(Placement.BoundsOf)
            .ToList();

        var player = Placement.BoundsOf(this);
        var connected = new List<Rect> { player };
        // Rects equal to the player's are dropped here, since the player already seeds the
        // connected list and would otherwise be added twice.
        var fixedOthers = others.Where(rect => rect != player).ToList();

        // A breadth-first walk: the list grows while it is being read, so anything touching a
        // newly added window is picked up on a later pass. Only windows linked to the player
        // through a chain of shared edges count as the group.
        for (var index = 0; index < connected.Count; index++)
        {
            // Iterates a copy because matches are removed from fixedOthers inside the loop.
            foreach (var other in fixedOthers.ToList())
            {
                if (Touches(connected[index], other))
                {
                    connected.Add(other);
                    fixedOthers.Remove(other);
                }
            }
        }

        // Never empty, because the player is always in connected, so Aggregate has a seed.
        var bounds = connected.Aggregate((first, second) => first.Union(second));

        // The group's own column, the stretch of window that runs down its left edge.
        // The window being placed is not part of it.
        var columnBottom = connected.Where(rect => System.Math.Abs(rect.Left - player.Left) < 2)
            .Max(rect => rect.Bottom);

        // Negative room means the group already runs past that screen edge; clamping to zero makes
        // the candidate fail the size check instead of producing a negative Size.
        Size Room(double width, double height) => new(System.Math.Max(0, width), System.Math.Max(0, height));

        // Each candidate is tried against every window already on screen, and the window
        // keeps moving on to the next one rather than giving up.
        var size = Placement.SizeOf(window);
        var canResize = window.CanResize;

        var candidates = new (System.Func<Size, Point> origin, Size room)[]
        {
            // To the right of the group, then to its left.
            (_ => new Point(bounds.Right, bounds.Top),
                Room(screen.Right - bounds.Right, screen.Bottom - bounds.Top)),
            (size => new Point(bounds.Left - size.Width, bounds.Top),
                Room(bounds.Left - screen.Left, screen.Bottom - bounds.Top)),
            // Below the column it opens from, not the whole group.
            (_ => new Point(player.Left, columnBottom),
                Room(screen.Right - player.Left, screen.Bottom - columnBottom)),
            // Below the group as a whole, then above it if there is no room below.
            (_ => new Point(bounds.Left, bounds.Bottom),
                Room(screen.Right - bounds.Left, screen.Bottom - bounds.Bottom)),
            (size => new Point(bounds.Left, bounds.Top - size.Height),
                Room(screen.Right - bounds.Left, bounds.Top - screen.Top))
        };

        // First pass takes the window only at its full size. The second pass lets it shrink to fit
        // the room, down to MinWidth and MinHeight. For example, a 400-wide window with 300 of
        // room is placed 300 wide, but only if MinWidth is 300 or less.
        foreach (var gapAllowed in new[] { false, true })
        {
            // Changing the size is only acceptable as a last resort, and only if the
            // window is resizable, and not below its minimum.
            if (gapAllowed && !canResize) break;

            foreach (var candidate in candidates)
            {
                var width = System.Math.Min(size.Width, candidate.room.Width);
                var height = System.Math.Min(size.Height, candidate.room.Height);
                // Zero room always skips a candidate, even when MinWidth or MinHeight is zero.
                if (width <= 0 || height <= 0 || (gapAllowed
                        ? width < window.MinWidth || height < window.MinHeight
                        : width < size.Width || height < size.Height))
                    continue;

                // Origins for left and above are computed from the final clipped size, so the
                // window's far edge still meets the group.
                var place = new Rect(candidate.origin(new Size(width, height)), new Size(width, height));
                // Tested against every visible window, not just the connected group, so a
                // placement never lands on a stray window elsewhere on screen.
                if (others.Any(rect => Overlap(rect, place))) continue;

                Place(window, place.Left, place.Top, place.Width, place.Height);
                return;
            }
        }

        // No candidate fitted; the window falls back to centering on its owner when it is shown.
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    // Windows that are actually in contact.
    static bool Touches(Rect a, Rect b)
    {
        // The two spans must overlap strictly, so windows meeting only at a corner do not count as
        // touching.
        var vertical = a.Top < b.Bottom && b.Top < a.Bottom;
        var horizontal = a.Left < b.Right && b.Left < a.Right;
        // A 2-point tolerance lets edges that are off by a rounding error still count as shared.
        return (vertical && (System.Math.Abs(a.Right - b.Left) <= 2 || System.Math.Abs(b.Right - a.Left) <= 2))
            || (horizontal
                && (System.Math.Abs(a.Bottom - b.Top) <= 2 || System.Math.Abs(b.Bottom - a.Top) <= 2));
    }

    // Two merely sharing an edge do not overlap.
    static bool Overlap(Rect a, Rect b)
    {
        var shared = a.Intersect(b);
        // Both dimensions must exceed 2, matching the tolerance Touches uses, so a shared edge is
        // never treated as an overlap.
        return shared.Width > 2 && shared.Height > 2;
    }

    // Docked left to the player.
    bool IsDockedLeft(Window window)
    {
        return System.Math.Abs(Placement.Left(window) + Placement.ActualWidth(window) - Left) < 2
            && Placement.Top(window) < Top + ActualHeight
            && Placement.Top(window) + Placement.ActualHeight(window) > Top;
    }

    // Search results set the width the library has to be. It has to fit inside the screen,
    // slide the group clear if the player is blocking it, and keep its right edge where it
    // is.
    public void WidenLibrary(double width)
    {
        var library = _libraryWindow;
        var current = Placement.ActualWidth(library);
        // Only ever widens; a narrower or equal request, or a locked library, is ignored.
        if (width <= current || WindowLocks.IsLocked(library)) return;

        // With nothing docked on its right, the library can simply grow to the right.
        if (library.WindowState != WindowState.Normal || !HasWindowOnRight(library))
        {
            library.Width = width;
            return;
        }

        var screen = Placement.WorkArea(library);

        // How far the group has to slide so the wider library is still on screen.
        if (IsDockedLeft(library) && Placement.Left(library) - (width - current) < screen.Left)
        {
            // Slides by exactly the amount the new left edge would pass the screen. For example, a
            // left of 100, growth of 150 and a screen left of 0 slide the group 50 to the right.
            SlideDocked(screen.Left - (Placement.Left(library) - (width - current)));
        }

        // Right edge taken after any slide, so it reflects the library's new position.
        var right = Placement.Left(library) + current;
        var left = System.Math.Max(screen.Left, right - width);
        Placement.MoveTo(library, left, Placement.Top(library));
        // Width is recomputed from the clamped left, so on a screen too narrow for it the library
        // ends up smaller than requested.
        library.Width = right - left;
    }

    // Something docked to its right, which keeping its edge would otherwise walk into.
    bool HasWindowOnRight(Window window)
    {
        var edge = Placement.Left(window) + Placement.ActualWidth(window);
        return OwnedWindows.Append(this)
            .Any(other => other != window && other.IsVisible && other.WindowState == WindowState.Normal
                && System.Math.Abs(Placement.Left(other) - edge) < 2
                && Placement.Top(other) < Placement.Top(window) + Placement.ActualHeight(window)
                && Placement.Top(other) + Placement.ActualHeight(other) > Placement.Top(window));
    }

    private void OnArrangeWindows(object sender, RoutedEventArgs e)
    {
        ArrangeWindows();
    }

    void ArrangeWindows()
    {
        // Order matters: every window must be out of single-window mode, full screen and minimized
        // before it is arranged, or the placements saved next would describe the wrong state.
        LeaveSingleWindow();
        LeaveLucentFullScreen(putBack: false);
        RestoreAllWindows();
        ArrangeFirstTime();
        SavePlacements();

        // Video, artwork and analyzer report their size a frame late, so dock against them
        // once they have settled.
        Avalonia.Threading.Dispatcher.UIThread.Post(RedockSmallWindows, Avalonia.Threading.DispatcherPriority.Background);
    }

    // Known group members only.
    void RedockSmallWindows()
    {
        // Later members are passed as moving to each earlier one, so a window is never docked
        // against one that is about to move too.
        var members = new Window?[] { AnalyzerWindow.Current, ArtworkWindow.Current, VideoWindow.Current }
            .OfType<Window>()
            .Where(window => window.IsVisible && window.WindowState == WindowState.Normal && !WindowLocks.IsLocked(window))
            .ToList();

        for (var index = 0; index < members.Count; index++)
        {
            DockToGroup(members[index], members.Skip(index + 1).ToList());
        }
    }

    private void OnFillScreen(object sender, RoutedEventArgs e)
    {
        FillScreen();
    }

    void FillScreen()
    {
        LeaveSingleWindow();
        LeaveLucentFullScreen(putBack: false);
        RestoreAllWindows();
        TileWindows();
    }

    // Every open window at its smallest, docked around the player: equalizer and queue
    // below it, visuals to its right and the library to its left.
    private void OnShrinkWindows(object sender, RoutedEventArgs e)
    {
        ShrinkWindows();
    }

    void ShrinkWindows()
    {
        LeaveSingleWindow();
        LeaveLucentFullScreen(putBack: false);
        RestoreAllWindows();

        var width = ActualWidth;
        var height = ActualHeight;
        // A hidden queue adds no height to the column.
        var queueHeight = _queue.IsVisible ? _queue.MinHeight : 0;
        double equalizerHeight = 0;

        if (OpenEqualizerWindow is { } equalizer)
        {
            equalizerHeight = Placement.SizeOf(equalizer).Height;
            Place(equalizer, Left, Top + height, width, equalizerHeight);
        }

        var columnHeight = height + equalizerHeight + queueHeight;

        if (_queue.IsVisible)
        {
            Place(_queue, Left, Top + height + equalizerHeight, width, queueHeight);
        }

        if (_visuals.IsVisible)
        {
            // Stretched to at least the full column, so the visuals stay level with whatever sits
            // below the player.
            Place(_visuals, Left + width, Top, _visuals.MinWidth, System.Math.Max(_visuals.MinHeight, columnHeight));
        }

        if (_libraryWindow.IsVisible)
        {
            // Placed by subtracting its own MinWidth from the player's left, so its right edge
            // meets the player.
            Place(_libraryWindow, Left - _libraryWindow.MinWidth, Top, _libraryWindow.MinWidth,
                System.Math.Max(_libraryWindow.MinHeight, columnHeight));
        }

        SavePlacements();
    }

    // Every tool window back to regular size, the visuals out of full screen, and the
    // player with them.
    void RestoreAllWindows()
    {
        foreach (var window in ToolWindows)
        {
            // Full-screen visuals are left to ToggleFullscreen below, because setting WindowState
            // directly would not take it out of its own full screen.
            if (window.WindowState != WindowState.Normal && (window != _visuals || !_visuals.IsFullscreen))
            {
                window.WindowState = WindowState.Normal;
            }
        }

        if (_visuals.IsFullscreen) _visuals.ToggleFullscreen();
        WindowState = WindowState.Normal;
    }

    // On the display, with somewhere to drag it back to. Measured in screen points.
    bool IsOnScreen(Window window)
    {
        return IsOnScreen(Placement.BoundsOf(window));
    }

    bool IsOnScreen(Rect bounds)
    {
        if (double.IsNaN(bounds.Left) || double.IsNaN(bounds.Top)
            || double.IsNaN(bounds.Width) || double.IsNaN(bounds.Height)) return false;

        foreach (var screen in Screens.All)
        {
            // Screen bounds are in pixels and window bounds in points, so they are divided by the
            // scale to compare like with like.
            var scale = screen.Scaling;
            var area = new Rect(screen.Bounds.X / scale, screen.Bounds.Y / scale, screen.Bounds.Width / scale, screen.Bounds.Height / scale);
            var shared = area.Intersect(bounds);

            // At least 100 by 40 points must be visible, enough to grab the window and drag it
            // back.
            if (shared.Width >= 100 && shared.Height >= 40) return true;
        }

        // With no screens reported, the bounds are accepted rather than discarding every saved
        // placement.
        return Screens.All.Count == 0;
    }

    // A remembered placement, unless it is missing or has gone off screen with a monitor.
    WindowBounds? Saved(string name)
    {
        // Anything under 50 points in either dimension is treated as unusable and ignored.
        if (!_settings.Windows.TryGetValue(name, out var saved) || saved.Width < 50 || saved.Height < 50) return null;
        return IsOnScreen(new Rect(saved.Left, saved.Top, saved.Width, saved.Height)) ? saved : null;
    }

    void SavePlacements()
    {
        // Single-window mode saves only its own place, so the group layout saved earlier is kept.
        if (InSingleWindow)
        {
            SaveSingleWindowPlace();
            _settings.Save();
            return;
        }

        // What is docked is worked out now, while the group is still together.
        var docked = DockedGroup();

        Remember("Player", this, docked);
        foreach (var window in ToolWindows)
        {
            if (window != _visuals || !_visuals.IsFullscreen) Remember(window.PlacementName, window, docked);
        }
        foreach (var window in SmallWindows)
        {
            var name = WindowLocks.NameOf(window);
            if (name != null) Remember(name, window, docked);
        }

        _settings.Save();
    }

    // A window counts as docked when it touches the group; the player itself never does.
    void Remember(string name, Window window, IReadOnlyCollection<Rect> docked)
    {
        // Minimized, maximized or not-yet-laid-out windows are skipped, so their odd bounds never
        // overwrite a good saved placement.
        if (window.Bounds.Width <= 0 || window.WindowState != WindowState.Normal) return;

        var bounds = Placement.BoundsOf(window);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        _settings.Windows[name] = new WindowBounds
        {
            Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height,
            Docked = window != this && docked.Any(rect => Touches(rect, bounds))
        };
    }

    private void OnToggleEqualizer(object sender, RoutedEventArgs e)
    {
        ToggleEqualizer();
    }

    void ToggleEqualizer()
    {
        EqualizerWindow.Toggle(this, _player, _settings, OnEqualizerOpenChanged);
    }

    void OpenEqualizer()
    {
        EqualizerWindow.Show(this, _player, _settings, OnEqualizerOpenChanged);
    }

    void OnEqualizerOpenChanged(bool isOpen)
    {
        EqualizerToggle.IsChecked = isOpen;
        // During shutdown windows close one by one; recording that as the user's choice would
        // reopen nothing next launch.
        if (!IsShuttingDown) _settings.ShowEqualizer = isOpen;
    }

    private void OnToggleAnalyzer(object sender, RoutedEventArgs e)
    {
        ToggleAnalyzer();
    }

    void ToggleAnalyzer()
    {
        AnalyzerToggle.IsChecked = AnalyzerWindow.Toggle(this, _player, _settings);
    }

    void OnAnalyzerOpenChanged(object sender, System.EventArgs e)
    {
        AnalyzerToggle.IsChecked = AnalyzerWindow.IsOpen;
        if (!IsShuttingDown) _settings.ShowAnalyzer = AnalyzerWindow.IsOpen;
    }

    static Window? OpenEqualizerWindow =>
        EqualizerWindow.Current is { IsVisible: true } equalizer ? equalizer : null;

    double ColumnTop
    {
        get
        {
            var top = Top + ActualHeight;
            // The equalizer only extends the column when it sits exactly below the player's left
            // edge.
            return OpenEqualizerWindow is { } equalizer
                && System.Math.Abs(Placement.Left(equalizer) - Left) < 2
                && System.Math.Abs(Placement.Top(equalizer) - top) < 2
                ? top + Placement.SizeOf(equalizer).Height : top;
        }
    }

    double ColumnBottom
    {
        get
        {
            var top = ColumnTop;
            // The queue only counts when it starts exactly where the column currently ends.
            return _queue.IsVisible && _queue.WindowState == WindowState.Normal
                && System.Math.Abs(Placement.Left(_queue) - Left) < 2
                && System.Math.Abs(Placement.Top(_queue) - top) < 2
                ? top + Placement.SizeOf(_queue).Height : top;
        }
    }

    // Keeps the side windows stretched from the top of the player down to the bottom
    // of the column, so the column is as long as whatever is open below it. The
    // equalizer reports its height a frame late, so the math has to run once it settles.
    void AlignBesidePlayer()
    {
        if (IsShuttingDown || WindowState != WindowState.Normal || !IsLoaded || _settings.LucentFullScreen) return;

        var bottom = ColumnBottom;
        // With nothing open below, the side windows are left at whatever height they have.
        if (bottom - (Top + ActualHeight) < 2) return; // nothing open below it

        var height = bottom - Top;

        foreach (var window in new Window[] { _visuals, _libraryWindow })
        {
            if (!window.IsVisible || window.WindowState != WindowState.Normal
                || (window == _visuals && _visuals.IsFullscreen) || WindowLocks.IsLocked(window)) continue;
            var width = Placement.SizeOf(window).Width;

            var beside = System.Math.Abs(Placement.Left(window) - (Left + ActualWidth)) < 2
                         || System.Math.Abs(Placement.Left(window) + width - Left) < 2; // the library is on the left
            var place = new Rect(Placement.Left(window), Placement.Top(window), width, System.Math.Max(window.MinHeight, height));
            // Only windows flush beside the player and level with its top are stretched, and only
            // if that does not run into another tiled window.
            if (beside && System.Math.Abs(Placement.Top(window) - Top) < 2 && !CoversAnother(window, place)) window.Height = place.Height;
        }
    }

    // Whether the stretched window would run into another tiled window.
    bool CoversAnother(Window window, Rect place)
    {
        return TiledWindows().Any(entry => entry.Item2 != window && entry.Item2 != this
            && place.Intersect(Placement.BoundsOf(entry.Item2)) is { Width: > 2, Height: > 2 });
    }

    void AlignBesidePlayerSoon()
    {
        // ContextIdle runs after layout, when the equalizer's late height has come in.
        Avalonia.Threading.Dispatcher.UIThread.Post(AlignBesidePlayer, Avalonia.Threading.DispatcherPriority.ContextIdle);
    }

    // Docks the equalizer directly below the player, lifting the group if the screen is
    // too short, and moves a queue docked there down beneath it.
    public void DockEqualizer(Window equalizer)
    {
        // Only a user close pulls the queue back up; closes for other reasons, such as application
        // shutdown, leave the queue in place.
        equalizer.Closing += (_, e) =>
        {
            if (e.CloseReason == WindowCloseReason.WindowClosing) CloseEqualizerGap(equalizer);
        };

        if (OpenWhereLeft(equalizer))
        {
            // An equalizer reopened where it was left still belongs to the group.
            _snapper.Add(equalizer);
            RememberWhenClosed(equalizer);
            AlignBesidePlayerSoon();
            return;
        }

        var screen = Placement.WorkArea(this);
        var column = Top + ActualHeight; // just below the player
        var height = Placement.SizeOf(equalizer).Height;

        var queueOpen = _queue.IsVisible && System.Math.Abs(Placement.Left(_queue) - Left) < 2
            && System.Math.Abs(Placement.Top(_queue) - column) < 2;

        // Room needed for the equalizer plus at least a minimum-height queue below it; any excess
        // lifts the group.
        var shortfall = column + height + (queueOpen ? _queue.MinHeight : 0) - screen.Bottom;
        if (shortfall > 0)
        {
            LiftDocked(shortfall);
            // The column is re-read because the lift has moved the player.
            column = Top + ActualHeight;
        }

        // Even after lifting it still does not fit, so it docks like any other new window instead.
        if (column + height > screen.Bottom)
        {
            DockNewWindow(equalizer);
            return;
        }

        _snapper.Add(equalizer);
        RememberWhenClosed(equalizer);
        Place(equalizer, Left, column, ActualWidth, height);
        AlignBesidePlayerSoon();

        // A queue docked below the player would be left under the equalizer, so it moves
        // down beneath it and keeps to the screen.
        if (!_queue.IsVisible || WindowLocks.IsLocked(_queue)
            || System.Math.Abs(Placement.Left(_queue) - Left) >= 2
            || System.Math.Abs(Placement.Top(_queue) - column) >= 2) return;

        var belowQueue = Placement.Top(_queue) + Placement.ActualHeight(_queue);
        var belowEqualizer = column + height;
        // The queue keeps its old bottom or grows to its minimum height, whichever is lower, but
        // never passes the screen bottom.
        var bottom = System.Math.Min(screen.Bottom, System.Math.Max(belowQueue, belowEqualizer + _queue.MinHeight));

        Placement.SetTop(_queue, belowEqualizer);
        _queue.Height = System.Math.Max(_queue.MinHeight, bottom - belowEqualizer);

        // Side windows that ended level with the queue grow with it.
        if (bottom <= belowQueue + 1) return;
        foreach (var window in new Window[] { _visuals, _libraryWindow })
        {
            if (!window.IsVisible || window.WindowState != WindowState.Normal || WindowLocks.IsLocked(window)
                || System.Math.Abs(Placement.Top(window) + Placement.ActualHeight(window) - belowQueue) >= 2) continue;

            window.Height = bottom - Placement.Top(window);
        }
    }

    // A queue docked below the closing equalizer moves back up into its place.
    void CloseEqualizerGap(Window equalizer)
    {
        AlignBesidePlayerSoon();

        var top = Placement.Top(equalizer);
        var bottom = top + Placement.ActualHeight(equalizer);

        if (IsShuttingDown
            || System.Math.Abs(top - (Top + ActualHeight)) >= 2
            || System.Math.Abs(Placement.Left(equalizer) - Left) >= 2
            || !_queue.IsVisible || WindowLocks.IsLocked(_queue)
            || System.Math.Abs(Placement.Left(_queue) - Left) >= 2
            || System.Math.Abs(Placement.Top(_queue) - bottom) >= 2) return;

        var queueBottom = Placement.Top(_queue) + Placement.ActualHeight(_queue);
        Placement.SetTop(_queue, top);
        // The queue takes over the equalizer's space while keeping its bottom edge where it was.
        _queue.Height = queueBottom - top;
    }

    private void OnToggleVisuals(object sender, RoutedEventArgs e)
    {
        ToggleWindow(_visuals);
    }

    private void OnToggleQueue(object sender, RoutedEventArgs e)
    {
        ToggleWindow(_queue);
    }

    private void OnToggleLibrary(object sender, RoutedEventArgs e)
    {
        ToggleWindow(_libraryWindow);
    }

    void ToggleWindow(ToolWindow window)
    {
        if (window.IsVisible)
        {
            window.Hide();
            return;
        }

        // A window that has not been shown yet carries no size; without a saved placement
        // it takes its default one first.
        if (window.Bounds.Width <= 0 && Saved(window.PlacementName) == null) RestorePlacement(window);

        if (window != _visuals)
        {
            if (!OpenWhereLeft(window)) DockToPlayer(window);
        }
        // The visualization stays where it is while it is still on screen.
        else if (!IsOnScreen(window)) PlaceBesidePlayer(window);
        ShowTool(window);

        // The row grows as windows fill in, so the library has to follow it rather than
        // opening where the row used to end.
        if (window == _queue && _libraryWindow.IsVisible && IsDockedLeft(_libraryWindow)) DockToPlayer(_libraryWindow);
    }
    void OnToolWindowVisibilityChanged()
    {
        // Changes made while windows are being opened in bulk are not user choices and are not
        // saved.
        if (IsShuttingDown || _openingWindows) return;

        _settings.ShowVisuals = _visuals.IsVisible;
        _settings.ShowQueue = _queue.IsVisible;
        _settings.ShowLibrary = _libraryWindow.IsVisible;
        UpdateWindowToggles();
        SavePlacements();

        // The row has grown or shrunk, so the side windows are stretched again once the
        // layout has caught up.
        AlignBesidePlayerSoon();
    }

    void UpdateWindowToggles()
    {
        VisualsToggle.IsChecked = _visuals.IsVisible;
        QueueToggle.IsChecked = _queue.IsVisible;
        LibraryToggle.IsChecked = _libraryWindow.IsVisible;
    }

    private void OnMinimize(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    // Owned windows go away with the player when it is minimized and come back with it.
    void OnPlayerWindowStateChanged(WindowState previous)
    {
        if (WindowState == WindowState.Minimized)
        {
            // Windows held by single-window mode are left alone; only the others are recorded so
            // that just they come back.
            foreach (var window in OwnedWindows.Where(window => window.IsVisible && !SingleWindow.Holds(window)).ToList())
            {
                var handle = NativeWindow(window);
                if (handle == System.IntPtr.Zero) continue;

                _awayWithPlayer.Add(window);
                // Each window is ordered out natively, which hides it from the screen without
                // changing IsVisible, so it can be brought back as it was.
                Interop.ObjC.SendVoid(handle, "orderOut:", System.IntPtr.Zero);
            }
        }
        else if (previous == WindowState.Minimized)
        {
            // Windows closed while the player was minimized are not brought back.
            foreach (var window in _awayWithPlayer.Where(window => window.IsVisible))
            {
                var handle = NativeWindow(window);
                if (handle != System.IntPtr.Zero) Interop.ObjC.SendVoid(handle, "orderFront:", System.IntPtr.Zero);
            }
            _awayWithPlayer.Clear();

            // The player becomes the active window again.
            Activate();
        }
    }

    static nint NativeWindow(Window window)
    {
        return window.TryGetPlatformHandle() is Avalonia.Platform.IMacOSTopLevelPlatformHandle handle
            ? handle.NSWindow
            : System.IntPtr.Zero;
    }

    private void OnCloseWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnInstallUpdate(object sender, RoutedEventArgs e)
    {
        _restartIntoUpdate = true;
        IsShuttingDown = true;
        Close();
        // Close returning without having closed means it was cancelled, so the flag is reset and
        // the app keeps running.
        if (!_closed) IsShuttingDown = false; // the close was cancelled
    }

    private void OnBuyMeACoffee(object sender, RoutedEventArgs e)
    {
        // Close the options menu the way any other menu item would, then open the
        // support page.
        OptionsPopup.IsOpen = false;
        SupportLink.Open();
    }
}
