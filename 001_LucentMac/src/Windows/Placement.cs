using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Lucent.Mac.Windows;

/// <summary>
/// Lucent's windows measured and moved in device-independent units, turned
/// into and out of the screen's pixels by the window's desktop scaling.
/// </summary>
public static class Placement
{
    /// <summary>
    /// A scaling of zero or less counts as 1, so the divisions below never divide by zero.
    /// </summary>
    public static double Scale(Window window)
    {
        return window.DesktopScaling > 0 ? window.DesktopScaling : 1;
    }

    /// <summary>The window's left edge, in device-independent units.</summary>
    public static double Left(this Window window)
    {
        // At a scaling of 2, a pixel position of 300 is 150 units.
        return window.Position.X / Scale(window);
    }

    public static double Top(this Window window)
    {
        return window.Position.Y / Scale(window);
    }

    public static void SetLeft(this Window window, double left)
    {
        // Goes through MoveTo, so moving one edge keeps the other where it was.
        window.MoveTo(left, window.Top());
    }

    public static void SetTop(this Window window, double top)
    {
        window.MoveTo(window.Left(), top);
    }

    /// <summary>One move rather than two, so a saved layout lands where it was read.</summary>
    public static void MoveTo(this Window window, double left, double top)
    {
        PixelPoint point = PositionAt(window, left, top);
        // Assigned only when the rounded pixel point differs, so a move to where the window
        // already is does not set Position.
        if (window.Position != point)
        {
            window.Position = point;
        }
    }

    /// <summary>Where the units given mean the window's corner once scaled.</summary>
    public static PixelPoint PositionAt(Window window, double left, double top)
    {
        double scale = Scale(window);
        // Rounded to the nearest pixel: 100.4 units at a scaling of 1.5 is 150.6 pixels, which
        // lands on 151.
        return new PixelPoint((int)Math.Round(left * scale), (int)Math.Round(top * scale));
    }

    public static Size SizeOf(Window window)
    {
        // Laid-out bounds first, then a set Width, then the client size, so a window not yet laid
        // out still gives a size.
        double width = window.Bounds.Width > 0 ? window.Bounds.Width
            : !double.IsNaN(window.Width) ? window.Width
            : window.ClientSize.Width;
        double height = window.Bounds.Height > 0 ? window.Bounds.Height
            : !double.IsNaN(window.Height) ? window.Height
            : window.ClientSize.Height;
        return new Size(width, height);
    }

    public static double ActualWidth(this Window window)
    {
        return SizeOf(window).Width;
    }

    public static double ActualHeight(this Window window)
    {
        return SizeOf(window).Height;
    }

    /// <summary>The window's position and size, in the same units.</summary>
    public static Rect BoundsOf(Window window)
    {
        Size size = SizeOf(window);
        return new Rect(window.Left(), window.Top(), size.Width, size.Height);
    }

    /// <summary>Moves and sizes the window in the one set of units all of these formulas use.</summary>
    public static void Place(Window window, double left, double top, double width, double height)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.MoveTo(left, top);
        // Floored at 1 unit, so a zero or negative size from a formula still leaves the window a
        // real size.
        window.Width = Math.Max(width, 1);
        window.Height = Math.Max(height, 1);
    }

    /// <summary>Whichever screen the window is on, or the primary while it isn't on one.</summary>
    public static Rect WorkArea(Window window)
    {
        Screen? screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        // With no screen at all, a 1440 by 900 pixel area stands in, turned into units like any
        // other.
        return InUnits(window, screen?.WorkingArea ?? new PixelRect(0, 0, 1440, 900));
    }

    /// <summary>Whichever screen a given area belongs to - the one it was saved on, not the one this window happens to be on.</summary>
    public static Rect WorkAreaAt(Window window, Rect bounds)
    {
        double scale = Scale(window);
        // Turned back to pixels to ask which screen holds the area. Each side is at least 1 pixel,
        // so an area saved with no size still finds a screen.
        PixelRect area = new((int)(bounds.X * scale), (int)(bounds.Y * scale),
            Math.Max(1, (int)(bounds.Width * scale)), Math.Max(1, (int)(bounds.Height * scale)));
        // Falls back to this window's screen, then the primary, when the saved area lies on no
        // screen now connected.
        Screen? screen = window.Screens.ScreenFromBounds(area)
            ?? window.Screens.ScreenFromWindow(window)
            ?? window.Screens.Primary;
        return InUnits(window, screen?.WorkingArea ?? new PixelRect(0, 0, 1440, 900));
    }

    /// <summary>Every monitor together: the area a wall of windows is laid out across.</summary>
    public static Rect VirtualScreen(Window window)
    {
        var all = window.Screens.All;
        if (all.Count == 0)
        {
            return InUnits(window, new PixelRect(0, 0, 1440, 900));
        }
        // The union of every monitor's full bounds, taskbars included, which can take in gaps
        // where no monitor is.
        PixelRect bounds = all[0].Bounds;
        foreach (Screen screen in all.Skip(1))
        {
            bounds = bounds.Union(screen.Bounds);
        }
        return InUnits(window, bounds);
    }

    /// <summary>A pixel rectangle turned into the units the rest of this class works in.</summary>
    private static Rect InUnits(Window window, PixelRect area)
    {
        double scale = Scale(window);
        // Uses this window's scaling for every monitor, so a monitor with other scaling is
        // measured at this one's.
        return new Rect(area.X / scale, area.Y / scale, area.Width / scale, area.Height / scale);
    }
}
