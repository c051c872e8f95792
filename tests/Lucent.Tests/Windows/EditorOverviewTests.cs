using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Lucent.Editor;
using Lucent.Mac.Editor;
using Lucent.Tests.App;
using Lucent.Tests.Editor;
using Xunit;

namespace Lucent.Tests.Windows;

public class EditorOverviewTests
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
            overview.SetVisibleRange(0, 10_000);
            double? frame = null;
            overview.NavigateRequested += (_, at) => frame = at;
            window.MouseDown(new Point(100, 20), MouseButton.Left);
            window.MouseUp(new Point(100, 20), MouseButton.Left);
            window.Close();
            return frame;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(10_000, asked!.Value, 1);
    }
}
