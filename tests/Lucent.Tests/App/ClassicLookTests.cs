using Avalonia.Controls;
using Avalonia.Headless;
using Lucent.ClassicSkins;
using Lucent.Mac.Windows;
using Xunit;

namespace Lucent.Tests.App;

public class ClassicLookTests
{
    /// <summary>The classic look: the player in the built-in classic skin fills its view with the skin's pixels, square at double size.</summary>
    [Fact]
    public void TheClassicPlayerShowsTheSkinAtDoubleSize()
    {
        var (width, height, colours) = HeadlessApp.Session.Dispatch(() =>
        {
            var view = new ClassicPlayerView(new ClassicPlayer(ClassicSkinLibrary.Default, new Lucent.Audio.AudioCapture())) { Zoom = 2 };
            var window = new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            window.Show();
            view.Tick();
            // One render before the capture's own: a single tick now and then left no frame (a null capture) late in a full run.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            using var frame = window.CaptureRenderedFrame()!;
            string? keep = Environment.GetEnvironmentVariable("LUCENT_CLASSIC_PNG");
            if (keep is not null) frame.Save(keep);
            var pixels = new byte[frame.PixelSize.Width * frame.PixelSize.Height * 4];
            unsafe { fixed (byte* at = pixels) frame.CopyPixels(new Avalonia.PixelRect(frame.PixelSize), (nint)at, pixels.Length, frame.PixelSize.Width * 4); }
            int distinct = pixels.Chunk(4).Select(p => BitConverter.ToInt32(p)).Distinct().Count();
            window.Close();
            return (view.Bounds.Width, view.Bounds.Height, distinct);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal((550d, 232d), (width, height));
        Assert.True(colours >= 5, $"only {colours} colours drawn");
    }
}
