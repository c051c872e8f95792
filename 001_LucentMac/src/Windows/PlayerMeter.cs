using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lucent.Audio;
using Lucent.Settings;

namespace Lucent.Mac.Windows;

/// <summary>
/// The player's level meter beside the seek bar: a few bars of what is being heard, or its
/// wave, or nothing, as the meter mode says. It reads the player's capture once a frame.
/// </summary>
public sealed class PlayerMeter : Control
{
    const int Bars = 8;

    readonly float[] _samples = new float[512];
    readonly float[] _levels = new float[Bars];

    public AudioCapture? Capture { get; set; }

    /// <summary>Drawn again on a change, since Tick draws nothing while it is Off.</summary>
    public MeterMode Mode { get; set { field = value; InvalidateVisual(); } } = MeterMode.Bars;

    /// <summary>One frame on: reads what is heard now and lets the bars fall.</summary>
    public void Tick() => Tick(1f / 60f);

    public void Tick(float deltaTime)
    {
        if (Mode == MeterMode.Off || Capture is not { } capture)
            return;
        capture.ReadLatest(_samples, capture.DelaySamples);
        int span = _samples.Length / Bars;
        // Bars fall at a fixed rate rather than dropping at once, so a short
        // quiet moment doesn't make them flicker.
        float fall = deltaTime * 1.5f;
        for (int bar = 0; bar < Bars; bar++)
        {
            float peak = 0;
            for (int i = bar * span; i < (bar + 1) * span; i++)
                peak = MathF.Max(peak, MathF.Abs(_samples[i]));
            _levels[bar] = MathF.Max(MathF.Min(peak, 1f), _levels[bar] - fall);
        }
        InvalidateVisual();
    }

    /// <summary>A fixed picture of music playing, for screenshots.</summary>
    public void ShowSample()
    {
        float[] sample = [0.55f, 0.8f, 0.65f, 0.9f, 0.7f, 0.5f, 0.6f, 0.35f];
        sample.CopyTo(_levels, 0);
        for (int i = 0; i < _samples.Length; i++)
            _samples[i] = 0.6f * MathF.Sin(i * 0.09f);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (Mode == MeterMode.Off)
            return;
        IBrush brush = this.FindResource("AccentBrush") as IBrush ?? Brushes.White;
        double width = Bounds.Width, height = Bounds.Height;
        if (Mode == MeterMode.Scope)
        {
            var pen = new Pen(brush, 1.2);
            var last = new Point(0, height / 2);
            for (int x = 1; x < (int)width; x++)
            {
                float value = _samples[x * _samples.Length / (int)width];
                var next = new Point(x, height / 2 - value * height / 2);
                context.DrawLine(pen, last, next);
                last = next;
            }
            return;
        }
        double step = width / Bars;
        for (int bar = 0; bar < Bars; bar++)
        {
            double level = Math.Max(1, _levels[bar] * height);
            context.FillRectangle(brush, new Rect(bar * step + 1, height - level, step - 2, level));
        }
    }
}
