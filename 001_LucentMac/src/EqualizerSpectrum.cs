using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Editor.Dsp;

namespace Lucent.Mac;

/// <summary>
/// The music's live spectrum, drawn faintly behind the equalizer's response curve on the same
/// frequency scale as the bands, so a boost can be seen landing on what plays.
/// </summary>
internal sealed class EqualizerSpectrum : Control
{
    private const int Size = 4096;

    private readonly AudioCapture _capture;
    private readonly Fft _fft = new(Size);
    private readonly float[] _samples = new float[Size];
    private readonly double[] _re = new double[Size];
    private readonly double[] _im = new double[Size];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1 / 30d) };
    private double _lowestHz = 20;
    private double _octaves = 10;

    public EqualizerSpectrum(AudioCapture capture)
    {
        _capture = capture;
        IsHitTestVisible = false;
        _timer.Tick += (_, _) => InvalidateVisual();
        AttachedToVisualTree += (_, _) => { if (!_byHand) _timer.Start(); };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    /// <summary>Drawn again only by <see cref="Advance"/>, not by the clock, as when screenshots feed it a clip.</summary>
    public bool AdvancedByHand
    {
        get => _byHand;
        set { _byHand = value; if (value) _timer.Stop(); else if (TopLevel.GetTopLevel(this) is not null) _timer.Start(); }
    }
    private bool _byHand;

    /// <summary>Draws what is heard now; the spectrum keeps no history, so the time passed changes nothing else.</summary>
    public void Advance(float seconds) => InvalidateVisual();

    /// <summary>While paused (the editor is playing, not the player) nothing is drawn.</summary>
    public bool Paused { get; set; }

    /// <summary>The frequency at the left edge and how many octaves the width spans.</summary>
    public void SetScale(double lowestHz, double octaves)
    {
        _lowestHz = lowestHz;
        _octaves = octaves;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height;
        if (Paused || _capture.IsSilent || width <= 0 || height <= 0)
            return;
        Spectrogram.Transform(_capture, _fft, _samples, _re, _im);

        double binHz = _capture.SampleRate / (double)Size;
        var shape = new StreamGeometry();
        using (var figure = shape.Open())
        {
            figure.BeginFigure(new Point(0, height), true);
            for (double x = 0; x <= width; x += 2)
            {
                int bin = Math.Clamp((int)Math.Round(_lowestHz * Math.Pow(2, _octaves * x / width) / binHz), 1, Size / 2 - 1);
                // The picture spans the 72 dB under a full-scale sine.
                double db = Spectrogram.Db(_re, _im, bin);
                figure.LineTo(new Point(x, height - height * Math.Clamp((db + 72) / 72, 0, 1)));
            }
            figure.LineTo(new Point(width, height));
            figure.EndFigure(true);
        }
        var brush = this.TryFindResource("FaintLineBrush", out var found) && found is IBrush faint ? faint : Brushes.Gray;
        context.DrawGeometry(brush, null, shape);
    }
}
