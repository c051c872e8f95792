using Avalonia.Media;
using Lucent.Editor;

namespace Lucent.Mac.Editor;

/// <summary>What the overview strip holds between renders: the peaks, the visible range and the cached shape.</summary>
public sealed partial class OverviewView
{
  private PeakCache? _peaks;
  private StreamGeometry? _shape;
  private double _shapeWidth;
  private double _viewStart;
  private double _viewLength;
  private bool _dragging;

  public OverviewView()
  {
    PropertyChanged += OnBoundsPropertyChanged;
  }
}
