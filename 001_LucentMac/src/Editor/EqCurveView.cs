/*
 * Draws an equalizer view on one control: a live spectrum area, a frequency grid, and, when
 * ShowCurve is set, the summed band response from ParametricEq.ResponseDb with a draggable
 * numbered handle for each band. X/Hz and Y/Db convert between pixels and frequency or gain, and
 * both rendering and hit-testing go through them. Pointer handlers edit the EqBand objects in the
 * shared list in place. They redraw and raise BandsChanged through Changed, so listeners see each
 * edit as it happens. The _dragging flag is set on press, cleared on release or capture loss, and
 * gates whether moves retune the selected band.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lucent.Editor.Dsp;

namespace Lucent.Mac.Editor;

/// <summary>The parametric EQ's curve, handles, and live spectrum, drawn on one surface: log frequency across, gain in dB up and down, bands as
/// numbered dots (hollow and dim when off), the live spectrum as a translucent area beneath.</summary>
public sealed partial class EqCurveView : Control
{
    static EqCurveView()
    {
        // AffectsRender below makes any of these brush properties redraw the control when set from
        // styles or code.
        CurveBrushProperty = AvaloniaProperty.Register<EqCurveView, IBrush?>(nameof(CurveBrush));
        GridBrushProperty = AvaloniaProperty.Register<EqCurveView, IBrush?>(nameof(GridBrush));
        LabelBrushProperty = AvaloniaProperty.Register<EqCurveView, IBrush?>(nameof(LabelBrush));
        SpectrumBrushProperty = AvaloniaProperty.Register<EqCurveView, IBrush?>(nameof(SpectrumBrush));
        HandleTextBrushProperty = AvaloniaProperty.Register<EqCurveView, IBrush?>(nameof(HandleTextBrush));
        // The two cursors are made once here and shared by every instance; OnPointerMoved swaps
        // between them for hover feedback.
        ArrowCursor = new Cursor(StandardCursorType.Arrow);
        MoveCursor = new Cursor(StandardCursorType.SizeAll);
        AffectsRender<EqCurveView>(CurveBrushProperty, GridBrushProperty, LabelBrushProperty, SpectrumBrushProperty, HandleTextBrushProperty);
    }

    public event EventHandler? BandsChanged;
    public event EventHandler? SelectedBandChanged;

    public IBrush? CurveBrush { get => GetValue(CurveBrushProperty); set => SetValue(CurveBrushProperty, value); }
    public IBrush? GridBrush { get => GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public IBrush? LabelBrush { get => GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }
    public IBrush? SpectrumBrush { get => GetValue(SpectrumBrushProperty); set => SetValue(SpectrumBrushProperty, value); }
    public IBrush? HandleTextBrush { get => GetValue(HandleTextBrushProperty); set => SetValue(HandleTextBrushProperty, value); }

    /// <summary>
    /// Setting Bands only redraws when the list is replaced. After editing bands in place from
    /// outside, call Refresh.
    /// </summary>
    public List<EqBand> Bands { get => _bands; set { _bands = value; InvalidateVisual(); } }
    /// <summary>The magnitude spectrum in dB, bin k at k * SampleRate / (2 * (length - 1)).</summary>
    public double[]? Spectrum { get => _spectrum; set { _spectrum = value; InvalidateVisual(); } }
    public int SelectedBand
    {
        get => _selected;
        // The event fires on every set, even when the index is unchanged, so listeners must
        // tolerate repeats.
        set { _selected = value; InvalidateVisual(); SelectedBandChanged?.Invoke(this, EventArgs.Empty); }
    }

    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// The width spans exactly three decades starting at MinHz, so MinHz lands at x = 0 and 1000 ×
    /// MinHz lands at the right edge.
    /// </summary>
    private double X(double hz) => Bounds.Width * Math.Log(hz / MinHz) / Math.Log(1000);
    /// <summary>
    /// This inverts X, but first clamps the x fraction to 0..1, so drags outside the control stop
    /// at the end frequencies.
    /// </summary>
    private double Hz(double x) => MinHz * Math.Pow(1000, Math.Clamp(x / Math.Max(1, Bounds.Width), 0.0, 1.0));
    /// <summary>
    /// Zero dB sits at mid-height, and RangeDb maps to 6 px below the top edge, leaving room for
    /// the handle.
    /// </summary>
    private double Y(double db) => Bounds.Height / 2 - db / RangeDb * (Bounds.Height / 2 - 6);
    /// <summary>
    /// This inverts Y, clamping to −18 dB below and RangeDb above.
    /// </summary>
    private double Db(double y) => Math.Clamp((Bounds.Height / 2 - y) / (Bounds.Height / 2 - 6) * RangeDb, -18, RangeDb);
    /// <summary>
    /// Bands without gain sit on the 0 dB line, so they can be dragged only sideways.
    /// </summary>
    private Point Handle(EqBand band) => new(X(band.Frequency), band.HasGain ? Y(band.GainDb) : Y(0));

    public override void Render(DrawingContext dc)
    {
        double width = Bounds.Width, height = Bounds.Height;
        if (width < 10 || height < 10)
            return;
        // The transparent fill makes the whole surface hit-testable, so pointer events arrive even
        // where nothing else is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        var grid = new Pen(GridBrush ?? Brushes.Gray);
        if (_spectrum is { Length: > 2 } spectrum)
        {
            // The spectrum holds length − 1 = fftSize / 2 bins. For example, 1025 values give
            // fftSize 2048, and at a 48 kHz SampleRate 1 kHz falls near bin 42.7.
            int fftSize = (spectrum.Length - 1) * 2;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext gc = geometry.Open())
            {
                gc.BeginFigure(new Point(0, height), true);
                for (int px = 0; px <= (int)width; px += 2)
                {
                    double lo = Hz(px) / SampleRate * fftSize, hi = Hz(px + 2) / SampleRate * fftSize;
                    double peak = -200;
                    // This takes the loudest bin inside each 2‑px column, so narrow peaks survive
                    // at low resolution. A column starting past the last bin keeps −200 and is
                    // drawn at the bottom.
                    for (int bin = (int)lo; bin <= Math.Min(spectrum.Length - 1, (int)Math.Ceiling(hi)); bin++)
                        peak = Math.Max(peak, spectrum[bin]);
                    // The spectrum's vertical scale is fixed at −90 dB at the bottom edge to 0 dB
                    // at the top, independent of RangeDb.
                    double top = height - Math.Clamp((peak + 90) / 90.0, 0, 1) * height;
                    gc.LineTo(new Point(px, top));
                }
                gc.LineTo(new Point(width, height));
                gc.EndFigure(true);
            }
            dc.DrawGeometry(SpectrumBrush, null, geometry);
        }
        // Grid: frequency lines, then level lines (dBFS without the curve, gain steps with it).
        foreach (double hz in new double[] { 50, 100, 200, 500, 1000, 2000, 5000, 10000 })
        {
            // The +0.5 puts 1‑px lines on pixel centers so they render sharp.
            double px = Math.Round(X(hz)) + 0.5;
            dc.DrawLine(grid, new Point(px, 0), new Point(px, height));
            dc.DrawText(Text(hz >= 1000 ? $"{hz / 1000:0}k" : $"{hz:0}", 9, LabelBrush), new Point(px + 3, height - 13));
        }
        if (!ShowCurve)
        {
            foreach (double db in new double[] { -20, -40, -60, -80 })
            {
                double py = Math.Round(height - (db + 90) / 90 * height) + 0.5;
                dc.DrawLine(grid, new Point(0, py), new Point(width, py));
                // The negative section of this format prints a typographic minus sign instead of a
                // hyphen.
                dc.DrawText(Text($"{db:0;−0} dB", 9, LabelBrush), new Point(3, py - 12));
            }
            // Without the curve, only the spectrum and the dBFS grid are shown: no response line
            // and no handles.
            return;
        }
        foreach (double db in new double[] { -12, -6, 0, 6, 12 })
        {
            double py = Math.Round(Y(db)) + 0.5;
            dc.DrawLine(grid, new Point(0, py), new Point(width, py));
            dc.DrawText(Text(db == 0 ? "0 dB" : $"{db:+0;−0}", 9, LabelBrush), new Point(3, py - 12));
        }
        var curve = new StreamGeometry();
        using (StreamGeometryContext gc = curve.Open())
        {
            for (int px = 0; px <= (int)width; px += 2)
            {
                double db = ParametricEq.ResponseDb(_bands, Hz(px), SampleRate);
                // The clamp lets extreme responses leave the plot by at most 10 px instead of
                // producing huge coordinates.
                Point point = new(px, Math.Clamp(Y(db), -10, height + 10));
                if (px == 0)
                    gc.BeginFigure(point, false);
                else
                    gc.LineTo(point);
            }
            gc.EndFigure(false);
        }
        dc.DrawGeometry(null, new Pen(CurveBrush ?? Brushes.White, 2), curve);
        // Later bands draw on top of earlier ones, which is why HandleAt searches from the end.
        for (int bi = 0; bi < _bands.Count; bi++)
        {
            EqBand band = _bands[bi];
            Point anchor = Handle(band);
            bool selected = bi == _selected;
            IBrush? fill = band.Enabled ? CurveBrush : null;
            using (dc.PushOpacity(band.Enabled ? 1 : 0.5))
            {
                // The selected band gets a thicker outline in the handle-text brush. Disabled
                // bands get no fill and half opacity.
                dc.DrawEllipse(fill, new Pen(selected ? HandleTextBrush ?? Brushes.White : CurveBrush ?? Brushes.White, selected ? 2 : 1.2), anchor, 8, 8);
                FormattedText num = Text((bi + 1).ToString(CultureInfo.CurrentCulture), 10, band.Enabled ? HandleTextBrush : CurveBrush);
                dc.DrawText(num, new Point(anchor.X - num.Width / 2, anchor.Y - num.Height / 2));
            }
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        Point position = e.GetPosition(this);
        if (HandleAt(position) is not { } hit)
            return;
        // A double-click toggles the band on or off without starting a drag. Either way, the band
        // becomes selected below.
        if (e.ClickCount == 2)
        {
            _bands[hit].Enabled = !_bands[hit].Enabled;
            Changed();
        }
        else
        {
            _dragging = true;
            // Capture keeps moves and the release coming here even after the pointer leaves the
            // control.
            e.Pointer.Capture(this);
        }
        SelectedBand = hit;
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Point position = e.GetPosition(this);
        if (!_dragging)
        {
            Cursor = HandleAt(position) != null ? MoveCursor : ArrowCursor;
            return;
        }
        if (_selected is < 0 || _selected >= _bands.Count)
            return;
        EqBand band = _bands[_selected];
        // Frequency snaps to whole hertz. Gain snaps to half-decibel steps: for example, 3.3 dB
        // doubles to 6.6, rounds to 7, and halves to 3.5.
        band.Frequency = Math.Round(Hz(position.X));
        if (band.HasGain)
            band.GainDb = Math.Round(Db(position.Y) * 2) / 2;
        // Dragging a disabled band turns it back on.
        band.Enabled = true;
        Changed();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        // Releasing always ends the drag, whether or not a handle was pressed.
        e.Pointer.Capture(null);
    }

    /// <summary>Capture lost mid-drag (the view re-parented, or another control took the click): stop dragging rather than letting moves keep retuning the
    /// selected band until mouse-up.</summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _dragging = false;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        int? over = HandleAt(e.GetPosition(this));
        // The wheel adjusts the band under the pointer, or otherwise the selected band.
        int bi = over ?? _selected;
        if (bi is < 0 || bi >= _bands.Count)
            return;
        EqBand wheeled = _bands[bi];
        // Each wheel step multiplies Q by 1.15. For example, Q 1 becomes 1.15 after one step up,
        // or about 0.756 after two steps down. The result is clamped to 0.1..30.
        wheeled.Q = Math.Clamp(wheeled.Q * Math.Pow(1.15, e.Delta.Y), 0.1, 30);
        SelectedBand = bi;
        Changed();
        e.Handled = true;
    }

    private int? HandleAt(Point position)
    {
        for (int i = _bands.Count - 1; i >= 0; i--)
        {
            Point delta = Handle(_bands[i]) - position;
            // The hit radius of 11 px is larger than the drawn 8‑px handle, giving some slack
            // around its edge.
            if (Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y) <= 11)
                return i;
        }
        return null;
    }

    /// <summary>
    /// Every band edit made by the view goes through here, so the redraw and the BandsChanged
    /// notification happen together.
    /// </summary>
    private void Changed()
    {
        InvalidateVisual();
        BandsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Labels use the editor UI font at semibold weight and fall back to gray when a brush is null.
    /// </summary>
    private FormattedText Text(string text, double size, IBrush? brush) =>
        new(
            text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(EditorFonts.Ui(this), FontStyle.Normal,
            FontWeight.SemiBold), size, brush ?? Brushes.Gray);
}
