using Avalonia;
using Avalonia.Controls;

namespace Lucent.Mac.Windows;

/// The part of the screen a panel or window is allowed to be on.
///
/// Avalonia reports a screen's geometry in *device* pixels, and on a display scaled above 100% that
/// differs from how big everything is drawn.
public static class ScreenArea
{
    /// The usable area of the display a window is on, in device pixels.
    ///
    /// When the window isn't on any screen yet this falls back to the primary display.
    public static PixelRect Of(Window window)
    {
        // ScreenFromWindow can be null before the window is placed; if there's no primary display
        // either, a fixed 1440×900 area is used.
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        return screen?.WorkingArea ?? new PixelRect(0, 0, 1440, 900);
    }

    /// The same area, measured in *logical* pixels - the unit widths and heights are given in.
    public static Rect InUnitsOf(Window window)
    {
        var area = Of(window);
        // Scaling from the window's own screen when it's known, otherwise the window's render
        // scaling; at 2.0 a 2880-pixel-wide area comes out 1440 wide.
        var scale = window.Screens.ScreenFromWindow(window)?.Scaling
            ?? window.RenderScaling;

        return new Rect(
            area.X / scale,
            area.Y / scale,
            area.Width / scale,
            area.Height / scale);
    }
}
