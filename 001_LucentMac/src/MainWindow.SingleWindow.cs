using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Layout;
using Lucent.Mac.Interop;
using Lucent.Mac.Windows;
using Lucent.Settings;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    /// <summary>Leaves the one-window mode. The tool windows are windows again and still
    /// lined up along this one's bottom.</summary>
    private void LeaveSingleWindow()
    {
        if (!InSingleWindow)
        {
            return;
        }
        SaveSingleWindowPlace();
        _singleBeforeFill = null;
        _sizeFromSingleWindow = true;
        // Not awaited. The flag clears about two seconds later, while this method carries on.
        ForgetSizeFromSingleWindowSoon();
        _settings.SingleWindow = false;

        // Arrange them as you left them before giving the panels back to them.
        var places = PanelPlaces();
        LineUpBottoms(places);
        KeepOnScreen(places, Placement.WorkArea(this));
        // The list is copied because GiveBack removes entries from _panes as this loop runs.
        var made = _panes.Keys.ToList();
        foreach (var window in made)
        {
            // Panels are given back hidden and are shown again further down, only once each has a
            // place.
            GiveBack(window, show: false);
        }

        // Get the player back as a window of its own.
        var player = PlayerRoot;
        // The player must leave the pane area and the header before it can become this window's
        // Content again. A control can have only one parent.
        _paneArea!.Children.Remove(player);
        _header!.Child = null;
        Lend(this);
        WindowRoot.Children.Insert(0, TitleBar);
        // NaN lets the player take its width from the window again instead of the panel's fixed
        // width.
        player.Width = double.NaN;
        Content = player;
        _singleFrame = null;
        _header = null;
        _paneArea = null;
        ForgetPanelDrags();
        LinkToggle.IsVisible = true;
        foreach (var button in TitleButtons.Children.OfType<LockButton>())
        {
            button.IsVisible = true;
        }

        // Clears the minimum height the panel layout set, before the player size is applied.
        MinHeight = 0;
        ApplyPlayerSize();
        if (places.TryGetValue(this, out var playerPlace))
        {
            Placement.MoveTo(this, playerPlace.X, playerPlace.Y);
        }
        else if (Saved("Player") is { } saved)
        {
            Placement.MoveTo(this, saved.Left, saved.Top);
        }

        // The first time they are a window again there is nothing to belong to
        // yet: the player window is still settling back to its real shape.
        // Attach them once it has, and again once anything else has settled.
        var placed = new List<(Window Window, PixelPoint At)>();
        var shown = made.Where(window => window.IsVisible);
        foreach (var window in shown)
        {
            if (places.TryGetValue(window, out var slot))
            {
                // The window manager stood it back up next to everything,
                // so put it where it belongs now.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                if (window is EqualizerWindow)
                {
                    Placement.MoveTo(window, slot.X, slot.Y);
                }
                else
                {
                    window.SizeToContent = SizeToContent.Manual;
                    Placement.Place(window, slot.X, slot.Y, slot.Width, slot.Height);
                }
            }
            else if (!OpenWhereLeft(window, evenDocked: true))
            {
                // No remembered place. Unknown windows go under the
                // player; the visualizer defaults to being beside it.
                if (window is ToolWindow tool && !ReferenceEquals(window, _visuals))
                {
                    DockToPlayer(tool);
                }
                else if (ReferenceEquals(window, _visuals))
                {
                    PlaceBesidePlayer(_visuals);
                }
            }
            BringBack(window, belong: false);
            // The intended position is recorded so BelongAfterLeaving can put each window back if
            // it has drifted before it is attached.
            placed.Add((window, places.TryGetValue(window, out var rect) ? Placement.PositionAt(window, rect.X, rect.Y) : window.Position));
        }
        BelongAfterLeaving(placed);

        // Creating and arranging the tool windows moves this one a pixel or
        // two. Set it where it belongs once that has settled and remember it
        // there, so it never separates on the next restart.
        Dispatcher.UIThread.Post(() =>
        {
            KeepPlayerShape();
            // By the time this runs the user may have re-entered the single window or started
            // quitting.
            if (!InSingleWindow && !IsShuttingDown)
            {
                if (places.Count == 0)
                {
                    RedockSmallWindows();
                }
                SavePlacements();
            }
        }, DispatcherPriority.Background);
        _settings.Save();
    }

    /// <summary>Where each panel and its window are on screen, in screen coordinates.</summary>
    private Dictionary<Window, Rect> PanelPlaces()
    {
        var result = new Dictionary<Window, Rect>();
        // An empty result makes the later steps do nothing, and the deferred step then falls back
        // to RedockSmallWindows.
        if (_paneArea is not { Bounds.Width: > 0 } || WindowState is WindowState.Minimized or WindowState.FullScreen)
        {
            return result;
        }
        var ground = Top + (_paneArea.TranslatePoint(new Point(0, 0), this)?.Y ?? 0);
        foreach (var (window, pane) in _panes)
        {
            if (pane.Box.Bounds.Width <= 0 || pane.Box.Bounds.Height <= 0)
            {
                continue;
            }
            var at = pane.Box.TranslatePoint(new Point(0, 0), this) ?? new Point(0, 0);
            var rect = new Rect(Left + at.X, Top + at.Y, pane.Box.Bounds.Width, pane.Box.Bounds.Height);
            // A panel that filled to the bottom goes back to filling to the
            // bottom, not to the height it was at the bottom of.
            if (window is not EqualizerWindow && Math.Abs(rect.Y - ground) < 2)
            {
                // A panel resting on the top of the pane area is stretched up to the window's top.
                // Example: with Top 100 and the pane area at 500, a panel at Y 500 with height 200
                // becomes Y 100 with height 600.
                rect = new Rect(rect.X, Top, rect.Width, rect.Height + rect.Y - Top);
            }
            result[window] = rect;
        }
        var playerAt = PlayerRoot.TranslatePoint(new Point(0, 0), this) ?? new Point(0, 0);
        var playerTop = Top + playerAt.Y;
        // The player's rect includes the header above it, unless it sits at the top of the pane
        // area, where it takes the window's top instead.
        result[this] = new Rect(Left + playerAt.X, Math.Abs(playerTop - ground) < 2 ? Top : playerTop - HeaderHeight,
            PlayerRoot.Bounds.Width, PlayerRoot.Bounds.Height + HeaderHeight);
        return result;
    }

    /// <summary>
    /// Sets every window in each column of panels to bottom on the same line, shortening
    /// the one above to make room. The panels read as one from end to end, so the ragged
    /// edges you get from resizing them one at a time are not worth keeping.
    /// </summary>
    private void LineUpBottoms(Dictionary<Window, Rect> places)
    {
        if (!places.TryGetValue(this, out var player))
        {
            return;
        }
        var column = new List<Window> { this };
        var bottom = player.Bottom;
        while (true)
        {
            // Walks down the player's column, following only panels of the same X and width whose
            // top meets the current bottom, within 2 pixels.
            var (below, _) = places.FirstOrDefault(pair =>
                pair.Key is not EqualizerWindow && !ReferenceEquals(pair.Key, _visuals)
                && Math.Abs(pair.Value.X - player.X) < 2 && Math.Abs(pair.Value.Width - player.Width) < 2
                && Math.Abs(pair.Value.Y - bottom) < 2);
            if (below is null)
            {
                break;
            }
            column.Add(below);
            bottom = places[below].Bottom;
        }

        var lowest = places.Values.Max(rect => rect.Bottom);
        // There is nothing to line up when the player is alone or its column already reaches the
        // lowest bottom.
        if (column.Count == 1 || lowest - bottom < 2)
        {
            return;
        }

        // An equalizer outside the player's column is left where it is, and so
        // is everything else.
        if (places.Any(pair => pair.Key is EqualizerWindow
            && (Math.Abs(pair.Value.X - player.X) >= 2 || Math.Abs(pair.Value.Width - player.Width) >= 2)))
        {
            return;
        }

        var columns = new List<List<Window>>();
        foreach (var window in places.Keys.Where(window => window is not EqualizerWindow && !ReferenceEquals(window, _visuals)).ToList())
        {
            var stack = new List<Window> { window };
            while (true)
            {
                // Climbs from each window to the panel whose bottom meets its top. Equalizers are
                // never part of a stack.
                var (above, _) = places.FirstOrDefault(pair =>
                    !ReferenceEquals(pair.Key, stack[^1]) && !(pair.Key is EqualizerWindow)
                    && Math.Abs(pair.Value.X - places[window].X) < 2 && Math.Abs(pair.Value.Width - places[window].Width) < 2
                    && Math.Abs(pair.Value.Bottom - places[stack[^1]].Y) < 2);
                if (above is null)
                {
                    break;
                }
                stack.Add(above);
            }
            columns.Add(stack);
        }
        // Set every column to bottom on the same line, not just the player's: a
        // column is only ever brought up to that line here, never stretched down.
        var joinBottom = bottom;
        foreach (var columnOfPanels in columns)
        {
            // The budget is how far this column's bottom sits below the shared line. A column
            // already at or above that line gets no budget, and nor does a stack with a panel
            // under it: that panel's own stack holds it too and shortens it from the bottom.
            var budget = columns.Any(stack => stack.Count > 1 && ReferenceEquals(stack[1], columnOfPanels[0]))
                ? 0 : Math.Max(0, places[columnOfPanels[0]].Bottom - joinBottom);
            foreach (var window in columnOfPanels)
            {
                var rect = places[window];
                // Each window gives up as much of the budget as it can while keeping at least its
                // MinHeight, or 1 when that is 0. Example: height 300, MinHeight 120, budget 250
                // gives a cut of 180, and the remaining 70 passes to the next window up.
                var cut = Math.Min(budget, Math.Max(0, rect.Height - Math.Max(window.MinHeight, 1)));
                budget -= cut;
                places[window] = new Rect(rect.X, rect.Y, rect.Width, rect.Height - cut);
                if (budget < 0.5)
                {
                    break;
                }
            }
            // The stack runs from the bottom window upward. The topmost keeps its Y, and each
            // window below is moved to start at the new bottom of the one above it, so the
            // shortened column closes up with no gaps.
            for (var index = columnOfPanels.Count - 2; index >= 0; index--)
            {
                var above = places[columnOfPanels[index]];
                places[columnOfPanels[index]] = new Rect(above.X, places[columnOfPanels[index + 1]].Bottom, above.Width, above.Height);
            }
        }
    }

    /// <summary>Shifts the windows the least possible to keep everything on the screen. Moving the whole group, not each one on its own.</summary>
    private void KeepOnScreen(Dictionary<Window, Rect> places, Rect work)
    {
        if (places.Count == 0)
        {
            return;
        }
        var group = places.Values.Aggregate((a, b) => a.Union(b));
        double Shift(double start, double end, double low, double high) =>
            end - start > high - low ? low - start : Math.Clamp(0, low - start, high - end);
        var dx = Shift(group.X, group.Right, work.X, work.Right);
        var dy = Shift(group.Y, group.Bottom, work.Y, work.Bottom);
        foreach (var window in places.Keys.ToList())
        {
            var rect = places[window];
            var x = rect.X + dx;
            var y = rect.Y + dy;
            var w = rect.Width;
            var h = rect.Height;
            if (!ReferenceEquals(window, this) && !(window is EqualizerWindow))
            {
                // Tool windows are trimmed to end at the work area's edge, but never below their
                // minimum. The player and the equalizer keep their size.
                w = Math.Min(w, Math.Max(window.MinWidth, work.Right - x));
                h = Math.Min(h, Math.Max(window.MinHeight, work.Bottom - y));
            }
            places[window] = new Rect(x, y, w, h);
        }
    }

    /// <summary>Lets the tool windows follow the player again after leaving the main window.</summary>
    private async Task ForgetSizeFromSingleWindowSoon()
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        _sizeFromSingleWindow = false;
    }

    /// <summary>Turns mixed tool windows back on, but only in the layout the user asked for.</summary>
    private void ReopenSingleWindow()
    {
        if (_settings.SingleWindow && !IsClassic)
        {
            // The flag is cleared first, so EnterSingleWindow sees a real change of mode.
            _settings.SingleWindow = false;
            EnterSingleWindow();
        }
        else
        {
            _settings.SingleWindow = false;
        }
    }

    /// <summary>Hosts a tool window as a panel when it is shown, and gives it back when it is hidden.</summary>
    private void OnWindowShownOrHidden(Window window)
    {
        if (!InSingleWindow || ReferenceEquals(window, this) || IsShuttingDown || !Hostable(window))
        {
            return;
        }
        // A window in _takenOut was floated out on purpose, so showing it again does not pull it
        // back into a panel.
        if (window.IsVisible && !_panes.ContainsKey(window) && !_takenOut.Contains(window))
        {
            Host(window, showing: true);
            RetileSoon(grow: true);
        }
        else if (!window.IsVisible)
        {
            // Hiding a floated window ends its taken-out state, so it is hosted next time it is
            // shown.
            _takenOut.Remove(window);
            if (_panes.ContainsKey(window))
            {
                GiveBack(window, show: false);
                RetileSoon();
            }
        }
    }

    /// <summary>Turns a tool window into a panel inside this window.</summary>
    /// <param name="window">The window to host.</param>
    /// <param name="showing">Whether the window is about to be opened. It is not shown until it is hosted, so it never flashes up on its own first.</param>
    private void Host(Window window, bool showing = false)
    {
        if (_paneArea is null || _panes.ContainsKey(window) || window.Content is not Control content)
        {
            return;
        }
        if (window is EqualizerWindow equalizer)
        {
            // Fitted to the player's width before its size is read.
            equalizer.FitTo(PlayerPaneWidth);
        }
        var size = Placement.SizeOf(window);
        var wanted = new Size(
            size.Width > 0 ? size.Width : Math.Max(window.MinWidth, 400),
            size.Height > 0 ? size.Height : Math.Max(window.MinHeight, 300));

        // Stop the window sizing itself to its content. Left on, it becomes
        // a floor its content can later grow past, holding the whole window.
        var sizing = window.SizeToContent;
        if (sizing != SizeToContent.Manual)
        {
            window.SizeToContent = SizeToContent.Manual;
            window.Width = wanted.Width;
            window.Height = wanted.Height;
        }

        // The panel takes the window's content, its styles, its data context
        // and its resources, so a panel that becomes a window again is exactly
        // what it was: no state to watch, and nothing to copy.
        Lend(window);
        // The styles are copied before being cleared, to move them onto the panel and later back.
        var styles = window.Styles.ToList();
        window.Styles.Clear();

        var box = new Border { ClipToBounds = true, DataContext = window.DataContext };
        box.Styles.AddRange(styles);
        foreach (var resourceKey in window.Resources.Keys.ToList())
        {
            if (window.Resources.TryGetValue(resourceKey, out var value))
            {
                box.Resources[resourceKey] = value;
            }
        }
        box.Child = content;
        WatchPanelDrags(box);
        _paneArea.Children.Add(box);

        // The original sizing mode is kept so GiveBack can restore it.
        var pane = new Pane(window, box, content, styles, sizing) { Wanted = wanted };

        // The size each panel was last left at in this window. The visualizer
        // has no fixed size to remember.
        if (TileKindOf(window) is not TileKind.Visuals && KeyOf(pane) is { } key
            && _settings.SingleWindowSizes.TryGetValue(key, out var sized) && sized.Width > 0 && sized.Height > 0)
        {
            pane.Wanted = new Size(sized.Width, sized.Height);
        }
        box.Width = pane.Wanted.Width;
        box.Height = pane.Wanted.Height;
        box.IsVisible = false;
        // Lock, maximize and on-top controls mean nothing inside a panel. The ones hidden here are
        // remembered and shown again on give-back.
        pane.Hidden.AddRange(content.GetLogicalDescendants().OfType<Control>()
            .Where(control => control.IsVisible
                && (control is LockButton || control.Name is "MaximizeButton" or "OnTopToggle")));
        pane.Hidden.ForEach(control => control.IsVisible = false);
        _panes[window] = pane;

        // A window about to open is taken off the screen once it has opened;
        // one already open is taken off now.
        if (showing)
        {
            // A window that is about to open has no native window to order out until it has
            // opened.
            EventHandler? opened = null;
            opened = (_, _) =>
            {
                window.Opened -= opened;
                if (_panes.ContainsKey(window))
                {
                    PutAway(window);
                }
            };
            window.Opened += opened;
        }
        else
        {
            PutAway(window);
        }
    }

    /// <summary>Turns a panel back into the window it was, moving its content and styles back with it.</summary>
    /// <param name="window">The window to give back. Does nothing if it was never a panel.</param>
    /// <param name="show">Whether to bring it back in front once it is a window again.</param>
    private void GiveBack(Window window, bool show)
    {
        if (!_panes.Remove(window, out var pane))
        {
            return;
        }
        pane.Hidden.ForEach(control => control.IsVisible = true);
        // The content is detached from the box before layout runs, so it has no parent when handed
        // back to the window.
        pane.Box.Child = null;
        _paneArea?.Children.Remove(pane.Box);
        UpdateLayout();
        pane.Box.Styles.Clear();
        window.Styles.AddRange(pane.Styles);
        window.Content = pane.Content;
        if (pane.Sizing != SizeToContent.Manual)
        {
            window.SizeToContent = pane.Sizing;
        }
        if (show)
        {
            BringBack(window);
        }
    }

    /// <summary>Takes a window's content away from it, so the content can be placed elsewhere.</summary>
    private static void Lend(Window window)
    {
        window.Content = null;
        // After Content is cleared, the named presenter is updated so it drops the old child at
        // once, leaving the content free to be placed elsewhere.
        foreach (var presenter in window.GetVisualDescendants().OfType<ContentPresenter>().Where(presenter => presenter.Name == "PART_ContentPresenter"))
        {
            presenter.UpdateChild();
        }
        window.UpdateLayout();
    }

    /// <summary>Takes a window off the screen as a window of its own, without closing it.</summary>
    private void PutAway(Window window)
    {
        var native = NativeWindow(window);
        if (native == nint.Zero)
        {
            return;
        }
        var self = NativeWindow(this);
        if (self != nint.Zero)
        {
            // The window is detached as a child first; otherwise it is reordered along with this
            // window.
            ObjC.SendVoid(self, "removeChildWindow:", native);
        }
        ObjC.SendVoid(native, "orderOut:", nint.Zero);
    }

    /// <summary>Puts a window back on the screen in front of this one, rejoining it to this one.</summary>
    private void BringBack(Window window, bool belong = true)
    {
        var native = NativeWindow(window);
        if (native == nint.Zero)
        {
            return;
        }
        if (belong)
        {
            Belong(native);
        }
        ObjC.SendVoid(native, "orderFront:", nint.Zero);
    }

    /// <summary>Joins a window back to this one as its child, so they move together.</summary>
    private void Belong(nint native)
    {
        var self = NativeWindow(this);
        if (self != nint.Zero)
        {
            // In AppKit, 1 is NSWindowAbove, so the child stays in front of this window.
            ObjC.SendVoid(self, "addChildWindow:ordered:", native, (ulong)1);
        }
    }

    /// <summary>Joins each visible tool window back to this one once this window has settled after leaving the single window.</summary>
    private async Task BelongAfterLeaving(List<(Window Window, PixelPoint At)> placed)
    {
        // This gives the player window time to settle back to its own shape before windows are
        // attached to it.
        await Task.Delay(TimeSpan.FromMilliseconds(500));
        if (InSingleWindow || IsShuttingDown)
        {
            return;
        }
        foreach (var (window, at) in placed)
        {
            // A window that has become part of a single window again is left alone.
            if (!window.IsVisible || Lucent.Mac.Windows.SingleWindow.Holds(window))
            {
                continue;
            }
            // A window with no native handle is left where it is.
            if (NativeWindow(window) == 0)
            {
                continue;
            }
            if (window.Position != at)
            {
                window.Position = at;
            }
            Belong(NativeWindow(window));
        }
        SavePlacements();
    }

    /// <summary>
    /// Allows this window to be any size rather than jumping between step sizes.
    /// </summary>
    private void FreeShape()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        var native = NativeWindow(this);
        if (native != 0)
        {
            // Content resize increments of 1 by 1 allow any size.
            ObjC.SendVoid(native, "setContentResizeIncrements:", new ObjC.CGSize { Width = 1, Height = 1 });
        }
    }

    /// <summary>Pulls one window out of this one's window and puts it back as a window of its own, without closing it.</summary>
    /// <param name="window">The window to take out. Nothing happens unless it is hosted in this window.</param>
    /// <returns>Whether the window was taken out.</returns>
    private bool TakeOutOfSingleWindow(Window window)
    {
        if (!_panes.TryGetValue(window, out var pane))
        {
            return false;
        }
        var at = pane.Box.TranslatePoint(new Point(0, 0), this) ?? new Point(0, 0);
        var size = pane.Box.Bounds.Size;
        // Marked before GiveBack, so the visibility handler does not host it again.
        _takenOut.Add(window);
        GiveBack(window, show: false);
        window.SizeToContent = SizeToContent.Manual;
        // It opens exactly over the panel it came from, in screen coordinates.
        Placement.Place(window, Left + at.X, Top + at.Y, size.Width, size.Height);
        BringBack(window);
        RetileSoon();
        return true;
    }

    /// <summary>Puts a window that was taken out of this one back in its panel, if it was taken out of it from there.</summary>
    private void PutBackInSingleWindow(Window window)
    {
        // This works only for a window that came out of a panel and is still visible while the
        // single window is on.
        if (!_takenOut.Remove(window) || !InSingleWindow || !window.IsVisible)
        {
            return;
        }
        Host(window);
        RetileSoon();
    }

    /// <summary>Sizes this window to exactly fit its visible panels, which change shape as windows open, resize, float free or come back.</summary>
    private void RetileSoon(bool grow = false)
    {
        // Requests made before the posted retile runs are merged into one. A single request to
        // grow is enough to make it grow.
        _growSoon |= grow;
        if (_retilingSoon)
        {
            return;
        }
        _retilingSoon = true;

        // Once everything has settled, not after each window finishes
        // resizing: pulling a window back in brings every panel back with it
        // in the same instant, and this window's height jumps with them.
        Dispatcher.UIThread.Post(() =>
        {
            _retilingSoon = false;
            var grew = _growSoon;
            _growSoon = false;
            Retile(grew);
        }, DispatcherPriority.Background);
    }

    /// <summary>The controls this window arranges as panels, each with the sizes it can take.</summary>
    private List<(Control Box, TileWindow Tile)> PanelTiles()
    {
        // Measuring with unlimited height gives the player's natural height, rounded up to whole
        // pixels.
        PlayerRoot.Measure(new Size(PlayerPaneWidth, double.PositiveInfinity));
        var playerSize = new Size(PlayerPaneWidth, Math.Ceiling(PlayerRoot.DesiredSize.Height));
        var tiles = new List<(Control, TileWindow)>
        {
            (PlayerRoot, new TileWindow("Player", TileKind.Player,
                    playerSize.Width, playerSize.Height, playerSize.Width, playerSize.Height, FixedSize: false, LockedAt: null))
        };
        foreach (var pane in _panes.Values)
        {
            // Every hosted window is assumed to have a tile kind.
            var kind = TileKindOf(pane.Window)!.Value;
            var name = WindowLocks.NameOf(pane.Window) ?? kind.ToString();
            if (kind is TileKind.Visuals)
            {
                // The visualizer has no fixed size, so it asks for its current size, or the wanted
                // size when that is unset (NaN), and gives way down to its window's minimum.
                var size = new Size(
                    double.IsNaN(pane.Window.Width) ? pane.Wanted.Width : pane.Window.Width,
                    double.IsNaN(pane.Window.Height) ? pane.Wanted.Height : pane.Window.Height);
                tiles.Add((pane.Box, new TileWindow(name, kind, pane.Window.MinWidth, pane.Window.MinHeight, size.Width, size.Height, FixedSize: false, LockedAt: null)));
                continue;
            }
            // Other panels never ask for less than their window's minimum size. The equalizer's window
            // has none but keeps a size of its own, as it does beside the player, so that is its least.
            var least = SizesItself(pane.Window) ? pane.Wanted : new Size(pane.Window.MinWidth, pane.Window.MinHeight);
            tiles.Add((pane.Box, new TileWindow(name, kind, least.Width, least.Height,
                Math.Max(pane.Wanted.Width, least.Width), Math.Max(pane.Wanted.Height, least.Height), FixedSize: SizesItself(pane.Window), LockedAt: null)));
        }
        return tiles;
    }

    /// <summary>The height of the header above the player, for finding where the window is on the screen.</summary>
    private double HeaderHeight => _header is { Bounds.Height: > 0 } header ? header.Bounds.Height : TitleBar.Height;
}
