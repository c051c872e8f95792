using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Windows;

public sealed class WindowSnapper
{
    // How close a moving window's edge has to get to another window's edge, or to the screen's edge, before it sticks.
    private const double SnapDistance = 16;

    // How close the corners have to be before two windows are forced the same height - close enough to be the same
    // window made up of several, far enough apart to be two windows side by side.
    private const double CornerDistance = 40;

    // How deep one window has to sit inside another before they swap.
    private const double OverlapDistance = 64;

    // How far apart two windows can end up and still be kept together.
    private const double DropDistance = 32;

    // How far a press on a locked window has to move before it counts as a drag.
    private const double LockedNudge = 4;

    // How long the cursor has to be still, mid-resize, before the window is checked against the others. While the
    // drag keeps moving neither move is made: the other windows could be holding still for a drag that isn't over,
    // and changing them underneath the drag changes the edge it lands on.
    private static readonly TimeSpan ResizeSettle = TimeSpan.FromMilliseconds(300);

    private readonly Window _main;
    private readonly List<Window> _windows = new();
    private readonly List<(Window Window, double Dx, double Dy)> _carried = new();
    private readonly List<(Window Window, PixelPoint At)> _staying = new();
    private readonly DispatcherTimer _resizeEnd;
    private Window? _moving;
    private bool _dragging;
    private Point _startCursor;
    private Box _startRect;
    private Window? _swapWith;

    // A press on a window you've locked - click its padlock to unlock it.
    private (Window Window, Point Cursor)? _lockedPress;
    private Dictionary<Window, Box> _known = new();
    private Dictionary<Window, Box> _startBoxes = new();
    private List<Linked> _linked = new();
    private SwapHighlight? _highlight;

    // Locked windows left behind by a drag of the main window's group. They need an outline of their own - the
    // highlight only marks where a tile would land.
    private readonly List<Window> _leftBehind = new();
    private readonly List<SwapHighlight> _lockOutlines = new();
    private bool _resized;
    private bool _resizeAlone;
    private Sides _resizeSides;
    private bool _adjusting;

    // Sides of the box, with a flags form below so a resize can carry more than one at once.
    private enum Side { Left, Top, Right, Bottom }

    [Flags]
    private enum Sides { None = 0, LeftSide = 1, TopSide = 2, RightSide = 4, BottomSide = 8 }

    // Whichever candidate is nearer wins.
    private static void Consider(ref double best, double candidate)
    {
        if (Math.Abs(candidate) < Math.Abs(best))
            best = candidate;
    }

    // A gap worth closing: more than two points wide and no wider than DropDistance, the nearest one winning.
    internal static void ConsiderGap(ref double best, double gap)
    {
        // Gaps of 2 points or less, either way, already count as flush. For example, gaps of 1, 10
        // and -5 give -5, since 1 is skipped and 5 is nearer than 10.
        if ((gap > 0 ? gap <= 2 : gap >= -2) || Math.Abs(gap) > DropDistance)
            return;
        // A best of 0 means no gap has been found yet, so the first gap that qualifies is always
        // taken.
        if (best == 0 || Math.Abs(gap) < Math.Abs(best))
            best = gap;
    }

    private sealed class Linked
    {
        public Linked(Window window, Box start, (double Width, double Height) min)
        {
            Window = window;
            Start = start;
            Min = min;
        }

        public Window Window { get; }
        public Box Start { get; }
        public (double Width, double Height) Min { get; }

        // At most once per side - a window that lines up with this one along the whole length of the edge would
        // otherwise arrive from two steps, and then move it twice over what it should.
        public List<(Side Own, Side Driver)> Edges { get; } = new();

        public void Follow(Side own, Side driver)
        {
            // If the same own side is reached again, it keeps the driver it was first given.
            if (Edges.All(edge => edge.Own != own))
                Edges.Add((own, driver));
        }
    }

    // The side across from this one.
    private static Side Opposite(Side side) => side switch
    {
        Side.Left => Side.Right,
        Side.Right => Side.Left,
        Side.Top => Side.Bottom,
        _ => Side.Top
    };

    // Whether two windows run along the same stretch of the edge - a point where only two corners meet doesn't
    // count.
    private static bool Across(Box a, Box b, Side side) => side is Side.Left or Side.Right
        ? a.Top < b.Bottom && b.Top < a.Bottom
        : a.Left < b.Right && b.Left < a.Right;

    // The coordinate of one side of the box.
    private static double Get(Box rect, Side side) => side switch
    {
        Side.Left => rect.Left,
        Side.Top => rect.Top,
        Side.Right => rect.Right,
        _ => rect.Bottom
    };

    private static void Set(ref Box rect, Side side, double value)
    {
        switch (side)
        {
            case Side.Left: rect.Left = value; break;
            case Side.Top: rect.Top = value; break;
            case Side.Right: rect.Right = value; break;
            default: rect.Bottom = value; break;
        }
    }

    public WindowSnapper(Window main)
    {
        _main = main;
        _resizeEnd = new DispatcherTimer { Interval = ResizeSettle };
        _resizeEnd.Tick += (_, _) => FinishResize();
        Add(main);
    }

    // Fired once the window settles, whether it was only moved or put back together - the caller decides
    // what it has to do in response, and it only needs doing once rather than after every step.
    public event EventHandler? MoveFinished;

    public bool IsBusy => _moving is not null;

    public bool IsResizing(Window window) => _resized && _moving == window;

    // Whether a window follows the main window's sideways resize even though it can't be resized itself.
    public Func<Window, bool>? FitsPlayer { get; set; }

    public IReadOnlyList<Window> Windows => _windows;

    // Every window this snaps, less the ones a single window holds.
    private IEnumerable<Window> Live => _windows.Where(window => !SingleWindow.Holds(window));

    // Whether a drag of the main window carries every window along, or only the ones docked to it.
    public Func<bool>? MoveEveryWindow { get; set; }

    public event Action<Window, Window>? Swapped;

