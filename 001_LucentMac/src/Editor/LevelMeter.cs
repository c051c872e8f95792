using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lucent.Editor.Dsp;

namespace Lucent.Mac.Editor;

/// <summary>A thin horizontal bar meter: one bar per channel over a 60 dB scale (warm above -6 dB) with a peak hold that turns hot at full scale,
/// and the true peak / momentary / short-term / integrated readout below it.</summary>
public sealed partial class LevelMeter : Control
{
    static LevelMeter()
    {
        HotBrush = new ImmutableSolidColorBrush(Color.FromRgb(255, 77, 79));
        WarmBrush = new ImmutableSolidColorBrush(Color.FromRgb(245, 176, 65));
        BarBrushProperty = AvaloniaProperty.Register<LevelMeter, IBrush?>(nameof(BarBrush));
        TrackBrushProperty = AvaloniaProperty.Register<LevelMeter, IBrush?>(nameof(TrackBrush));
        LabelBrushProperty = AvaloniaProperty.Register<LevelMeter, IBrush?>(nameof(LabelBrush));
        AffectsRender<LevelMeter>(BarBrushProperty, TrackBrushProperty, LabelBrushProperty);
    }

    public LevelMeter()
    {
        _levels = Array.Empty<double>();
        _holds = Array.Empty<double>();
        _holdSince = Array.Empty<DateTime>();
        Height = 30;
        ToolTip.SetTip(
            this, "Levels of what's playing. TP is the true peak (between samples) so far; M, S, and I are the momentary (0.4 s), short-term (3 s), and "
            + "integrated loudness in LUFS measured as streaming services do.");
    }

    public IBrush? BarBrush { get => GetValue(BarBrushProperty); set => SetValue(BarBrushProperty, value); }
    public IBrush? TrackBrush { get => GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public IBrush? LabelBrush { get => GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }

    /// <summary>
    /// Scale of 60 dB from FloorDb; a level at FloorDb + 30 fills half the bar.
    /// </summary>
    private static double Fraction(double db) => Math.Clamp((db - FloorDb) / 60, 0, 1);

    /// <summary>Feed a reading; a null reading drops the bars and holds to the floor and keeps the last readout.</summary>
    public void Show(MeterReading? reading)
    {
        DateTime now = DateTime.UtcNow;
        // A null reading keeps the current channel count so the bars can fall back to the floor.
        int count = reading?.Peaks.Length ?? _levels.Length;
        // A change in channel count resets every bar and hold, because the per-channel arrays are
        // indexed by channel.
        if (_levels.Length != count)
        {
            _levels = Enumerable.Repeat(FloorDb, count).ToArray();
            _holds = Enumerable.Repeat(FloorDb, count).ToArray();
            _holdSince = Enumerable.Repeat(now, count).ToArray();
        }
        for (int c = 0; c < count; c++)
        {
            double db = reading == null ? FloorDb : Math.Max(FloorDb, AudioAnalysis.ToDb(reading.Peaks[c]));
            // A rise is shown at once, but a fall is limited to 0.8 dB per reading; a null reading
            // drops straight to the floor.
            _levels[c] = db >= _levels[c] || reading == null ? db : Math.Max(db, _levels[c] - 0.8);
            if (db >= _holds[c])
            {
                _holds[c] = db;
                _holdSince[c] = now;
            }
            else if (reading == null)
                _holds[c] = FloorDb;
            else if ((now - _holdSince[c]).TotalSeconds > 1.5)
                _holds[c] = Math.Max(_levels[c], _holds[c] - 1.2);
        }
        // Only real readings replace the readout, so the last figures stay visible while nothing
        // is playing.
        if (reading != null)
            _reading = reading;
        InvalidateVisual();
    }

    public void Reset()
    {
        _reading = null;
        // The holds are left in place, but with an empty level array Show rebuilds them all on the
        // next reading.
        _levels = Array.Empty<double>();
        InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        double width = Bounds.Width;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, Bounds.Height));
        // With no channels one empty track is still drawn, so the meter keeps its shape before any
        // audio arrives.
        int channels = Math.Max(1, _levels.Length);
        for (int c = 0; c < channels; c++)
        {
            double top = c * 7;
            dc.DrawRectangle(TrackBrush, null, new Rect(0, top, width, 5), 2, 2);
            if (c >= _levels.Length)
                continue;
            double value = Fraction(_levels[c]) * width, warning = Fraction(-6) * width;
            dc.DrawRectangle(BarBrush, null, new Rect(0, top, Math.Min(value, warning), 5));
            if (value > warning)
                dc.DrawRectangle(WarmBrush, null, new Rect(warning, top, value - warning, 5));
            double hold = Fraction(_holds[c]) * width;
            // The hold marker turns hot within 0.1 dB of full scale.
            dc.DrawRectangle(_holds[c] >= -0.1 ? HotBrush : LabelBrush, null, new Rect(Math.Max(0, hold - 2), top, 2, 5));
        }
        MeterReading? reading = _reading;
        string truePeak = reading == null ? "–" : FormatLevel(AudioAnalysis.ToDb(reading.TruePeak));
        string text = $"TP {truePeak}   M {FormatLevel(reading?.Momentary)}   S {FormatLevel(reading?.ShortTerm)}   I {FormatLevel(reading?.Integrated)} LUFS";
        // Colors the readout hot once the true peak reaches full scale, 1.0 linear or 0 dBTP.
        bool clipping = reading != null && reading.TruePeak >= 1;
        var formatted =
            new FormattedText(
                text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(EditorFonts.Mono), 10.5, clipping ? HotBrush : LabelBrush ?? Brushes.Gray)
            { MaxTextWidth = Math.Max(1, width), Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
        dc.DrawText(formatted, new Point(0, channels * 7 + 2));
    }

    /// <summary>
    /// Infinite values, such as minus infinity from silence, show as a dash rather than the text of
    /// an infinity.
    /// </summary>
    internal static string FormatLevel(double? value) => value is { } v && !double.IsInfinity(v) ? v.ToString("0.0", CultureInfo.CurrentCulture) : "–";
}
