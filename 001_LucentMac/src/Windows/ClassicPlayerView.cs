using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Lucent.ClassicSkins;

namespace Lucent.Mac.Windows;

/// <summary>
/// Shows the classic player: the pixels it paints, drawn square at the zoom asked for, with the
/// pointer handed back to it in its own pixels.
/// </summary>
public sealed class ClassicPlayerView : Control
{
    const int PlayerWidth = 275;

    readonly Stopwatch _clock = Stopwatch.StartNew();
    TimeSpan _lastTick;
    WriteableBitmap? _bitmap;
    int _zoom = 1;

    public ClassicPlayerView(ClassicPlayer player)
    {
        Player = player;
        ClipToBounds = true;
        Player.Render();
    }

    public ClassicPlayer Player { get; }

    /// <summary>How many screen pixels stand for one of the skin's: 1, or 2 at double size.</summary>
    public int Zoom
    {
        get => _zoom;
        set
        {
            _zoom = Math.Max(1, value);
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>Moves the player on by the time since the last tick and paints it again.</summary>
    public void Tick()
    {
        var now = _clock.Elapsed;
        Player.Tick((now - _lastTick).TotalSeconds);
        _lastTick = now;
        int height = Player.Height;
        Player.Render();
        // Shading changes the player's height, and with it the room it takes.
        if (_bitmap is null || _bitmap.PixelSize.Height != height)
            InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>The player in a skin, painted once, for the skin gallery.</summary>
    public static Bitmap Preview(ClassicSkin skin) => ToBitmap(ClassicPlayer.Preview(skin), PlayerWidth, ClassicSprites.WindowHeight, null);

    protected override Size MeasureOverride(Size availableSize) => new(PlayerWidth * _zoom, Player.Height * _zoom);

    public override void Render(DrawingContext context)
    {
        int height = Player.Height;
        _bitmap = ToBitmap(Player.Pixels, PlayerWidth, height, _bitmap);
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
            context.DrawImage(_bitmap, new Rect(0, 0, PlayerWidth * _zoom, height * _zoom));
    }

    /// <summary>Copies ARGB pixels into a bitmap, reusing the one given when it is the right size.</summary>
    internal static WriteableBitmap ToBitmap(uint[] pixels, int width, int height, WriteableBitmap? reuse)
    {
        var bitmap = reuse is not null && reuse.PixelSize == new PixelSize(width, height)
            ? reuse
            : new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var buffer = bitmap.Lock();
        // ARGB held in a little-endian uint lies in memory as B, G, R, A: the bitmap's own order.
        // The runtime lets a uint[] be read as the int[] that Marshal.Copy takes, so rows copy as they lie.
        for (int y = 0; y < height; y++)
            Marshal.Copy((int[])(object)pixels, y * width, buffer.Address + y * buffer.RowBytes, width);
        return bitmap;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        var at = e.GetPosition(this);
        if (Player.PointerDown(at.X / _zoom, at.Y / _zoom, e.ClickCount))
        {
            e.Pointer.Capture(this);
            e.Handled = true;
        }
        Tick();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        Player.PointerMove(at.X / _zoom, at.Y / _zoom);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var at = e.GetPosition(this);
        Player.PointerUp(at.X / _zoom, at.Y / _zoom);
        e.Pointer.Capture(null);
        Tick();
    }
}
