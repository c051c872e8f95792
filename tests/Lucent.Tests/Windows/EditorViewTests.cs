/*
 * Drives the editor's drawing controls in a headless Avalonia window on the session's UI thread.
 * Each test builds a view over a made ramp or tone and shows it in a small window. It then feeds
 * the view synthetic mouse input or a forced render and closes the window. The dispatched lambda
 * returns what it saw, so the assertions run after the dispatch has finished.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Mac.Editor;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Editor;
using Xunit;

namespace Lucent.Tests.Windows;

public class EditorViewTests
{
    /// <summary>The overview strip, clicked a quarter of the way along, asks to go a quarter of the way into it.</summary>
    [Fact]
    public void TheOverviewNavigatesWhereItIsClicked()
    {
        var audio = Made.Ramp(40_000);
        var asked = HeadlessApp.Session.Dispatch(() =>
        {
            var overview = new OverviewView { Peaks = PeakCache.Build(audio), WaveBrush = Avalonia.Media.Brushes.White };
            var window = new Window { Width = 400, Height = 40, Content = overview };
            window.Show();
            // With 400 pixels across 40,000 frames, each pixel stands for 100 frames.
            overview.SetVisibleRange(0, 10_000);
            double? frame = null;
            overview.NavigateRequested += (_, at) => frame = at;
            window.MouseDown(new Point(100, 20), MouseButton.Left);
            window.MouseUp(new Point(100, 20), MouseButton.Left);
            window.Close();
            return frame;
        }, CancellationToken.None).GetAwaiter().GetResult();

        // The click at x = 100 is a quarter of the 400-pixel width. A quarter of the ramp's 40,000
        // frames is 10,000, compared to one decimal place.
        Assert.Equal(10_000, asked!.Value, 1);
    }

    /// <summary>Dragging across the waveform selects what it passed over; zooming in keeps the cursor where it was on screen.</summary>
    [Fact]
    public void TheWaveformSelectsWhatIsDraggedOverAndZoomsAroundTheCursor()
    {
        var audio = Made.Ramp(40_000);
        var (selection, start, length) = HeadlessApp.Session.Dispatch(() =>
        {
            var waveform = new WaveformView { Peaks = PeakCache.Build(audio) };
            var window = new Window { Width = 400, Height = 100, Content = waveform };
            window.Show();
            // The drag runs from x = 100 to x = 200, which is frames 10,000 to 20,000 at 100
            // frames per pixel.
            window.MouseDown(new Point(100, 50), MouseButton.Left);
            window.MouseMove(new Point(200, 50));
            window.MouseUp(new Point(200, 50), MouseButton.Left);
            // Halving the zoom turns the 40,000-frame view into a 20,000-frame one.
            waveform.Zoom(0.5);
            window.Close();
            return (waveform.Selection, waveform.ViewStart, waveform.ViewLength);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(new FrameRange(10_000, 10_000), selection);
        // Frame 10,000 sat a quarter of the way across at x = 100. With start 5,000 and length
        // 20,000, (10,000 − 5,000) / 20,000 is still a quarter, so it stays at x = 100.
        Assert.Equal((5_000, 20_000), (start, length));
    }

    /// <summary>A marker's flag, pressed beside its line, is what a right-click names and a drag moves.</summary>
    [Fact]
    public void AMarkersFlagTakesTheDrag()
    {
        var audio = Made.Ramp(40_000);
        var (named, moved) = HeadlessApp.Session.Dispatch(() =>
        {
            var waveform = new WaveformView { Peaks = PeakCache.Build(audio), Markers = [new Marker(10_000, "Verse")] };
            var window = new Window { Width = 400, Height = 100, Content = waveform };
            window.Show();
            (int, int)? to = null;
            waveform.MarkerMoved += (_, at) => to = at;
            // The marker's line for frame 10,000 is at x = 100. The press lands 15 pixels to its
            // right near the top, where the flag is, rather than on the line.
            window.MouseDown(new Point(115, 18), MouseButton.Left);
            window.MouseMove(new Point(200, 18));
            window.MouseUp(new Point(200, 18), MouseButton.Left);
            window.Close();
            return (waveform.MarkerAt(new Point(115, 18)), to);
        }, CancellationToken.None).GetAwaiter().GetResult();

        // 0 is the marker's index. The move reports that index together with frame 20,000, which
        // is x = 200 × 100 frames per pixel.
        Assert.Equal((0, (0, 20_000)), (named, moved));
    }

    /// <summary>The spectrogram view paints itself on its first render, without asking for another render mid-render.</summary>
    [Fact]
    public void TheSpectrogramViewDrawsOnItsFirstRender()
    {
        var audio = Made.Tone(440, 1);
        var failure = HeadlessApp.Session.Dispatch(() =>
        {
            var waveform = new WaveformView { Peaks = PeakCache.Build(audio), View = EditorView.Spectrogram };
            var window = new Window { Width = 400, Height = 100, Content = waveform };
            // Any exception thrown while showing the window, running queued jobs or ticking the
            // render timer is captured here instead of failing the dispatch.
            var thrown = Record.Exception(() =>
            {
                window.Show();
                Dispatcher.UIThread.RunJobs();
                // Forces a render pass so the spectrogram's first render really happens before the
                // window closes.
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
            });
            window.Close();
            return thrown;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Null(failure);
    }
}
