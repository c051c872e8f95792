using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lucent.Mac.Editor;

/// <summary>One stem's waveform in the stems window: its peaks mirrored about the middle, filled, with the playhead over it.</summary>
public sealed class StemWaveform : Control
{
    private readonly float[] _peaks;

    /// <param name="peaks">The loudest sample of each equal span of the stem, 0 to 1, left to right.</param>
    public StemWaveform(float[] peaks) => _peaks = peaks;

    public IBrush? Fill { get; set; }

    public double FillOpacity { get; set; } = 1;

    public IBrush PlayheadBrush { get; set; } = Brushes.White;

    /// <summary>Where playing is, as a fraction of the song; setting it repaints.</summary>
    public double Playhead
    {
        get => _playhead;
        set { _playhead = value; InvalidateVisual(); }
    }
    private double _playhead;

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height, middle = height / 2;
        // A transparent fill lets a click anywhere on the row reach the waveform.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        if (width <= 0 || _peaks.Length == 0)
            return;
        var shape = new StreamGeometry();
        using (var figure = shape.Open())
        {
            figure.BeginFigure(new Point(0, middle), true);
            for (int i = 0; i < _peaks.Length; i++)
                figure.LineTo(new Point((i + 0.5) * width / _peaks.Length, middle - _peaks[i] * middle));
            for (int i = _peaks.Length - 1; i >= 0; i--)
                figure.LineTo(new Point((i + 0.5) * width / _peaks.Length, middle + _peaks[i] * middle));
            figure.EndFigure(true);
        }
        using (context.PushOpacity(FillOpacity))
            context.DrawGeometry(Fill ?? Brushes.Gray, null, shape);
        double x = Math.Clamp(_playhead, 0, 1) * width;
        context.DrawLine(new Pen(PlayheadBrush, 1.5), new Point(x, 0), new Point(x, height));
    }
}
