using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lucent.ClassicSkins;

namespace Lucent.Mac.Windows;

/// <summary>
/// Frames a window in a classic skin: the skin's window frame, with the window's title in its
/// bar, painted behind the window at the player's zoom and painted again as the window changes
/// size. Without a skin the window gets Lucent's own background back.
/// </summary>
public static class ClassicWindowSkin
{
    sealed class Framing(ClassicWindowFrame frame, int zoom)
    {
        public ClassicWindowFrame Frame { get; } = frame;
        public int Zoom { get; set; } = zoom;
    }

    static readonly ConditionalWeakTable<Window, Framing> Framed = new();

    public static void Apply(Window window, string title, ClassicSkin? skin, int zoom)
    {
        if (skin is null)
        {
            if (Framed.TryGetValue(window, out _))
            {
                Framed.Remove(window);
                window.SizeChanged -= OnSizeChanged;
                window.ClearValue(Window.BackgroundProperty);
            }
            return;
        }
        if (Framed.TryGetValue(window, out var framing))
        {
            framing.Frame.Skin = skin;
            framing.Zoom = zoom;
        }
        else
        {
            framing = new Framing(new ClassicWindowFrame(skin), zoom);
            Framed.Add(window, framing);
            window.SizeChanged += OnSizeChanged;
        }
        framing.Frame.Title = title;
        Paint(window, framing);
    }

    static void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is Window window && Framed.TryGetValue(window, out var framing))
            Paint(window, framing);
    }

    static void Paint(Window window, Framing framing)
    {
        var size = window.Bounds.Size;
        var frame = framing.Frame;
        frame.SetSize((int)Math.Ceiling(size.Width / framing.Zoom), (int)Math.Ceiling(size.Height / framing.Zoom));
        frame.Render();
        var bitmap = ClassicPlayerView.ToBitmap(frame.Pixels, frame.Width, frame.Height, null);
        var brush = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapInterpolationMode(window, Avalonia.Media.Imaging.BitmapInterpolationMode.None);
        window.Background = brush;
    }
}
