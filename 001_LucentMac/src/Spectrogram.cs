using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Editor.Dsp;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// The analyzer's picture of what plays: a heatmap of the frequencies scrolling right to left
/// across the top, and under it the live spectrum, the waveform, the stereo spread and the
/// loudness readings, each panel shown only while it is chosen. Frequencies run on a log scale
/// from 20 Hz to 20 kHz, low at the bottom of the heatmap and at the left of the spectrum.
/// </summary>
internal sealed class Spectrogram : Control
{
    private const int Size = 4096;
    private const int Rows = 256;
    private const int Columns = 600;
    private const double LowestHz = 20;
    private const double HighestHz = 20000;
    /// <summary>The level span the colours cover, in dB below full scale.</summary>
    private const double FloorDb = 90;

    private readonly AudioCapture _capture;
    private readonly Fft _fft = new(Size);
    private readonly float[] _mono = new float[Size];
    private readonly float[] _left = new float[1024];
    private readonly float[] _right = new float[1024];
    private readonly double[] _re = new double[Size];
    private readonly double[] _im = new double[Size];
    private readonly double[] _levels = new double[Rows];
    private readonly uint[] _pixels = new uint[Columns * Rows];
    private readonly WriteableBitmap _heatmap = new(new PixelSize(Columns, Rows), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1 / 60d) };
    private DateTime _last = DateTime.UtcNow;
    private double _owed;
    private LoudnessReading _loudness;

    public Spectrogram(AudioCapture capture)
    {
        _capture = capture;
        ClipToBounds = true;
        _timer.Tick += (_, _) => Advance();
        AttachedToVisualTree += (_, _) => { if (!_byHand) _timer.Start(); };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public SpectrogramPalette Palette { get; set; }

    public AnalyzerModules Modules { get; set; } = AnalyzerModules.All;

    public double ColumnsPerSecond { get; set; } = 50;

    /// <summary>Added to every level before it is coloured, so quieter sounds show up brighter.</summary>
    public double SensitivityDb { get; set; }

    /// <summary>Starts the loudness measurement over from now.</summary>
    public void RestartLoudness() => _capture.Loudness.Restart();

    /// <summary>Whether a point lies on the loudness readings.</summary>
    public bool IsOnLoudness(Point point) => Show(AnalyzerModules.Loudness) && Layout().Loudness.Contains(point);

    /// <summary>The frequency at a height on the heatmap, or null off it.</summary>
    public double? FrequencyAt(double y)
    {
        var heatmap = Layout().Heatmap;
        if (!Show(AnalyzerModules.Heatmap) || heatmap.Height <= 0 || y < heatmap.Top || y > heatmap.Bottom)
            return null;
        return Frequency(1 - (y - heatmap.Top) / heatmap.Height);
    }

    /// <summary>One frame: the newest samples are measured, and the heatmap moves on by the columns the speed owes.</summary>
    /// <summary>
    /// Moved on only by <see cref="Advance(double)"/>, not by the clock, as when screenshots feed
    /// it a clip frame by frame.
    /// </summary>
    public bool AdvancedByHand
    {
        get => _byHand;
        set { _byHand = value; if (value) _timer.Stop(); else if (TopLevel.GetTopLevel(this) is not null) _timer.Start(); }
    }
    private bool _byHand;

    internal void Advance()
    {
        var now = DateTime.UtcNow;
        Advance((now - _last).TotalSeconds);
        _last = now;
    }

    /// <summary>Takes in the given time of what is heard, a column for each step it makes.</summary>
    internal void Advance(double seconds)
    {
        _owed = Math.Min(_owed + seconds * ColumnsPerSecond, Columns);
        Measure();
        for (; _owed >= 1; _owed--)
            AddColumn();
        _loudness = _capture.Loudness.Read();
        InvalidateVisual();
    }

    private bool Show(AnalyzerModules module) => (Modules & module) != 0;

    private static double Frequency(double fraction) => LowestHz * Math.Pow(HighestHz / LowestHz, fraction);

    /// <summary>Each row's level in dB, from the largest bin in the span of frequencies the row covers.</summary>
    private void Measure()
    {
        Transform(_capture, _fft, _mono, _re, _im);
        _capture.ReadLatestStereo(_left, _right, _capture.DelaySamples);
        double binHz = _capture.SampleRate / (double)Size;
        for (int row = 0; row < Rows; row++)
        {
            int from = Math.Clamp((int)(Frequency(row / (double)Rows) / binHz), 1, Size / 2 - 1);
            int to = Math.Clamp((int)(Frequency((row + 1) / (double)Rows) / binHz), from, Size / 2 - 1);
            double peak = double.NegativeInfinity;
            for (int bin = from; bin <= to; bin++)
                peak = Math.Max(peak, Db(_re, _im, bin));
            _levels[row] = peak;
        }
    }

    /// <summary>The Hann window over Size samples, worked out once rather than on every frame.</summary>
    private static readonly double[] SizeWindow = HannWindow(Size);

    /// <summary>A Hann window of the length given, which keeps one loud tone from smearing over the whole picture.</summary>
    private static double[] HannWindow(int length)
    {
        var window = new double[length];
        for (int i = 0; i < length; i++)
            window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (length - 1));
        return window;
    }

    /// <summary>The newest samples as they are heard, windowed and transformed into re and im.</summary>
    internal static void Transform(AudioCapture capture, Fft fft, float[] samples, double[] re, double[] im)
    {
        capture.ReadLatest(samples, capture.DelaySamples);
        double[] window = samples.Length == Size ? SizeWindow : HannWindow(samples.Length);
        for (int i = 0; i < samples.Length; i++)
        {
            re[i] = samples[i] * window[i];
            im[i] = 0;
        }
        fft.Transform(re, im);
    }

    /// <summary>A bin's level in dB, 0 for a full-scale sine (which comes out at a quarter of the size after the window).</summary>
    internal static double Db(double[] re, double[] im, int bin) =>
        10 * Math.Log10((re[bin] * re[bin] + im[bin] * im[bin]) / (re.Length * (double)re.Length / 16) + 1e-12);

    /// <summary>How bright a level shows, 0 to 1, with the sensitivity applied.</summary>
    private double Strength(double db) => Math.Clamp((db + SensitivityDb + FloorDb) / FloorDb, 0, 1);

    private void AddColumn()
    {
        for (int row = 0; row < Rows; row++)
        {
            int start = (Rows - 1 - row) * Columns;
            Array.Copy(_pixels, start + 1, _pixels, start, Columns - 1);
            _pixels[start + Columns - 1] = Colour(Strength(_levels[row]));
        }
    }

    private uint Colour(double t)
    {
        (double r, double g, double b) = Palette switch
        {
            SpectrogramPalette.Fire => (Math.Min(1, t * 3), Math.Clamp(t * 3 - 1, 0, 1), Math.Clamp(t * 3 - 2, 0, 1)),
            SpectrogramPalette.Theme => Accent(t),
            _ => (Math.Clamp(t * 4 - 2, 0, 1), Math.Clamp(t < 0.75 ? t * 4 - 1 : 4 - t * 4, 0, 1), Math.Clamp(t < 0.5 ? t * 2 : 2 - t * 2, 0, 1)),
        };
        return 0xFF000000u | (uint)(r * 255) << 16 | (uint)(g * 255) << 8 | (uint)(b * 255);
    }

    private (double, double, double) Accent(double t)
    {
        var accent = this.TryFindResource("AccentBrush", out var found) && found is ISolidColorBrush brush ? brush.Color : Colors.MediumPurple;
        return (accent.R / 255d * t, accent.G / 255d * t, accent.B / 255d * t);
    }

    private (Rect Heatmap, Rect Spectrum, Rect Waveform, Rect Stereo, Rect Loudness) Layout()
    {
        var bounds = new Rect(Bounds.Size);
        var lower = new[] { AnalyzerModules.Spectrum, AnalyzerModules.Waveform, AnalyzerModules.Stereo, AnalyzerModules.Loudness }
            .Where(Show).ToList();
        double split = !Show(AnalyzerModules.Heatmap) ? 0 : lower.Count == 0 ? bounds.Height : Math.Round(bounds.Height * 0.6);
        var heatmap = new Rect(0, 0, bounds.Width, split);
        double width = lower.Count == 0 ? 0 : bounds.Width / lower.Count;
        Rect Panel(AnalyzerModules module) => lower.IndexOf(module) is var at and >= 0
            ? new Rect(at * width, split, width, bounds.Height - split).Deflate(4)
            : default;
        return (heatmap, Panel(AnalyzerModules.Spectrum), Panel(AnalyzerModules.Waveform), Panel(AnalyzerModules.Stereo), Panel(AnalyzerModules.Loudness));
    }

    public override void Render(DrawingContext context)
    {
        var (heatmap, spectrum, waveform, stereo, loudness) = Layout();
        var pen = new Pen(this.TryFindResource("AccentBrush", out var accent) && accent is IBrush brush ? brush : Brushes.MediumPurple, 1.2);
        var text = this.TryFindResource("MutedTextBrush", out var muted) && muted is IBrush mutedBrush ? mutedBrush : Brushes.Gray;

        if (Show(AnalyzerModules.Heatmap) && heatmap.Height > 0)
        {
            using (var buffer = _heatmap.Lock())
                System.Runtime.InteropServices.Marshal.Copy((int[])(object)_pixels, 0, buffer.Address, _pixels.Length);
            context.DrawImage(_heatmap, heatmap);
        }
        if (spectrum.Width > 0)
            context.DrawGeometry(null, pen, Line(Rows, i => new Point(spectrum.X + spectrum.Width * i / (Rows - 1),
                spectrum.Bottom - spectrum.Height * Strength(_levels[i]))));
        if (waveform.Width > 0)
            context.DrawGeometry(null, pen, Line(1024, i => new Point(waveform.X + waveform.Width * i / 1023,
                waveform.Center.Y - waveform.Height / 2 * Math.Clamp(_mono[Size - 1024 + i], -1, 1))));
        if (stereo.Width > 0)
        {
            // Mid up, side across: a mono sound stands as one upright line, a wide one spreads out.
            double radius = Math.Min(stereo.Width, stereo.Height) / 2;
            context.DrawGeometry(null, pen, Line(_left.Length, i => new Point(
                stereo.Center.X + radius * Math.Clamp((_right[i] - _left[i]) / 2, -1, 1),
                stereo.Center.Y - radius * Math.Clamp((_left[i] + _right[i]) / 2, -1, 1))));
        }
        if (loudness.Width > 0)
        {
            static string Lufs(double value) => double.IsFinite(value) ? value.ToString("0.0", CultureInfo.InvariantCulture) : "–";
            var lines = $"Momentary {Lufs(_loudness.Momentary)} LUFS\nShort-term {Lufs(_loudness.ShortTerm)} LUFS\n" +
                        $"Integrated {Lufs(_loudness.Integrated)} LUFS\nRange {Lufs(_loudness.Range)} LU\nTrue peak {Lufs(_loudness.TruePeak)} dBTP";
            context.DrawText(new FormattedText(lines, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, text),
                loudness.TopLeft + new Vector(6, 6));
        }
    }

    private static StreamGeometry Line(int count, Func<int, Point> at)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        context.BeginFigure(at(0), false);
        for (int i = 1; i < count; i++)
            context.LineTo(at(i));
        context.EndFigure(false);
        return geometry;
    }
}
