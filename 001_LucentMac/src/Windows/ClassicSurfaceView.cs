using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Lucent.ClassicSkins;

namespace Lucent.Mac.Windows;

/// <summary>
/// Shows a classic window's surface (the equalizer, the playlist's frame): the pixels it
/// paints, drawn square at the zoom asked for, with the pointer handed back to it in its own
/// pixels.
/// </summary>
public sealed class ClassicSurfaceView : Control
{
    WriteableBitmap? _bitmap;
    double _zoom = 1;

    public ClassicSurfaceView(IClassicSurface surface)
    {
        Surface = surface;
        ClipToBounds = true;
        Surface.Render();
    }

    public IClassicSurface Surface { get; }

    /// <summary>How many screen pixels stand for one of the skin's: 1, or 2 at double size.</summary>
    public double Zoom
    {
        get => _zoom;
        set
        {
            _zoom = Math.Max(1, Math.Round(value));
            Refresh();
        }
    }

    /// <summary>The zoom as a factor, for sizing a window around the surface.</summary>
    public double Scale => _zoom;

    /// <summary>Paints the surface again from its state and shows it.</summary>
    public void Refresh()
    {
        Surface.Render();
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) => new(Surface.Width * Scale, Surface.Height * Scale);

    public override void Render(DrawingContext context)
    {
        _bitmap = ClassicPlayerView.ToBitmap(Surface.Pixels, Surface.Width, Surface.Height, _bitmap);
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
            context.DrawImage(_bitmap, new Rect(0, 0, Surface.Width * Scale, Surface.Height * Scale));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        var at = e.GetPosition(this);
        if (Surface.PointerDown(at.X / Scale, at.Y / Scale, e.ClickCount))
        {
            e.Pointer.Capture(this);
            e.Handled = true;
        }
        Refresh();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        Surface.PointerMove(at.X / Scale, at.Y / Scale);
        if (e.Pointer.Captured == this)
            Refresh();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var at = e.GetPosition(this);
        Surface.PointerUp(at.X / Scale, at.Y / Scale);
        e.Pointer.Capture(null);
        Refresh();
    }
}
