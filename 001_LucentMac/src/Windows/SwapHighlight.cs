using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lucent.Mac.Windows;

/// A see-through window drawn over the spot a dragged window would swap into, or over one
/// that is locked. It takes no input of its own.
public sealed partial class SwapHighlight : Window
{
    private readonly Border _fill;
    private readonly Border _outline;
    private readonly Border _badge;
    private readonly TextBlock _label;

    public SwapHighlight()
    {
        // No frame, no taskbar entry, no activation and no hit-testing, so it never takes focus or
        // clicks away from the window being dragged.
        SystemDecorations = SystemDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // 1×1 to start; ShowLabelled sets the real size and position.
        Width = 1;
        Height = 1;

        // Only the fill is faint; the outline and badge use the same brush at full strength.
        _fill = new Border { Opacity = 0.22 };

        _label = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };

        _badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = _label,
        };

        _outline = new Border
        {
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(6),
        };

        // All three are stacked in one cell: the fill and outline span the region and the badge
        // sits in its middle.
        Content = new Grid
        {
            Children = { _fill, _outline, _badge },
        };
    }

    /// Where a dragged tile would go, while one is being dragged over a region that can swap.
    public void ShowAt(double left, double top, double width, double height, string? name) =>
        ShowLabelled(
            left,
            top,
            width,
            height,
            string.IsNullOrEmpty(name) ? "Swap" : "Swap with " + name);

    /// The region a dragged tile is over, while it won't go.
    public void ShowLocked(double left, double top, double width, double height, string? name) =>
        ShowLabelled(
            left,
            top,
            width,
            height,
            (string.IsNullOrEmpty(name) ? "This window" : name) + " is locked");

    /// <summary>
    /// A null or empty name falls back to generic text: "Swap" or "This window is locked".
    /// </summary>
    private void ShowLabelled(
        double left,
        double top,
        double width,
        double height,
        string text)
    {
        _label.Text = text;

        // Taken from the app's accent, not a colour of its own.
        if (Application.Current?.TryFindResource(
                "AccentBrush",
                Application.Current.ActualThemeVariant,
                out var accent) == true
            && accent is IBrush brush)
        {
            // If AccentBrush isn't found, the brushes set on an earlier call are kept.
            _fill.Background = brush;
            _outline.BorderBrush = brush;
            _badge.Background = brush;
        }

        // Placed before Show so it first appears in the right spot, then placed again afterwards,
        // since showing the window can move it.
        Placement.Place(this, left, top, width, height);

        if (!IsVisible)
        {
            Show();
            Placement.Place(this, left, top, width, height);
        }
    }
}
