using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Lucent.Mac.Windows;
using Lucent.Layout;
using Lucent.Settings;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    void Retile(bool grow = false)
    {
        // Retiling while shutting down, or with no pane area, would lay out panels that are being
        // torn down.
        if (!InSingleWindow || _paneArea is null || IsShuttingDown) return;

        var placed = PanelTiles();
        var tiles = placed.Select(panel => panel.Tile).ToList();

        var style = _settings.SingleWindowStyle;
        var headerHeight = HeaderHeight;

        // MinHeight adds the header because the layout's minimum covers only the panel canvas.
        var (minWidth, minHeight) = SingleWindowLayout.Smallest(tiles, style);
        MinWidth = minWidth;
        MinHeight = minHeight + headerHeight;

        // After Tidy the panels fill the canvas exactly, so the larger of the canvas
        // and the window is taken rather than the window's own size alone.
        var available = new Size(Math.Max(_paneArea.Bounds.Width, Bounds.Width),
                                 Math.Max(_paneArea.Bounds.Height, Bounds.Height - headerHeight));

        // Without grow the window only widens to the panels' minimum; with it the
        // layout says how much room it wants, within the work area.
        if (WindowState == WindowState.Normal)
        {
            var area = Placement.WorkArea(this);
            double width, canvas;
            if (!grow)
            {
                width = Math.Max(available.Width, minWidth);
                canvas = Math.Max(available.Height, minHeight);
            }
            else
            {
                // Position is irrelevant here - only a size is asked back from the layout.
                (width, canvas) = SingleWindowLayout.Grown(available.Width, available.Height, tiles, style,
                    (area.Width, area.Height - headerHeight));
            }

            // The half-pixel slack keeps rounding in the layout from resizing the window on every
            // retile.
            if (width > available.Width + 0.5 || canvas > available.Height + 0.5)
            {
                // OnScreen pulls the grown rectangle back inside the work area, so growing near a
                // screen edge moves the window rather than pushing it off screen.
                var rect = SingleWindowLayout.OnScreen(new TileRect(Left, Top, width, canvas + headerHeight),
                    new TileRect(area.X, area.Y, area.Width, area.Height));
                Placement.MoveTo(this, rect.Left, rect.Top);
                Width = rect.Width;
                Height = rect.Height;
                // The canvas size is taken from the clamped rectangle, not the asked-for one, so
                // the arrangement below fits the window as it really is.
                available = new Size(rect.Width, rect.Height - headerHeight);
            }
        }

        var layout = SingleWindowLayout.Arrange(available.Width, available.Height, tiles, style,
            _settings.SingleWindowSwaps);

        // The user's divider moves land on top of the layout rather than inside it, so
        // growing the window or changing the style arranges the panels around them
        // instead of throwing the dragged split away.
        var arranged = WithDividers(layout, tiles);

        // A panel that has no place is hidden, not stacked into the corner.
        foreach (var (box, tile) in placed)
        {
            if (!arranged.Places.TryGetValue(tile.Key, out var rect))
            {
                box.IsVisible = false;
                continue;
            }

            box.IsVisible = true;
            Canvas.SetLeft(box, rect.Left);
            Canvas.SetTop(box, rect.Top);

            // The player sizes itself to its content and has no frame to drag, so it
            // is placed but never resized - take its size from what it asks for.
            if (!ReferenceEquals(box, PlayerRoot))
            {
                box.Width = rect.Width;
                box.Height = rect.Height;
            }

            // So the next resize can give the window back any space the panels no
            // longer use, rather than only ever growing.
            var pane = _panes.Values.FirstOrDefault(pane => pane.Box == box);
            // Wanted and the saved size come from the layout before divider moves, so a dragged
            // split is kept only in SingleWindowDividers and is not saved twice.
            if (pane is not null && !tile.FixedSize && layout.Places.TryGetValue(tile.Key, out var placedRect))
            {
                pane.Wanted = new Size(placedRect.Width, placedRect.Height);
                _settings.SingleWindowSizes[tile.Key] = new WindowBounds { Width = placedRect.Width, Height = placedRect.Height };
            }
        }
    }

    void TidySingleWindow()
    {
        if (_paneArea is null) return;

        var placed = PanelTiles();
        var current = placed.ToDictionary(panel => panel.Tile.Key,
            panel => new TileRect(Canvas.GetLeft(panel.Box), Canvas.GetTop(panel.Box), panel.Box.Bounds.Width, panel.Box.Bounds.Height));

        var (style, _) = SingleWindowLayout.Tidy(_paneArea.Bounds.Width, _paneArea.Bounds.Height,
            placed.Select(panel => panel.Tile).ToList(), current, _settings.SingleWindowStyle);
        _settings.SingleWindowStyle = style;
        // Tidy picks a fresh style from where the panels are now, so earlier swaps and divider
        // moves are cleared; kept, they would be laid on top of the new style.
        _settings.SingleWindowSwaps.Clear();
        _settings.SingleWindowDividers.Clear();
        Retile();
        Toast.Show(PlayerRoot, FullScreenLayout.NameOf(style));
    }

    void ToggleSingleWindowFill()
    {
        if (_singleBeforeFill is { } before)
        {
            _singleBeforeFill = null;
            Placement.MoveTo(this, before.X, before.Y);
            Width = before.Width;
            Height = before.Height;
            return;
        }

        // The bounds before fill are kept so the second toggle puts the window back where it was.
        _singleBeforeFill = Placement.BoundsOf(this);
        var area = Placement.WorkArea(this);
        Placement.MoveTo(this, area.X, area.Y);
        Width = area.Width;
        Height = area.Height;
    }

    void SaveSingleWindowPlace()
    {
        // Minimised and full-screen states are skipped so their bounds never replace the normal
        // place.
        if (!InSingleWindow || WindowState is not (WindowState.Normal or WindowState.Maximized)) return;
        // While filled, the place before fill is saved, so a restart does not begin at the
        // work-area size.
        var bounds = _singleBeforeFill ?? Placement.BoundsOf(this);
        // An empty size, as before the window is first shown, is never saved.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        _settings.SingleWindowPlace = new WindowBounds
        {
            Left = bounds.X,
            Top = bounds.Y,
            Width = bounds.Width,
            Height = bounds.Height,
        };
    }

    /// <summary>
    /// The Broken-out pane a visual is part of, if it is one - the source of a
    /// keystroke or a drop on one of the panels rather than on the empty area
    /// behind them.
    /// </summary>
    Pane? PaneAt(object? source)
    {
        if (!InSingleWindow || source is not Visual visual) return null;
        foreach (var pane in _panes.Values)
            if (ReferenceEquals(pane.Box, visual) || pane.Box.IsVisualAncestorOf(visual))
                return pane;
        return null;
    }

    /// <summary>
    /// Forwards a keystroke in one of the panes to the shortcuts of the window it
    /// belongs to - the key window they expect once they are panels in this one.
    /// </summary>
    bool KeyForPane(KeyEventArgs e)
    {
        // An event already handled, or one not from inside a pane, is left for this window's own
        // shortcuts.
        if (e.Handled || PaneAt(e.Source) is not { } pane) return false;

        var forwarded = new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = e.Key,
            KeyModifiers = e.KeyModifiers,
            PhysicalKey = e.PhysicalKey,
            KeySymbol = e.KeySymbol,
            KeyDeviceType = e.KeyDeviceType,
            Source = e.Source,
        };
        pane.Window.RaiseEvent(forwarded);
        // The pane window's result is copied back, so this window does not also act on a key the
        // pane consumed.
        e.Handled = forwarded.Handled;
        return forwarded.Handled;
    }

    /// <summary>Delivers a file dropped on a Broken-out pane that is not the player.</summary>
    bool DropForPane(DragEventArgs e)
    {
        // Only tool windows take drops; a pane whose window is anything else leaves the drop to
        // the caller.
        if (PaneAt(e.Source) is { Window: ToolWindow window })
        {
            window.TakeDrop(e);
            return true;
        }
        return false;
    }

    /// <summary>Turns one of the windows' own rectangles into a tile's.</summary>
    static TileRect ToTileRect(Rect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// Opens every window that is closed - the queue and library windows, artwork
    /// and analyzer - and returns the matching closer, which puts back only the
    /// ones this opened.
    /// </summary>
    internal Action OpenEveryWindow()
    {
        var close = new List<Action>();

        // Only windows closed now are opened, so the closer leaves alone any the user already had
        // open.
        foreach (var window in new ToolWindow[] { _queue, _libraryWindow }.Where(window => !window.IsVisible))
        {
            ToggleWindow(window);
            // Each closer checks first, so a window the user closed meanwhile is not toggled back
            // open.
            close.Add(() => { if (window.IsVisible) ToggleWindow(window); });
        }
        if (!ArtworkWindow.IsOpen)
        {
            ToggleArtwork();
            close.Add(() => { if (ArtworkWindow.IsOpen) ToggleArtwork(); });
        }
        if (!AnalyzerWindow.IsOpen)
        {
            ToggleAnalyzer();
            close.Add(() => { if (AnalyzerWindow.IsOpen) ToggleAnalyzer(); });
        }

        return () => close.ForEach(action => action());
    }

    /// <summary>Lets the user move a panel in the single window by dragging it.</summary>
    void WatchPanelDrags(Avalonia.Controls.Border box)
    {
        box.PointerMoved += OnPanelDragMoved;
        box.PointerReleased += OnPanelDragReleased;
        box.PointerCaptureLost += (_, _) => EndPanelDrag(swap: false);
    }

    /// <summary>Stops both kinds of drag, so a panel set up afresh starts clean.</summary>
    void ForgetPanelDrags()
    {
        // Grips and cached layouts belong to the panels as set up; clearing them stops a drag or
        // grip from aiming at panels that are gone.
        _panelDrag = null;
        _dividerDrag = null;
        _swapOutline = null;
        _grips.Clear();
        _laidOutTiles = null;
        _laidOutBase = null;
        _laidOut = null;
    }

    /// <summary>
    /// The layout with the user's divider moves put back on it - and the grips that let
    /// them be made again, which have to move with the panels.
    /// </summary>
    TileResult WithDividers(TileResult layout, List<TileWindow> tiles)
    {
        var arranged = PanelDividers.Apply(layout, tiles, _settings.SingleWindowDividers);
        _laidOutTiles = tiles;
        _laidOutBase = layout;
        _laidOut = arranged;
        // While a grip is being dragged it stays where the pointer put it, so the
        // panels move back round it rather than the grip jumping out from under the
        // cursor mid-drag.
        if (_dividerDrag is null) ShowGrips(arranged, tiles);
        return arranged;
    }

    // Moving a panel by dragging

    /// <summary>
    /// Starts dragging the panel a click landed on, if the single window is Broken and
    /// the panel is one the layout moves.
    /// </summary>
    bool StartPanelDrag(Visual from, PointerPressedEventArgs e)
    {
        if (_paneArea is null || _laidOutTiles is null) return false;
        if (PaneAt(from) is not { } pane) return false;

        var key = KeyOf(pane);
        if (key is null) return false;
        // Fixed-size panels, and keys the layout no longer holds, cannot be dragged.
        if (_laidOutTiles.FirstOrDefault(tile => tile.Key == key) is not { FixedSize: false }) return false;

        // Captured on the panel's own frame, which is what was pressed - the pointer
        // stays with it for the whole drag, however fast it is moved.
        _panelDrag = new PanelDrag(pane, key, e.GetPosition(_paneArea));
        // Capturing on the pane's box means PointerMoved and PointerReleased arrive at that box,
        // which is what the sender checks in the handlers compare against.
        e.Pointer.Capture(pane.Box);
        return true;
    }

    void OnPanelDragMoved(object? sender, PointerEventArgs e)
    {
        var drag = _panelDrag;
        // Moves sent to any box other than the one being dragged are ignored, since every panel
        // shares these handlers.
        if (drag is null || !ReferenceEquals(sender, drag.Pane.Box) || _paneArea is null || _laidOut is null
            || _laidOutTiles is null) return;

        var at = e.GetPosition(_paneArea);
        if (!drag.Moving)
        {
            // Six pixels each way is the dead zone; a move inside it on both axes is still a
            // click.
            if (Math.Abs(at.X - drag.Start.X) < 6 && Math.Abs(at.Y - drag.Start.Y) < 6) return;
            // Only promoted to a drag once dragged past a little, so a plain click on a
            // panel - choosing in the queue, say - is still just a click.
            drag.Moving = true;
            drag.Pane.Box.Opacity = 0.6;
        }

        drag.Target = SwapTargetAt(drag.Key, at);
        ShowSwapOutline(drag.Target);
    }

    void OnPanelDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        var drag = _panelDrag;
        if (drag is null || !ReferenceEquals(sender, drag.Pane.Box)) return;
        e.Handled = true;
        EndPanelDrag(swap: true);
        e.Pointer.Capture(null);
    }

    /// <summary>Ends a panel drag, swapping the panels if it was actually moved.</summary>
    void EndPanelDrag(bool swap)
    {
        if (_panelDrag is not { } drag) return;
        _panelDrag = null;

        drag.Pane.Box.Opacity = 1;
        ShowSwapOutline(null);

        // A drag ended by lost capture, or never moved past the dead zone, only restores the
        // panel's look and swaps nothing.
        if (!swap || !drag.Moving) return;
        if (drag.Target is not { } target) return;

        // The swap is saved at once and the panels retiled, so the new order lands on screen and
        // lasts across restarts.
        WindowSwap.Remember(_settings.SingleWindowSwaps, drag.Key, target);
        _settings.Save();
        Retile();
    }

    /// <summary>
    /// The panel whose place the drag has come to rest on, or null if there is none.
    /// </summary>
    string? SwapTargetAt(string key, Point at)
    {
        if (_laidOut is null || _laidOutTiles is null) return null;
        // A dragged panel the layout has no place for has nowhere to swap from.
        if (!_laidOut.Places.TryGetValue(key, out var home)) return null;

        var tilesByKey = _laidOutTiles.ToDictionary(tile => tile.Key);
        var tile = tilesByKey[key];
        // Only keys still in the laid-out tiles are offered, so a place left over from a tile
        // since removed is never a target.
        var candidates = _laidOut.Places
            .Where(entry => entry.Key != key && tilesByKey.ContainsKey(entry.Key))
            .ToList();

        // The dragged panel is passed as movable; others are movable only when not fixed size, and
        // 64 is passed to TargetAt with them.
        var index = WindowSwap.TargetAt(at.X, at.Y, new SwapCandidate(home, tile.MinWidth, tile.MinHeight, true),
            candidates.Select(entry => new SwapCandidate(entry.Value,
                tilesByKey[entry.Key].MinWidth, tilesByKey[entry.Key].MinHeight,
                !tilesByKey[entry.Key].FixedSize)).ToList(), 64);

        // A negative index from TargetAt means no panel is under the pointer.
        return index < 0 ? null : candidates[index].Key;
    }

    /// <summary>
    /// Frames the panel the dragged one would swap with, so the user can see what is
    /// about to change before letting go.
    /// </summary>
    void ShowSwapOutline(string? target)
    {
        if (_paneArea is null) return;

        if (target is null || _laidOut is null || !_laidOut.Places.TryGetValue(target, out var rect))
        {
            if (_swapOutline is not null)
            {
                ((Avalonia.Collections.AvaloniaList<Control>)_paneArea.Children).Remove(_swapOutline);
                _swapOutline = null;
            }
            return;
        }

        if (_swapOutline is null)
        {
            var frame = new Border
            {
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6),
                BorderBrush = ThemeBrush("AccentBrush") ?? Brushes.DodgerBlue,
                Background = new SolidColorBrush(Colors.Black, 0.35),
                IsHitTestVisible = false,
                ZIndex = 20,
            };
            frame.Child = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                Foreground = ThemeBrush("TextBrush") ?? Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _swapOutline = frame;
            ((Avalonia.Collections.AvaloniaList<Control>)_paneArea.Children).Add(_swapOutline);
        }

        ((TextBlock)_swapOutline.Child).Text = $"Swap with {target}";
        Canvas.SetLeft(_swapOutline, rect.Left);
        Canvas.SetTop(_swapOutline, rect.Top);
        _swapOutline.Width = rect.Width;
        _swapOutline.Height = rect.Height;
    }

    /// <summary>
    /// The key a panel is known by in the layout - its window's locked name, or
    /// failing that the kind of tile it is.
    /// </summary>
    static string? KeyOf(Pane pane) => WindowLocks.NameOf(pane.Window) ?? TileKindOf(pane.Window)?.ToString();

    /// <summary>A brush off the theme the app is using.</summary>
    IBrush? ThemeBrush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) ? resource as IBrush : null;

    /// <summary>
    /// Replaces the grips with one for each divider line of the layout, and a
    /// second one where the line carries a width.
    /// </summary>
    void ShowGrips(TileResult layout, List<TileWindow> tiles)
    {
        if (_paneArea is null) return;

        foreach (var border in _grips)
            ((Avalonia.Collections.AvaloniaList<Control>)_paneArea.Children).Remove(border);
        _grips.Clear();

        foreach (var line in PanelDividers.Lines(layout.Places, tiles))
        {
            // A line carrying a width gets a second grip that far along, one for each edge of the
            // carried band.
            var edges = line.CarriedWidth > 0
                ? new[] { 0d, line.CarriedWidth }
                : new[] { 0d };
            foreach (var edge in edges)
                AddGrip(line, edge);
        }
    }

    /// <summary>
    /// Adds the thin draggable grip over a divider line. The cursor points across
    /// the line, the way it can be dragged.
    /// </summary>
    void AddGrip(Lucent.Layout.DividerLine line, double edge)
    {
        var grip = new Border
        {
            Background = Brushes.Transparent,
            Opacity = 0.6,
            Cursor = new Cursor(line.Across ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast),
            ZIndex = 10,
            Tag = new GripFor(line, edge),
        };
        PlaceGrip(grip, line, edge);

        grip.PointerEntered += (_, _) => grip.Background = ThemeBrush("AccentBrush") ?? Brushes.DodgerBlue;
        // The grip under an active divider drag keeps its highlight when the pointer slips off it.
        grip.PointerExited += (_, _) => { if (_dividerDrag?.Grip is not { } current || !ReferenceEquals(current, grip)) grip.Background = Brushes.Transparent; };
        grip.PointerPressed += OnGripPressed;
        grip.PointerMoved += OnGripMoved;
        grip.PointerReleased += OnGripReleased;
        // Lost capture ends the divider drag, so a grip cannot stay stuck in drag mode.
        grip.PointerCaptureLost += (_, _) => EndDividerDrag();

        ((Avalonia.Collections.AvaloniaList<Control>)_paneArea.Children).Add(grip);
        _grips.Add(grip);
    }

    /// <summary>
    /// Centres a grip on its divider line, moved along by the given offset.
    /// </summary>
    static void PlaceGrip(Avalonia.Controls.Border grip, Lucent.Layout.DividerLine line, double offset)
    {
        // The band is half the six-pixel grip, so the grip is centred on the line.
        var band = 3d;
        if (line.Across)
        {
            Canvas.SetLeft(grip, line.Start);
            Canvas.SetTop(grip, line.Position + offset - band);
            grip.Width = line.End - line.Start;
            grip.Height = 6;
        }
        else
        {
            Canvas.SetLeft(grip, line.Position + offset - band);
            Canvas.SetTop(grip, line.Start);
            grip.Width = 6;
            grip.Height = line.End - line.Start;
        }
    }
}
