using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Lucent.Editor.Dsp;

namespace Lucent.Mac.Editor;

/// <summary>The curve's properties and what it holds between renders.</summary>
public sealed partial class EqCurveView
{
    public static readonly StyledProperty<IBrush?> CurveBrushProperty;
    public static readonly StyledProperty<IBrush?> GridBrushProperty;
    public static readonly StyledProperty<IBrush?> LabelBrushProperty;
    public static readonly StyledProperty<IBrush?> SpectrumBrushProperty;
    public static readonly StyledProperty<IBrush?> HandleTextBrushProperty;

    private static readonly Cursor ArrowCursor;
    private static readonly Cursor MoveCursor;

    /// <summary>The lowest frequency shown, at the left edge; the right edge is three decades up, 20 kHz.</summary>
    private const double MinHz = 20;

    /// <summary>The gain at the top edge, in dB; the same below the middle line down to the floor a drag may reach.</summary>
    private const double RangeDb = 18;

    private List<EqBand> _bands = new();
    private double[]? _spectrum;
    private int _selected = -1;
    private bool _dragging;

    /// <summary>The sample rate the curve and the spectrum are worked out for.</summary>
    public int SampleRate { get; set; } = 44_100;

    /// <summary>Whether the EQ curve and its handles are drawn over the spectrum, or the spectrum alone with a dBFS scale.</summary>
    public bool ShowCurve { get; set; } = true;
}
