using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Settings;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

public class AnalyzerWindowTests
{
    /// <summary>A tone playing shows on the heatmap at its own height and nowhere far from it, and
    /// the loudness is measured while the window is open.</summary>
    [Fact]
    public void ToneShowsOnTheHeatmapAtItsFrequency()
    {
        var settings = new AppSettings { AnalyzerModules = AnalyzerModules.Heatmap };
        var player = new AudioPlayer();
        var (tone, low) = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            Assert.True(AnalyzerWindow.Toggle(owner, player, settings));
            var window = (Window)AnalyzerWindow.Current!;
            Assert.True(player.Capture.Loudness.IsListening);

            // A second of a 1 kHz tone, written as it would play.
            var samples = new float[441];
            for (int block = 0; block < 100; block++)
            {
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = 0.5f * MathF.Sin(2 * MathF.PI * 1000 * (block * samples.Length + i) / 44100f);
                player.Capture.Write(samples, samples, samples);
                await Task.Delay(10);
            }
            var display = window.FindControl<Border>("Display")!;
            var frame = window.CaptureRenderedFrame()!;
            var origin = display.TranslatePoint(new(0, 0), window)!.Value;
            double Brightness(double hertz)
            {
                // Low notes at the bottom, on a log scale from 20 Hz to 20 kHz.
                int y = (int)(origin.Y + 1 + (display.Bounds.Height - 2) * (1 - Math.Log(hertz / 20) / Math.Log(1000)));
                int x = (int)(origin.X + display.Bounds.Width - 6);
                using var buffer = frame.Lock();
                var pixel = System.Runtime.InteropServices.Marshal.ReadInt32(buffer.Address, y * buffer.RowBytes + x * 4);
                return ((pixel >> 16) & 0xFF) + ((pixel >> 8) & 0xFF) + (pixel & 0xFF);
            }
            var (tone, low) = (Brightness(1000), Brightness(100));
            window.Close();
            owner.Close();
            Dispatcher.UIThread.RunJobs();
            return (tone, low);
        }, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(tone > low + 100, $"{tone} at 1 kHz, {low} at 100 Hz");
    }
}
