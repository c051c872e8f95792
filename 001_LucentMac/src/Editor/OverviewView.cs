/*
 * Draws a filled waveform envelope for the whole audio from a peak cache and outlines a
 * translucent box over the frame range last given to SetVisibleRange. The envelope geometry is
 * cached in _shape and rebuilt by Render when missing or when the width changes. Setting Peaks or
 * a bounds change clears that cache. Left press and drag turn the pointer's x into a frame and
 * raise NavigateRequested, while the wheel raises ZoomRequested with the vertical delta. The
 * control never moves its own box; an event handler must call SetVisibleRange for that.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Editor;

namespace Lucent.Mac.Editor;

/// <summary>
/// Waveform overview strip with the visible region marked. Click to navigate, wheel to zoom.
/// </summary>
public sealed partial class OverviewView : Control
{
  public static readonly StyledProperty<IBrush?> WaveBrushProperty        = AvaloniaProperty.Register<OverviewView, IBrush?>(nameof(WaveBrush));
  public static readonly StyledProperty<IBrush?> WindowBrushProperty      = AvaloniaProperty.Register<OverviewView, IBrush?>(nameof(WindowBrush));
  public static readonly StyledProperty<IBrush?> WindowBorderBrushProperty= AvaloniaProperty.Register<OverviewView, IBrush?>(nameof(WindowBorderBrush));
  public static readonly StyledProperty<IBrush?> BackgroundBrushProperty  = AvaloniaProperty.Register<OverviewView, IBrush?>(nameof(BackgroundBrush));

  /// <summary>
  /// Registering the brushes here makes any brush change trigger a redraw.
  /// </summary>
  static OverviewView() => AffectsRender<OverviewView>(WaveBrushProperty, WindowBrushProperty, WindowBorderBrushProperty, BackgroundBrushProperty);

  public IBrush? WaveBrush { get => GetValue(WaveBrushProperty); set => SetValue(WaveBrushProperty, value); }
  public IBrush? WindowBrush { get => GetValue(WindowBrushProperty); set => SetValue(WindowBrushProperty, value); }
  public IBrush? WindowBorderBrush { get => GetValue(WindowBorderBrushProperty); set => SetValue(WindowBorderBrushProperty, value); }
  public IBrush? BackgroundBrush { get => GetValue(BackgroundBrushProperty); set => SetValue(BackgroundBrushProperty, value); }

  public PeakCache? Peaks
  {
    get => _peaks;
    // Dropping the cached shape makes the next Render rebuild the envelope from the new cache.
    set { _peaks = value; _shape = null; InvalidateVisual(); }
  }

  /// <summary>
  /// Both values are in frames, since Render divides them by the total frame count; only the box
  /// moves, the cached shape is kept.
  /// </summary>
  public void SetVisibleRange(double start, double length)
  {
    _viewStart = start;
    _viewLength = length;
    InvalidateVisual();
  }

  public event EventHandler<double>? NavigateRequested;
  public event EventHandler<double>? ZoomRequested;

  public override void Render(DrawingContext dc)
  {
    var w = Bounds.Width;
    var h = Bounds.Height;
    dc.DrawRectangle(BackgroundBrush ?? Brushes.Transparent, null, new Rect(0, 0, w, h), 6, 6);
    if (_peaks == null || w <= 0 || _peaks.Audio.Frames == 0) return;

    // A width change under half a pixel reuses the shape, and a height-only change is not caught
    // by this check.
    if (_shape == null || Math.Abs(_shapeWidth - w) > 0.5)
    {
      _shape = BuildShape(w, h);
      _shapeWidth = w;
    }
    dc.DrawGeometry(WaveBrush, null, _shape);

    var total = (double)_peaks.Audio.Frames;
    // Frames map linearly to x: with 48000 frames, width 480, start 12000 and length 6000, the box
    // spans x 120 to 180.
    var wx = _viewStart / total * w;
    var wx2 = Math.Min(w, (_viewStart + _viewLength) / total * w);
    // When the view covers about the whole width, no box is drawn.
    if (wx2 - wx < w - 1)
    {
      // The half-pixel insets keep the 1px border crisp, and the 3px minimum keeps a deep zoom
      // visible.
      var region = new Rect(wx + 0.5, 0.5, Math.Max(3, wx2 - wx - 1), h - 1);
      using (dc.PushOpacity(0.30))
        dc.DrawRectangle(WindowBrush, null, region, 4, 4);
      dc.DrawRectangle(null, new Pen(WindowBorderBrush ?? Brushes.White, 1), region, 4, 4);
    }
  }

  private StreamGeometry BuildShape(double width, double height)
  {
    var pixelCount = Math.Max(1, (int)Math.Ceiling(width));
    var total = (double)_peaks!.Audio.Frames;
    var half = height / 2;
    var amp = height / 2 - 3;
    var envelope = new double[pixelCount];
    for (var x = 0; x < pixelCount; x++)
    {
      // Each pixel column covers total/pixelCount frames: 48000 frames over 480 columns puts
      // column 10 at frames 1000 to 1100.
      var s0 = x * total / pixelCount;
      var s1 = (x + 1) * total / pixelCount;
      var v = 0.0;
      for (var ch = 0; ch < _peaks.Audio.ChannelCount; ch++)
      {
        var (mn, mx) = _peaks.Range(ch, s0, s1);
        // The loudest absolute peak over all channels sets the column's height.
        v = Math.Max(v, Math.Max(Math.Abs(mn), Math.Abs(mx)));
      }
      // Silence still draws a line about one pixel tall, and values above 1 are clipped to full
      // height.
      envelope[x] = Math.Max(0.5 / amp, Math.Min(1.0, v));
    }
    var geometry = new StreamGeometry();
    using (var context = geometry.Open())
    {
      // The outline runs along the upper edge left to right, then back along the mirrored lower
      // edge, and closes into one filled shape.
      context.BeginFigure(new Point(0, half - envelope[0] * amp), true);
      for (var x = 0; x < pixelCount; x++)
        context.LineTo(new Point(x + 0.5, half - envelope[x] * amp));
      for (var x = pixelCount - 1; x >= 0; x--)
        context.LineTo(new Point(x + 0.5, half + envelope[x] * amp));
      context.EndFigure(true);
    }
    return geometry;
  }

  protected override void OnPointerPressed(PointerPressedEventArgs e)
  {
    base.OnPointerPressed(e);
    if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
    // Capture keeps drag updates coming when the pointer leaves the strip.
    e.Pointer.Capture(this);
    _dragging = true;
    Navigate(e.GetPosition(this).X);
    e.Handled = true;
  }

  protected override void OnPointerMoved(PointerEventArgs e)
  {
    base.OnPointerMoved(e);
    if (_dragging && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
      Navigate(e.GetPosition(this).X);
  }

  protected override void OnPointerReleased(PointerReleasedEventArgs e)
  {
    base.OnPointerReleased(e);
    _dragging = false;
    e.Pointer.Capture(null);
  }

  protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
  {
    base.OnPointerCaptureLost(e);
    // Clearing the flag here stops moves from navigating after capture is taken away.
    _dragging = false;
  }

  protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
  {
    base.OnPointerWheelChanged(e);
    ZoomRequested?.Invoke(this, e.Delta.Y);
    e.Handled = true;
  }

  private void Navigate(double x)
  {
    if (_peaks == null || Bounds.Width <= 0) return;
    // Clamping maps positions left or right of the strip to the first or last frame.
    var frames = Math.Clamp(x / Bounds.Width, 0, 1) * _peaks.Audio.Frames;
    NavigateRequested?.Invoke(this, frames);
  }

  private void OnBoundsPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
  {
    if (e.Property != BoundsProperty) return;
    _shape = null;
    InvalidateVisual();
  }
}