    public void Add(Window window)
    {
        // The swap highlight is a window too, but it must never snap or take part in a drag.
        if (_windows.Contains(window) || window is SwapHighlight) return;

        _windows.Add(window);
        // A closed window is dropped from both the list and the recorded boxes, so its last box
        // can't seed a later resize.
        window.Closed += (_, _) => { _windows.Remove(window); _known.Remove(window); };
        // The press handler only sees unhandled presses, so a control that claims its own press
        // never starts a drag.
        window.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, false);
        // The move and release handlers take events that are already handled, so a drag still ends
        // when some control inside the window has claimed the release.
        window.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, true);

        // Taking the mouse away any other way - an alert, a click on someone else's window - cancels the drag too,
        // and that comes through as a lost capture with nothing after it.
        window.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => FinishMove(),
            RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

        // Moves and resizes both come through here; only a resize carries a reason.
        window.PositionChanged += (_, _) => OnBoundsChanged(window, null);
        window.Resized += (_, e) => OnBoundsChanged(window, e.Reason);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Window window || e.Handled || !e.GetCurrentPoint(window).Properties.IsLeftButtonPressed
            || e.ClickCount > 1 || window.WindowState != WindowState.Normal || FullScreen.Fills(window)
            || !OnCaption(e.Source as Visual, window))
            return;

        // Claimed before the lock check: the lock stops the move, not the press.
        if (SingleWindow.DragPanel(e.Source as Visual ?? window, e))
        {
            e.Handled = true;
            return;
        }

        if (WindowLocks.IsLocked(window))
        {
            _lockedPress = (window, Cursor(window, e));
            e.Handled = true;
            return;
        }

        // A resize still waiting to settle is wrapped up before the drag takes over the tracking state.
        FinishResize();

        _moving = window;
        _dragging = true;
        _resized = false;
        _carried.Clear();
        _staying.Clear();
        _leftBehind.Clear();
        _linked.Clear();
        _swapWith = null;
        _startCursor = Cursor(window, e);
        // Every drag is measured from this box and the cursor above, so later steps can't drift.
        _startRect = BoxOf(window);

        // The main window drags its whole group.
        if (window == _main) FindDocked();

        e.Pointer.Capture(window);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // A press on a locked window that never became a move.
        if (_lockedPress is (Window pressed, Point at) && sender == pressed)
        {
            Point now = Cursor(pressed, e);
            // A press on a locked window only shows the notice after it moves more than
            // LockedNudge on either axis. After that the press is cleared, so the notice appears
            // once per press.
            if (Math.Abs(now.X - at.X) > LockedNudge || Math.Abs(now.Y - at.Y) > LockedNudge)
            {
                _lockedPress = null;
                Toast.Show(pressed, (WindowLocks.NameOf(pressed) ?? "This window") + " is locked. Click its padlock to unlock it.");
            }
        }

        if (!_dragging || sender != _moving || _moving is not { } window) return;

        Point cursor = Cursor(window, e);
        Box rect = UnsnappedMove(cursor);
        (double snapX, double snapY) = SnapMove(window, rect);
        rect = rect.Offset(snapX, snapY);

        // Windows left behind get their outline once the drag has really moved.
        if (_leftBehind.Count > 0 && !rect.Equals(_startRect)) OutlineLeftBehind();

        // The whole group moves at once, by the same step.
        _adjusting = true;
        try
        {
            Placement.MoveTo(window, rect.Left, rect.Top);
            if (_carried.Count > 0) MoveTogether(rect);
        }
        finally { _adjusting = false; }

        // Swaps are only looked for when the window is dragged alone. A group drag never swaps.
        if (_carried.Count == 0) FindSwap(window, cursor);
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Any release ends a pending locked press, even one on a window that isn't being dragged,
        // so a later move can't raise the notice.
        _lockedPress = null;

        if (!_dragging || sender != _moving) return;

        e.Pointer.Capture(null);
        FinishMove();
        e.Handled = true;
    }

    // The end of a drag. Reached from the release in the usual case and from the lost capture in the other one.
    private void FinishMove()
    {
        if (!_dragging || _moving is not { } window) return;
        _dragging = false;

        _highlight?.Hide();
        _lockOutlines.ForEach(outline => outline.Hide());

        // The window swaps only if the drag wasn't a resize and a target was found. A group drag
        // never sets a target, because FindSwap only runs while nothing is carried.
        if (!_resized && _swapWith is { } other) Swap(window, other);
        else if (!_resized && _carried.Count == 0)
        {
            // A drag that left a gap it could have closed by itself is closed now, so the windows settle flush
            // rather than with a seam between them. One that carried other windows has moved them all and left no
            // gap of its own to close - closing around the window alone is what tore the group apart.
            CloseGap(window);

            // The window's corners are then matched against the windows beside it.
            MatchCorners(window);
        }

        // The state is cleared before MoveFinished fires, so a handler sees IsBusy as false.
        _swapWith = null;
        _moving = null;
        _carried.Clear();
        _staying.Clear();
        _leftBehind.Clear();
        _linked.Clear();
        MoveFinished?.Invoke(this, EventArgs.Empty);
    }

    // If the cursor is over another window, show the tile this window would swap into if released there.
    private void FindSwap(Window window, Point cursor)
    {
        var others = OtherWindows(window).ToList();

        // A negative index means there is no target under the cursor.
        int over = Lucent.Layout.WindowSwap.TargetAt(cursor.X, cursor.Y, Candidate(window, _startRect),
            others.Select(other => Candidate(other.Window, other.Box)).ToList(), OverlapDistance);
        _swapWith = over >= 0 ? others[over].Window : null;

        if (_swapWith is not { } target)
        {
            _highlight?.Hide();
            return;
        }

        Box rect = others[over].Box;
        if (_highlight is null)
        {
            SwapHighlight highlight = new();
            // The highlight is created only when first needed, and it closes together with the
            // main window.
            _main.Closed += (_, _) => highlight.Close();
            _highlight = highlight;
        }

        _highlight.ShowAt(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top,
            WindowLocks.NameOf(_swapWith));
    }

    private Lucent.Layout.SwapCandidate Candidate(Window window, Box rect) => new(
        new Lucent.Layout.TileRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top),
        window.MinWidth, window.MinHeight, Resizable(window) && !WindowLocks.IsLocked(window));

    // Exchange the two windows' tiles.
    private void Swap(Window window, Window other)
    {
        // The dragged window has already moved, so its tile is the box it started from, not where
        // it is now.
        Box tile = _startRect;
        Box otherTile = BoxOf(other);
        _adjusting = true;
        try
        {
            Placement.Place(other, tile.Left, tile.Top, tile.Right - tile.Left, tile.Bottom - tile.Top);
            Placement.Place(window, otherTile.Left, otherTile.Top, otherTile.Right - otherTile.Left, otherTile.Bottom - otherTile.Top);
        }
        finally { _adjusting = false; }

        Swapped?.Invoke(window, other);
    }

    // Whether the press started on the title bar rather than on a button or anything else in it.
    private static bool OnCaption(Visual? source, Window window)
    {
        for (Visual? at = source; at != null && at != window; at = at.GetVisualParent())
        {
            // The buttons and the inputs made of thumbs - only as far up as the window, so clicking a window's
            // own button is none of this, and nothing the window's content draws counts.
            if (at is Button or Slider or TextBox or ComboBox or ListBoxItem or Thumb)
                return false;

            if (at is Control control && Chrome.GetIsCaption(control))
                return true;
        }

        return false;
    }

    // The cursor on the screen rather than in the window. Positions on the window's own surface shift beneath
    // the cursor when the window moves, so working the drag out from them throws it back to where it started.
    private static Point Cursor(Window window, PointerEventArgs e)
    {
        // Positions are converted from device pixels to points. For example, a cursor at screen
        // pixel 2000 on a scale-2 display comes to 1000 points.
        PixelPoint screen = window.PointToScreen(e.GetPosition(window));
        double scale = Placement.Scale(window);
        return new Point(screen.X / scale, screen.Y / scale);
    }

    // Move every carried window by the same number points the main one has been dragged.
    private void MoveTogether(Box rect)
    {
        foreach ((Window window, double dx, double dy) in _carried)
            Placement.MoveTo(window, rect.Left + dx, rect.Top + dy);

        // Windows that stay put are held where they were.
        foreach ((Window window, PixelPoint at) in _staying)
            if (window.Position != at) window.Position = at;
    }

    // The move the cursor has asked for, from where the drag began rather than from the deltas between
    // samples - sampling those each time an event arrives slipped the window further behind every time.
    private Box UnsnappedMove(Point cursor) =>
        _startRect.Offset(cursor.X - _startCursor.X, cursor.Y - _startCursor.Y);

    // Find every window connected to the main one by touching edges. The group comes from where the windows sit
    // rather than from anything recorded.
    private void FindDocked()
    {
        Box mainBox = BoxOf(_main);
        var group = new List<(Window, Box)> { (_main, mainBox) };
        var remaining = DockableWindows().ToList();
        var locked = remaining.Where(other => WindowLocks.IsLocked(other.Window)).ToList();
        remaining.RemoveAll(other => WindowLocks.IsLocked(other.Window));

        // Told to move every window: everything unlocked comes along.
        if (MoveEveryWindow?.Invoke() == true)
        {
            group.AddRange(remaining);
            remaining.Clear();
        }

        // The group grows while it is being walked, so windows added here get checked in turn. The
        // copy of remaining lets entries be removed inside the loop.
        for (int i = 0; i < group.Count; i++)
            foreach ((Window other, Box rect) in remaining.ToList())
                if (Touching(group[i].Item2, rect))
                {
                    group.Add((other, rect));
                    remaining.Remove((other, rect));
                }

        foreach ((Window window, Box rect) in group.Skip(1))
            _carried.Add((window, rect.Left - mainBox.Left, rect.Top - mainBox.Top));
        // Locked windows always stay, even when every window is told to move.
        foreach ((Window window, _) in remaining.Concat(locked))
            _staying.Add((window, window.Position));

        // Locked windows the group would have carried - every visible one when every window is told to come
        // along, otherwise the ones touching the group - stay behind and get an outline.
        bool everyWindow = MoveEveryWindow?.Invoke() == true;
        _leftBehind.AddRange(locked
            .Where(entry => entry.Window.IsVisible && (everyWindow || group.Any(member => Touching(member.Item2, entry.Item2))))
            .Select(entry => entry.Window));
    }

    // Draw an outline at each left-behind window's tile without moving it - the marker is what lets the eye see
    // which window is holding still while the rest of the group takes the drag.
    private void OutlineLeftBehind()
    {
        // Outline windows are created once and reused across drags, and all of them close along
        // with the main window.
        while (_lockOutlines.Count < _leftBehind.Count)
        {
            SwapHighlight outline = new();
            _main.Closed += (_, _) => outline.Close();
            _lockOutlines.Add(outline);
        }

        for (int i = 0; i < _leftBehind.Count; i++)
        {
            Box tile = BoxOf(_leftBehind[i]);
            _lockOutlines[i].ShowLocked(tile.Left, tile.Top, tile.Right - tile.Left, tile.Bottom - tile.Top,
                WindowLocks.NameOf(_leftBehind[i]));
        }
    }

    // A drag that left a small gap to another window is closed - take the window to wherever its edges line up
    // with the others. Checks each placement first, so one that would overlap another window is skipped rather
    // than tidied into it.
    private void CloseGap(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;

        Box rect = BoxOf(window);
        var others = OtherWindows(window).Select(other => other.Box).ToList();

        // The nearest gap each way.
        double across = 0, along = 0;

        foreach (Box other in others)
        {
            // Gaps are only meaningful along the edge a window is facing another one across - two windows
            // that only meet at a corner have nothing between them to close.
            bool rightLeft = rect.Top < other.Bottom - 2 && other.Top < rect.Bottom - 2;
            bool topBottom = rect.Left < other.Right - 2 && other.Left < rect.Right - 2;
            if (rightLeft)
            {
                ConsiderGap(ref across, other.Left - rect.Right);
                ConsiderGap(ref across, other.Right - rect.Left);
            }
            if (topBottom)
            {
                ConsiderGap(ref along, other.Top - rect.Bottom);
                ConsiderGap(ref along, other.Bottom - rect.Top);
            }
        }

        // Both at once first, then each axis alone - and each placement checks against the others, so an axis
        // is left where it was when moving it would overlap something.

        foreach ((double dx, double dy) in new[] { (across, along), (across, 0.0), (0.0, along) })
        {
            // An offset of (0, 0) means there is no gap on either axis, so that placement is
            // skipped.
            Box moved = rect.Offset(dx, dy);
            if (dx == 0 && dy == 0) continue;
            if (others.Any(other => Overlapping(moved, other))) continue;

            _adjusting = true;
            try { Placement.MoveTo(window, moved.Left, moved.Top); }
            finally { _adjusting = false; }

            return;
        }
    }

    // A window moved or resized. The changes made here or during a drag are only recorded.
    private void OnBoundsChanged(Window window, WindowResizeReason? reason)
    {
        // Changes this code makes itself, and moves during a drag, only update the recorded box,
        // so they never look like a resize by hand.
        if (_adjusting || _dragging)
        {
            _known[window] = BoxOf(window);
            return;
        }

        // A resize by the user, or one without a reason while this window's resize is being tracked or while
        // the mouse is down.
        bool byHand = reason == WindowResizeReason.User
            || (reason is null or WindowResizeReason.Unspecified && _moving == window && _resized)
            || (reason == WindowResizeReason.Unspecified && AppKit.IsMouseDown);

        // Anything else, or a window that isn't in its normal state, is only recorded.
        if (!byHand || window.WindowState != WindowState.Normal)
        {
            // During a tracked resize, the window's start box in _known must stay where the resize
            // began. Recording its new box here would shift the start that every edge is measured
            // from.
            if (_moving != window) _known[window] = BoxOf(window);
            return;
        }

        // A second window resized while the first one is still being tracked: the first one's group ends where it
        // stood, on whatever the drag had settled.
        if (_moving != window)
        {
            // The previous window's resize is wrapped up first, so its followers and its start
            // boxes don't leak into the new one.
            FinishResize();

            _moving = window;
            _resized = true;
            _carried.Clear();
            _linked.Clear();
            _resizeSides = Sides.None;
            _resizeAlone = AppKit.IsCommandDown;
            // The box recorded before the resize is preferred. By the time the first resize event
            // arrives, the window has already changed size.
            _startRect = _known.TryGetValue(window, out Box start) ? start : BoxOf(window);

            // Where every window stood before the resize.
            _startBoxes.Clear();
            foreach (Window other in Live)
                _startBoxes[other] = _known.TryGetValue(other, out Box startBox) ? startBox : BoxOf(other);

            // For the window being resized, the box is set after the loop, so the loop can't
            // overwrite its start.
            _startBoxes[window] = _startRect;
        }

        Box rect = BoxOf(window);
        Sides moved = SidesMoved(_startRect, rect);

        // A side that starts moving joins the resize, and the linked windows are found again.
        if ((moved & ~_resizeSides) != 0)
        {
            _resizeSides |= moved;

            // Command held: the edge moves by itself, and nothing linked to it follows.
            if (!_resizeAlone)
            {
                _linked.Clear();
                // The followers are found again from scratch with every side seen so far. That
                // way, a second side joining halfway through still picks up its own followers.
                FindLinked(window, _resizeSides);
            }
        }

        // The linked windows follow on every step.
        _adjusting = true;
        try { MoveLinked(ref rect); }
        finally { _adjusting = false; }

        // Restarting the timer on every step means FinishResize only runs after ResizeSettle of
        // stillness.
        _resizeEnd.Stop();
        _resizeEnd.Start();
    }

    // The edges a move to `now` has come off `start`, by more than half a point - under that is rounding in the
    // window's own bounds, not a resize anyone asked for.
    private static Sides SidesMoved(Box start, Box now)
    {
        Sides sides = Sides.None;
        // Checked as else-if, so a window whose left and right edges both shifted is recorded as
        // moving its left side only. The same goes for top over bottom.
        if (Math.Abs(now.Left - start.Left) > 0.5) sides |= Sides.LeftSide;
        else if (Math.Abs(now.Right - start.Right) > 0.5) sides |= Sides.RightSide;
        if (Math.Abs(now.Top - start.Top) > 0.5) sides |= Sides.TopSide;
        else if (Math.Abs(now.Bottom - start.Bottom) > 0.5) sides |= Sides.BottomSide;
        return sides;
    }

    // Put the window and everything that came with it back where they belong once the cursor has gone
    // quiet - snapped, so the move doesn't end sitting between two positions.
    private void FinishResize()
    {
        _resizeEnd.Stop();
        if (!_resized || _moving is not { } window) return;

        _adjusting = true;
        try
        {
            Box rect = BoxOf(window);
            // The main window's size is never snapped, though its followers are still re-applied
            // below.
            if (window != _main) SnapSize(window, ref rect, _resizeSides);

            // Re-applied once the drag is over: the size snap can have moved an edge by the last few pixels of
            // its trim, and a window carried out there never had that last trim taken off it.
            MoveLinked(ref rect);

            Box now = BoxOf(window);
            if (!rect.Equals(now)) Placement.Place(window, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }
        finally { _adjusting = false; }

        // Wherever everything ended up is where it starts from next time.
        foreach (Window other in Live) _known[other] = BoxOf(other);

        _moving = null;
        _resized = false;
        _linked.Clear();
        _startBoxes.Clear();
        // The tracking state is cleared before the event is raised, so a handler sees the snapper
        // as no longer busy.
        MoveFinished?.Invoke(this, EventArgs.Empty);
    }

    // Find the windows a resize is going to have to resize with it. Windows whose edge sits on the moving line
    // move that edge along with it; windows that meet the line from the other side give way, each one limited by
    // its own minimum size.
    private void FindLinked(Window window, Sides edges)
    {
        Box self = _startRect;
        var group = Group(window, self);
        var steps = new List<Side>();
        // Left wins over right, and further down top wins over bottom, so each axis has only one
        // driving side. This matches SidesMoved, which records at most one side per axis.
        if (edges.HasFlag(Sides.LeftSide)) steps.Add(Side.Left);
        else if (edges.HasFlag(Sides.RightSide)) steps.Add(Side.Right);

        // The main window only takes a sideways step - its right side when no side moved sideways.
        if (window == _main)
        {
            if (steps.Count == 0) steps.Add(Side.Right);
        }
        else if (edges.HasFlag(Sides.TopSide)) steps.Add(Side.Top);
        else if (edges.HasFlag(Sides.BottomSide)) steps.Add(Side.Bottom);

        // One entry per window, whichever side reaches it - two entries for the same window means its
        // minimum subtracted twice, and its movement worked out from two different edges.
        var follows = new Dictionary<Window, Linked>();

        Linked Entry(Window other, Box rect) => follows.TryGetValue(other, out Linked? entry)
            ? entry
            : follows[other] = new Linked(other, rect, (other.MinWidth, other.MinHeight));

        foreach (Side side in steps)
        {
            double line = Get(_startRect, side);
            Side opposite = Opposite(side);
            var along = group
                .Where(other => Math.Abs(Get(other.Item2, side) - line) <= 2)
                .ToList();
            // All or nothing: if any window along the line can't be resized, none of them follow.
            // The exception is windows that fit the player when the main window is the one
            // resizing.
            if (along.Any(other => !Resizable(other.Item1) && (window != _main || !FollowsPlayer(other.Item1)))) along.Clear();
            foreach ((Window other, Box rect) in along)
                Entry(other, rect).Follow(side, side);

            // Windows meeting this one at the line from the other side give way as it moves.
            var beside = group
                .Where(other => Math.Abs(Get(other.Item2, opposite) - line) <= 2 && Across(_startRect, other.Item2, side))
                .ToList();
            // The same rule applies to the windows giving way. If even one of them is fixed, none
            // of them move, rather than leaving the group half-moved.
            if (beside.Any(other => !Resizable(other.Item1))) beside.Clear();
            foreach ((Window other, Box rect) in beside)
            {
                // A window that another, not moving, window already meets along this line stays as it is.
                if (group.Any(third => third.Item1 != other && Math.Abs(Get(third.Item2, side) - line) <= 2 && Across(third.Item2, rect, side) && !along.Any(moving => moving.Item1 == third.Item1)))
                    continue;
                Entry(other, rect).Follow(opposite, side);
            }
        }

        // With one entry per window, a follower reached from both a sideways step and an
        // up-or-down step carries both edges in a single Linked.
        _linked.AddRange(follows.Values);
    }

    private bool Resizable(Window window) => window != _main && window.CanResize;

    private bool FollowsPlayer(Window window) => !WindowLocks.IsLocked(window) && (FitsPlayer?.Invoke(window) ?? false);

    // The window's own box and everything linked to it, moved with it - called from both the move step
    // and the finish, since the edge the finish snaps to can carry the window a few pixels further than
    // where it stood during the drag.
    private void MoveLinked(ref Box rect)
    {
        if (_linked.Count == 0) return;

        Box start = _startRect;
        foreach (Side side in new[] { Side.Left, Side.Top, Side.Right, Side.Bottom })
        {
            // Measured from where the resize began, not from the previous step. That way, clamping
            // again on every step can't build up rounding drift.
            double moved = Get(rect, side) - Get(start, side);

            // Every window along a line carries the resize the same distance - the one with the least room to
            // give up is what has to stop.
            foreach (Linked linked in _linked)
                foreach ((Side own, Side driver) in linked.Edges)
                    if (driver == side)
                    {
                        double giveUp = own is Side.Left or Side.Right
                            ? linked.Start.Right - linked.Start.Left - linked.Min.Width
                            : linked.Start.Bottom - linked.Start.Top - linked.Min.Height;
                        // The amount is clamped so the follower never shrinks below its minimum.
                        // For a follower 300 wide with a minimum width of 200, the room to give up
                        // is 100, so a right edge pushing its left edge along moves 100 points at
                        // most. A follower already under its minimum gives up nothing.
                        moved = own is Side.Left or Side.Top ? Math.Min(moved, Math.Max(0, giveUp)) : Math.Max(moved, -Math.Max(0, giveUp));
                    }

            // The driving window's own edge is cut back by the same clamp, so it stops where its
            // most constrained follower has to stop.
            Set(ref rect, side, Get(start, side) + moved);
        }

        foreach (Linked linked in _linked)
        {
            Box other = BoxOf(linked.Window);
            foreach ((Side own, Side driver) in linked.Edges)
                Set(ref other, own, Get(linked.Start, own) + Get(rect, driver) - Get(start, driver));
            Placement.Place(linked.Window, other.Left, other.Top, other.Right - other.Left, other.Bottom - other.Top);
        }
    }

    // Every window connected to this one through touching edges, and those through to them in turn, each one at
    // where it stood when the resize began.
    private List<(Window, Box)> Group(Window window, Box self)
    {
        var group = new List<(Window, Box)> { (window, self) };
        var remaining = new List<(Window, Box)>(OtherWindows(window).Select(other =>
            (other.Window, _startBoxes.TryGetValue(other.Window, out Box start) ? start : other.Box)));
        for (int i = 0; i < group.Count; i++)
            foreach ((Window other, Box rect) in remaining.ToList())
                if (Touching(group[i].Item2, rect))
                {
                    group.Add((other, rect));
                    remaining.Remove((other, rect));
                }
        // The window itself is taken back out, leaving only its neighbours.
        group.RemoveAt(0);
        return group;
    }

    // Reconcile a window's corners against the windows beside it. When the windows along its left or right side
    // share one of its corners and end close to the other one, it takes their height; the same for the width
    // against the windows above and below it.
    private void MatchCorners(Window window)
    {
        if (!Resizable(window) || window.WindowState != WindowState.Normal) return;

        // Far enough apart to be two windows side by side, close enough to be one pulled a little out of line.
        const double reach = CornerDistance;

        Box rect = BoxOf(window);
        var others = OtherWindows(window).Select(other => other.Box).ToList();

        // More than half a point off, and no farther than the reach.
        bool Near(double gap, double distance) => Math.Abs(gap) > 0.5 && Math.Abs(gap) <= distance;

        // The box round every window that meets one side of this one, or nothing where none does.
        Box? Span(Func<Box, bool> touching)
        {
            var found = others.Where(touching).ToList();
            if (found.Count == 0) return null;
            return new Box
            {
                Left = found.Min(r => r.Left), Top = found.Min(r => r.Top),
                Right = found.Max(r => r.Right), Bottom = found.Max(r => r.Bottom)
            };
        }

        double minWidth = window.MinWidth, minHeight = window.MinHeight;

        // Height first, against the windows to the left and to the right.
        Box grown = rect;
        foreach (Box? other in new[]
        {
            Span(r => Math.Abs(r.Right - rect.Left) <= 2 && r.Top < rect.Bottom && rect.Top < r.Bottom),
            Span(r => Math.Abs(r.Left - rect.Right) <= 2 && r.Top < rect.Bottom && rect.Top < r.Bottom)
        })
        {
            // Once one side has reshaped the height, the other side is skipped, so the two sides
            // can't apply conflicting heights.
            if (other is not { } span || grown.Top != rect.Top || grown.Bottom != rect.Bottom) continue;

            // The window takes the span's height only if one corner is already level within 2
            // points and the other end is more than half a point but at most CornerDistance off.
            // It also has to stay at or above the window's minimum height. For example, a window 0
            // to 300 beside a span 0 to 330 grows to 330, but it doesn't grow beside a span 0 to
            // 350.
            if ((Math.Abs(span.Top - rect.Top) <= 2 && Near(span.Bottom - rect.Bottom, reach) && span.Bottom - rect.Top >= minHeight)
                || (Math.Abs(span.Bottom - rect.Bottom) <= 2 && Near(span.Top - rect.Top, reach) && rect.Bottom - span.Top >= minHeight))
            {
                grown.Top = span.Top;
                grown.Bottom = span.Bottom;
            }
        }

        // Then the width, against the windows above and below.
        foreach (Box? other in new[]
        {
            Span(r => Math.Abs(r.Bottom - rect.Top) <= 2 && r.Left < rect.Right && rect.Left < r.Right),
            Span(r => Math.Abs(r.Top - rect.Bottom) <= 2 && r.Left < rect.Right && rect.Left < r.Right)
        })
        {
            // The same rule applies to width: the first span that matches wins.
            if (other is not { } span || grown.Left != rect.Left || grown.Right != rect.Right) continue;

            if ((Math.Abs(span.Left - rect.Left) <= 2 && Near(span.Right - rect.Right, reach) && span.Right - rect.Left >= minWidth)
                || (Math.Abs(span.Right - rect.Right) <= 2 && Near(span.Left - rect.Left, reach) && rect.Right - span.Left >= minWidth))
            {
                grown.Left = span.Left;
                grown.Right = span.Right;
            }
        }

        if (grown.Equals(rect)) return;

        _adjusting = true;
        try { Placement.Place(window, grown.Left, grown.Top, grown.Right - grown.Left, grown.Bottom - grown.Top); }
        finally { _adjusting = false; }
    }

    // Whether two windows meet along an edge - overlapping, or with one edge touching the other, which is what a
    // shared border between two windows looks like.
    private static bool Touching(Box a, Box b)
    {
        bool columnsOverlap = a.Left < b.Right && b.Left < a.Right;
        // Sitting side by side needs overlapping rows plus left and right edges within 2 points of
        // each other. Sitting stacked needs overlapping columns plus top and bottom edges within 2
        // points.
        bool rightLeft = a.Top < b.Bottom && b.Top < a.Bottom && (Math.Abs(a.Right - b.Left) <= 2 || Math.Abs(b.Right - a.Left) <= 2);
        bool topBottom = columnsOverlap && (Math.Abs(a.Bottom - b.Top) <= 2 || Math.Abs(b.Bottom - a.Top) <= 2);
        return rightLeft || topBottom;
    }

    private IEnumerable<(Window Window, Box Box)> OtherWindows(Window self)
    {
        foreach (Window window in Live)
            if (window != self && window.IsVisible && window.WindowState == WindowState.Normal && !FullScreen.Fills(window)
                && !_carried.Any(carried => carried.Window == window)
                && !_linked.Any(linked => linked.Window == window))
                yield return (window, BoxOf(window));
    }

    // Windows that can join the main window's group.
    private IEnumerable<(Window Window, Box Box)> DockableWindows()
    {
        foreach (Window window in Live)
        {
            if (window == _main || window.PlatformImpl is null || window.WindowState != WindowState.Normal
                || FullScreen.Fills(window))
                continue;

            yield return (window, BoxOf(window));
        }
    }

    // Snap a moved window to any of its edges near another window's edge, or near the display's edges, and
    // pull it apart if it still ends up covering another window.
    private (double SnapX, double SnapY) SnapMove(Window window, Box rect)
    {
        const double distance = SnapDistance;
        double bestX = distance + 1;
        double bestY = distance + 1;

        // The carried windows' boxes count too, so the whole group can snap to an edge near any
        // member, not only near the dragged window.
        foreach (Box member in Members(rect))
            Nearest(window, member, ref bestX, ref bestY);

        (double keepX, double keepY) = KeepApart(window, rect,
            Math.Abs(bestX) <= distance ? bestX : 0,
            Math.Abs(bestY) <= distance ? bestY : 0);

        // Only the vertical result is checked against the work area. A group that ends up above
        // the top of the screen is pushed back down, and sideways overhang is left as it is.
        return (keepX, KeepOnScreen(window, rect, keepY));
    }

    // The nearest reachable edge for one window among the others and the display - the core of a snap,
    // once for the window as dragged and once for each window carried with it.
    private void Nearest(Window window, Box rect, ref double bestX, ref double bestY)
    {
        const double distance = SnapDistance;

        foreach (SnapTarget target in Targets(window, rect))
        {
            bool rowsOverlap = rect.Top < target.Bottom + distance && target.Top < rect.Bottom + distance;
            bool columnsOverlap = rect.Left < target.Right + distance && target.Left < rect.Right + distance;

            // Against a window only where the two are level with each other, within reach; against the screen
            // always.
            if (rowsOverlap || target.IsScreen)
            {
                Consider(ref bestX, target.Left - rect.Right);
                Consider(ref bestX, target.Right - rect.Left);

                // Against an edge on the same side as its own, as well, so the two line up.
                Consider(ref bestX, target.Left - rect.Left);
                Consider(ref bestX, target.Right - rect.Right);
            }

            if (columnsOverlap || target.IsScreen)
            {
                Consider(ref bestY, target.Top - rect.Bottom);
                Consider(ref bestY, target.Bottom - rect.Top);
                Consider(ref bestY, target.Top - rect.Top);
                Consider(ref bestY, target.Bottom - rect.Bottom);
            }
        }
    }

    // The moved window's own box, and the box each window carried along with it works out to - so a snap that
    // keeps them from covering what they used to is checked on the whole group, not on the window alone.
    private IEnumerable<Box> Members(Box rect)
    {
        yield return rect;
        foreach ((Window window, double dx, double dy) in _carried)
        {
            // Only the carried window's size is used. Its position is worked out from the dragged
            // box and its offset from the main window, because the carried window itself may not
            // have moved yet this step.
            Box size = BoxOf(window);   // only its size is used
            yield return new Box
            {
                Left = rect.Left + dx, Top = rect.Top + dy,
                Right = rect.Left + dx + size.Right - size.Left,
                Bottom = rect.Top + dy + size.Bottom - size.Top
            };
        }
    }

    // Whatever it would take to put every member of the move back on screen, once all of them are counted - the
    // group can be overhanging off the top of the work area even when the window being carried isn't.
    private double KeepOnScreen(Window window, Box rect, double dy)
    {
        foreach (Box member in Members(rect))
        {
            Box at = member.Offset(0, dy);
            // The work area is looked up for each member, so a member on another display is
            // checked against that display.
            Rect work = Placement.WorkAreaAt(window, new(at.Left, at.Top, Math.Max(1, at.Right - at.Left), Math.Max(1, at.Bottom - at.Top)));
            if (at.Top < work.Top) dy += work.Top - at.Top;
        }
        return dy;
    }

    // Whatever it would take to move the window off another window it's overlapping, in at most two passes.
    private (double Dx, double Dy) KeepApart(Window window, Box rect, double dx, double dy)
    {
        const double distance = OverlapDistance;
        var others = OtherWindows(window).Select(other => other.Box).ToList();
        // Capped at two passes, so a ring of windows can't keep pulling the group back and forth.
        // Whatever overlap is left after the second pass stays.
        for (int pass = 0; pass < 2; pass++)
        {
            Box moved = rect.Offset(dx, dy);
            Box? over = others.Where(other => Overlapping(moved, other)).Cast<Box?>().FirstOrDefault();
            if (over is not { } covered) break;

            // Pulled to whichever edge is closest, but only onto a spot that doesn't overlap another window on
            // the way to it - one pull out can put the group on top of someone else, at which point the next
            // pass takes the nearest spot that's actually clear.
            (double outDx, double outDy) = (0.0, 0.0);
            // Pulls longer than OverlapDistance are never taken. With the 64-point limit, a window
            // covering 100 points of another stays where the cursor put it.
            double outBest = distance + 1;
            foreach ((double candidateDx, double candidateDy) in new[]
            {
                (covered.Left - moved.Right, 0.0), (covered.Right - moved.Left, 0.0),
                (0.0, covered.Top - moved.Bottom), (0.0, covered.Bottom - moved.Top)
            })
            {
                // Every candidate moves along one axis only, so this sum is just that axis's
                // distance.
                double magnitude = Math.Abs(candidateDx) + Math.Abs(candidateDy);
                Box outside = moved.Offset(candidateDx, candidateDy);
                if (magnitude < outBest && !others.Any(other => Overlapping(outside, other)))
                {
                    (outDx, outDy) = (candidateDx, candidateDy);
                    outBest = magnitude;
                }
            }
            if (outBest > distance) break;

            dx += outDx;
            dy += outDy;
        }

        return (dx, dy);
    }

    /// <summary>
    /// Overlaps of 2 points or less are allowed, so windows sitting flush, or a rounding pixel
    /// apart, never count as covering each other.
    /// </summary>
    private static bool Overlapping(Box a, Box b) => a.Left < b.Right - 2 && b.Left < a.Right - 2
        && a.Top < b.Bottom - 2 && b.Top < a.Bottom - 2;

    // Snap a resized window's edges to the same things moving would snap to - another window's edges, or the
    // screen's. Each edge is checked independently, so only the ones actually being dragged are affected.
    private void SnapSize(Window window, ref Box rect, Sides edges)
    {
        const double distance = SnapDistance;

        bool left = edges.HasFlag(Sides.LeftSide);
        bool right = !left && edges.HasFlag(Sides.RightSide);
        bool top = edges.HasFlag(Sides.TopSide);
        bool bottom = !top && edges.HasFlag(Sides.BottomSide);

        // Each edge only snaps to the line it started on, or to lines ahead of it in the direction it moved.
        double bestX = distance + 1;
        double bestY = distance + 1;

        // Where the dragged edges started.
        Box start = _startRect;
        double startEdgeX = left ? start.Left : start.Right;
        double startEdgeY = top ? start.Top : start.Bottom;

        foreach (SnapTarget target in Targets(window, rect))
        {
            // The same rule as moving, against the edge being dragged rather than the whole rectangle.
            bool rowsOverlap = rect.Top < target.Bottom + distance && target.Top < rect.Bottom + distance;
            bool columnsOverlap = rect.Left < target.Right + distance && target.Left < rect.Right + distance;

            double edgeX = left ? rect.Left : rect.Right;
            double edgeY = top ? rect.Top : rect.Bottom;

            if ((left || right) && (rowsOverlap || target.IsScreen))
            {
                ConsiderAhead(ref bestX, target.Left, edgeX, startEdgeX);
                ConsiderAhead(ref bestX, target.Right, edgeX, startEdgeX);
            }
            if ((top || bottom) && (columnsOverlap || target.IsScreen))
            {
                ConsiderAhead(ref bestY, target.Top, edgeY, startEdgeY);
                ConsiderAhead(ref bestY, target.Bottom, edgeY, startEdgeY);
            }
        }

        if (Math.Abs(bestX) <= distance)
        {
            if (left) rect.Left += bestX;
            else if (right) rect.Right += bestX;
        }
        if (Math.Abs(bestY) <= distance)
        {
            if (top) rect.Top += bestY;
            else if (bottom) rect.Bottom += bestY;
        }

        // A window being made bigger doesn't get to silently grow over another window - it stops at the one
        // standing in its way. The screen isn't another window, so growing up to its edge is still what a resize
        // is for.
        bool stopped = false;
        foreach ((Window other, Box otherRect) in OtherWindows(window))
        {
            // A locked window, or the main window, stops the edge however far past it the drag went; any other
            // only within OverlapDistance. Running into a locked one says so, once.
            bool locked = WindowLocks.IsLocked(other);
            // A locked window or the main window blocks the edge whatever the overshoot, while any
            // other window only blocks it within 64 points.
            double reach = locked || other == _main ? double.MaxValue : OverlapDistance;
            bool across = rect.Top < otherRect.Bottom - 2 && otherRect.Top < rect.Bottom - 2;
            bool alongside = rect.Left < otherRect.Right - 2 && otherRect.Left < rect.Right - 2;
            double moved = 0;

            // The edge only stops at a window it started outside of (within 2 points). A window it
            // already overlapped at the start never holds it back.
            if (right && across && start.Right <= otherRect.Left + 2 && rect.Right > otherRect.Left && rect.Right - otherRect.Left <= reach)
            {
                moved = rect.Right - otherRect.Left;
                rect.Right = otherRect.Left;
            }
            else if (left && across && start.Left >= otherRect.Right - 2 && rect.Left < otherRect.Right && otherRect.Right - rect.Left <= reach)
            {
                moved = otherRect.Right - rect.Left;
                rect.Left = otherRect.Right;
            }

            if (bottom && alongside && start.Bottom <= otherRect.Top + 2 && rect.Bottom > otherRect.Top && rect.Bottom - otherRect.Top <= reach)
            {
                // The larger overshoot on either axis decides whether the locked-window notice is
                // shown.
                moved = Math.Max(moved, rect.Bottom - otherRect.Top);
                rect.Bottom = otherRect.Top;
            }
            else if (top && alongside && start.Top >= otherRect.Bottom - 2 && rect.Top < otherRect.Bottom && otherRect.Bottom - rect.Top <= reach)
            {
                moved = Math.Max(moved, otherRect.Bottom - rect.Top);
                rect.Top = otherRect.Bottom;
            }

            // The notice appears only when the edge pushed more than LockedNudge into the locked
            // window, and only for the first such window.
            if (locked && moved > LockedNudge && !stopped)
            {
                stopped = true;
                Toast.Show(other, (WindowLocks.NameOf(other) ?? "This window") + " is locked. Click its padlock to unlock it.");
            }
        }

        // Never smaller than the window's own minimum size.
        if (rect.Right - rect.Left < window.MinWidth)
        {
            // The minimum is applied last, so it can undo a stop against another window. The side
            // held still is the one not being dragged.
            if (left) rect.Left = rect.Right - window.MinWidth;
            else rect.Right = rect.Left + window.MinWidth;
        }
        if (rect.Bottom - rect.Top < window.MinHeight)
        {
            if (top) rect.Top = rect.Bottom - window.MinHeight;
            else rect.Bottom = rect.Top + window.MinHeight;
        }
    }

    // Take a candidate line if it's the one the edge started on, or ahead of the start in the direction the edge
    // has moved - not one that's closer but behind it.
    private static void ConsiderAhead(ref double best, double line, double edge, double start)
    {
        // A line is taken if it is the edge's own starting line (within half a point). Otherwise
        // it is taken only once the edge has moved and the line lies on the same side of the
        // start. For example, with a right edge that started at 500 and is now at 520, a line at
        // 530 is considered, but a line at 490 is not.
        if (Math.Abs(line - start) < 0.5 || (Math.Abs(edge - start) >= 0.5 && (line - start > 0) == (edge - start > 0)))
            Consider(ref best, line - edge);
    }

    // A box to snap to - another window's, or the work area of the display under the window.
    private readonly record struct SnapTarget(double Left, double Top, double Right, double Bottom, bool IsScreen);

    private IEnumerable<SnapTarget> Targets(Window window, Box rect)
    {
        foreach ((Window other, Box otherRect) in OtherWindows(window))
            yield return new SnapTarget(otherRect.Left, otherRect.Top, otherRect.Right, otherRect.Bottom, false);

        // The width and height are kept at 1 or more, so a collapsed box still falls on a display.
        Rect area = Placement.WorkAreaAt(window, new(rect.Left, rect.Top,
            Math.Max(1, rect.Right - rect.Left), Math.Max(1, rect.Bottom - rect.Top)));
        yield return new SnapTarget(area.Left, area.Top, area.Right, area.Bottom, true);
    }

    private static Box BoxOf(Window window)
    {
        Rect bounds = Placement.BoundsOf(window);
        return new Box { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
    }

    private record struct Box
    {
        public double Left, Top, Right, Bottom;
        public readonly Box Offset(double dx, double dy) =>
            new() { Left = Left + dx, Top = Top + dy, Right = Right + dx, Bottom = Bottom + dy };
    }
}
