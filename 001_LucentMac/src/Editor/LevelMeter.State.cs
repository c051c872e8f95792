using System;
using Avalonia;
using Avalonia.Media;
using Lucent.Editor.Dsp;

namespace Lucent.Mac.Editor;

/// <summary>The meter's brushes and what it holds between readings.</summary>
public sealed partial class LevelMeter
{
    public static readonly StyledProperty<IBrush?> BarBrushProperty;
    public static readonly StyledProperty<IBrush?> TrackBrushProperty;
    public static readonly StyledProperty<IBrush?> LabelBrushProperty;

    private static readonly IBrush HotBrush;
    private static readonly IBrush WarmBrush;

    /// <summary>The bottom of the 60 dB scale, so full scale fills the bar.</summary>
    private const double FloorDb = -60;

    private double[] _levels;
    private double[] _holds;
    private DateTime[] _holdSince;
    private MeterReading? _reading;
}
