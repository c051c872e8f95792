using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Threading;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Audio;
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

    /// <summary>A WAV playing through the player shows in the window's spectrum at its tone and in its
    /// loudness and true peak meters.</summary>
    [Fact]
    public void ShowsSpectrumAndLoudnessOfWhatThePlayerPlays()
    {
        string folder = Directory.CreateTempSubdirectory("lucent-analyzer-").FullName;
        var player = new AudioPlayer();
        player.Load(VlcMaker.Wav(folder, 4, 44100));
        var (levels, loudness) = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            Assert.True(AnalyzerWindow.Toggle(owner, player, new AppSettings { AnalyzerModules = AnalyzerModules.All }));
            var window = (Window)AnalyzerWindow.Current!;
            player.Play();
            await Task.Delay(2500);
            object Seen(object from, string name) => from.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(from)!;
            var picture = Seen(window, "_spectrogram");
            var shown = (((double[])Seen(picture, "_levels")).ToArray(), (Lucent.Audio.LoudnessReading)Seen(picture, "_loudness"));
            window.Close();
            owner.Close();
            Dispatcher.UIThread.RunJobs();
            return shown;
        }, CancellationToken.None).GetAwaiter().GetResult();
        player.Stop();
        Directory.Delete(folder, true);

        // 441 Hz sits at row 114 of 256 from 20 Hz to 20 kHz; 5 kHz at row 204.
        Assert.True(levels[113..117].Max() > levels[204] + 30, $"{levels[113..117].Max()} at 441 Hz, {levels[204]} at 5 kHz");
        Assert.InRange(loudness.Integrated, -12, -3);
        Assert.InRange(loudness.TruePeak, -7.5, -5);
    }
}
