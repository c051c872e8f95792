using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lucent.Library;
using Lucent.Mac.Windows;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lucent.Mac.Library;

/// <summary>
/// The draggable headings of the lists. The header's cells lay the table out,
/// so the grips are siblings laid over them: each one centred on the boundary
/// it moves, and - being Canvas-positioned - free of the grid entirely. They lay
/// themselves out when the header does; <see cref="Place"/> refreshes them after
/// a drag, which can change a boundary without resizing the header.
/// </summary>
internal sealed class ColumnGrips
{
    static readonly Cursor ResizeCursor = new(StandardCursorType.SizeWestEast);
    const double GripWidth = 11;
    readonly Grid _header;
    readonly Canvas _grips = new();
    readonly Func<IReadOnlyList<double>> _widths;
    readonly Action<double[]> _resize;
    readonly Action<int> _fit;
    readonly Action _done;
    Border? _dragged;
    double[] _start = Array.Empty<double>();
    double _pressX;

    public ColumnGrips(Grid header, Func<IReadOnlyList<double>> widths,
        Action<double[]> resize, Action<int> fit, Action done)
    {
        _header = header;
        _widths = widths;
        _resize = resize;
        _fit = fit;
        _done = done;
        // Cover the table - and the gap beside it, so a grip half over the last
        // column can still be taken.
        Grid.SetColumnSpan(_grips, 3);
        header.Children.Add(_grips);
        // Grips follow whenever the header is resized.
        header.SizeChanged += (_, _) => Place();
    }

    /// <summary>How far a drag can go - everything left of the reserved gap.</summary>
    public double Room => _header.Bounds.Width - _header.ColumnDefinitions[2].ActualWidth;

    public void Place()
    {
        var widths = _widths();
        // One grip per column. Columns come and go, and the dragged one must
        // outlive whatever happens while the pointer is down.
        while (_grips.Children.Count < widths.Count) _grips.Children.Add(NewGrip());
        // Removal stops at the dragged grip, so the grip holding the pointer capture is never
        // taken out from under it.
        while (_grips.Children.Count > widths.Count && _grips.Children[^1] != _dragged)
            _grips.Children.RemoveAt(_grips.Children.Count - 1);

        // Columns sit flush against the right of Room; with Room 582 and widths 200 and 300, the
        // first boundary is at 82 and the next at 282.
        var left = Room - widths.Sum();
        for (var i = 0; i < widths.Count; i++)
        {
            var grip = (Border)_grips.Children[i];
            // The index lets the handlers find which column a grip moves after the grips are
            // reused.
            grip.Tag = i;
            grip.Height = _header.Bounds.Height;
            // Subtracting 5, about half of GripWidth, centres the grip on the boundary; rounding
            // keeps it on whole pixels.
            Canvas.SetLeft(grip, Math.Round(left) - 5);
            left += widths[i];
        }
    }

    Border NewGrip()
    {
        // Only the mark shows; the border behind it is what takes the pointer, so
        // the two can draw at different sizes.
        var mark = new Border { Width = 2, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0 };
        mark.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        var grip = new Border { Width = GripWidth, Background = Brushes.Transparent, Cursor = ResizeCursor, Child = mark };

        grip.PointerEntered += (_, _) => mark.Opacity = 1;
        grip.PointerExited += (_, _) => mark.Opacity = grip == _dragged ? 1 : 0;
        grip.PointerPressed += OnGripPressed;
        grip.PointerMoved += OnGripMoved;
        grip.PointerReleased += (_, e) => e.Pointer.Capture(null);
        // Escape or a notification cancelling a press - EndDrag then leaves the
        // columns and the saved setting as they were.
        grip.PointerCaptureLost += (_, _) => EndDrag(grip);
        return grip;
    }

    void OnGripPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border grip || !e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            // A double-click fits columns straight away and doesn't start a drag.
            foreach (var left in ColumnWidths.FittedBy((int)grip.Tag!)) _fit(left);
            Place();
            return;
        }
        _dragged = grip;
        // Widths at the press; each move is worked out from these plus the total offset, so
        // rounding doesn't build up over many moves.
        _start = _widths().ToArray();
        _pressX = e.GetPosition(_header).X;
        e.Pointer.Capture(grip);
    }

    void OnGripMoved(object? sender, PointerEventArgs e)
    {
        if (_dragged is not { } grip || sender != grip) return;
        var widths = ColumnWidths.Drag(_start, (int)grip.Tag!, e.GetPosition(_header).X - _pressX, Room);
        // Skips resizing and re-laying when the move changes nothing.
        if (widths.SequenceEqual(_widths())) return;
        _resize(widths);
        Place();
    }

    void EndDrag(Border grip)
    {
        // Capture lost by a grip that isn't being dragged, such as after a double-click, is
        // ignored.
        if (grip != _dragged) return;
        _dragged = null;
        ((Border)grip.Child!).Opacity = grip.IsPointerOver ? 1 : 0;
        // _done runs only if the widths differ from those at the press.
        if (!_start.SequenceEqual(_widths())) _done();
        Place();
    }
}
