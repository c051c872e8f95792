using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Lucent.ClassicSkins;

namespace Lucent.Mac.Windows;

/// <summary>
/// Presents a classic skin's window: the surface's ARGB pixels drawn at a whole-pixel zoom, and
/// the pointer handed back to the surface in its own coordinates.
/// </summary>
public class ClassicSurfaceView : Control
{
    private readonly IClassicSurface _surface;
    private WriteableBitmap? _bitmap;
    private double _zoom = 1;

    public ClassicSurfaceView(IClassicSurface surface)
    {
        _surface = surface;
        Focusable = true;
    }

    /// <summary>The zoom asked for; below 1 it counts as 1.</summary>
    public double Zoom
    {
        get => _zoom;
        set { _zoom = value; InvalidateMeasure(); InvalidateVisual(); }
    }

    /// <summary>How many screen pixels each skin pixel takes.</summary>
    public double Scale => Math.Max(1, _zoom);

    /// <summary>Paints the surface again from its state.</summary>
    public void Refresh() => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize) => new(_surface.Width * Scale, _surface.Height * Scale);

    public override void Render(DrawingContext context)
    {
        _surface.Render();
        var size = new PixelSize(_surface.Width, _surface.Height);
        _bitmap = ClassicPlayerView.ToBitmap(_surface.Pixels, size.Width, size.Height, _bitmap);
        RenderOptions.SetBitmapInterpolationMode(this, Avalonia.Media.Imaging.BitmapInterpolationMode.None);
        context.DrawImage(_bitmap, new Rect(0, 0, size.Width * Scale, size.Height * Scale));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var point = e.GetPosition(this);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && _surface.PointerDown(point.X / Scale, point.Y / Scale, e.ClickCount))
        {
            e.Pointer.Capture(this);
            e.Handled = true;
            InvalidateVisual();
            return;
        }
        base.OnPointerPressed(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var point = e.GetPosition(this);
        _surface.PointerMove(point.X / Scale, point.Y / Scale);
        InvalidateVisual();
        base.OnPointerMoved(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        var point = e.GetPosition(this);
        _surface.PointerUp(point.X / Scale, point.Y / Scale);
        e.Pointer.Capture(null);
        InvalidateVisual();
        base.OnPointerReleased(e);
    }
}
