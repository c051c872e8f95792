/*
 * Routes equalizer window events to the rest of the class. Curve and source-panel events trigger a
 * redraw or refresh, and the buttons start saving or queue the delete menu. Band and preamp edits
 * write into Eq before calling ClassicChanged.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Lucent.Mac;

public partial class EqualizerWindow : Window
{
    private void curveChanged(object sender, RoutedEventArgs e)
    {
        RedrawCurve();
    }

    private void updateBands()
    {
        BandsLabel.IsVisible = true;
    }

    private void updateBandsMargin()
    {
        BandsGroup.Margin = new Thickness(8, 0, 8, 0);
    }
    
    // The curve's drawing height, as DbToY reads it.
    private struct CurveSize { public double height; }

    // Y-axis position in pixels, given a dB value
    
    private static double DbToY(double db, ref CurveSize curve)
    {
        // Clamps the gain to ±CurveRangeDb and leaves a 4px margin: with a height of 200, 0 dB
        // gives 100 and +CurveRangeDb gives 4.
        return curve.height / 2 - Math.Clamp(db, -CurveRangeDb, CurveRangeDb) * (curve.height / 2 - 4) / CurveRangeDb;
    }
    
    private void saveButtonClicked(object sender, RoutedEventArgs e)
    {
        StartSaving();
    }
    
    private void deleteButtonClicked(object sender, RoutedEventArgs e)
    {
        // Queued rather than called directly, so the menu opens after this click handler returns.
        Dispatcher.UIThread.Post(ShowDeleteMenu, default(DispatcherPriority));
    }
    
    private void onToggleClicked(int band, double db)
    {
        Eq.Gains[band] = db;
        // Band edits clear the preset name, but preamp edits below do not.
        Eq.PresetName = null;
        ClassicChanged();
    }
    
    private void onPreampChanged(double db)
    {
        Eq.PreampDb = db;
        ClassicChanged();
    }
    
    private void SourcesShown(object sender, EventArgs e)
    {
        RefreshClassic();
    }
    
    private void SourcesHidden(object sender, EventArgs e)
    {
        RefreshClassic();
    }
}
