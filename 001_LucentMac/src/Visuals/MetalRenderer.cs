using Lucent.Visualizer;
using Lucent.Mac.Interop;
using SharpMetal.Metal;
using SharpMetal.QuartzCore;
using System.Diagnostics;

namespace Lucent.Mac.Visuals;

/// <summary>
/// Puts presets on a Metal layer on a thread of its own, and tells the
/// engine when a frame reaches the screen. What a preset does with that
/// frame is the engine's business; this is the plumbing.
/// </summary>
public sealed class MetalRenderer : IDisposable
{
    private readonly IntPtr _layer;
    private readonly VisualEngine _engine;
    private readonly Thread _thread;
    /// <summary>
    /// These fields are set from other threads and read once per frame by the render thread, hence
    /// volatile.
    /// </summary>
    private volatile bool _running;
    private volatile int _pixelWidth;
    private volatile int _pixelHeight;
    private volatile bool _covered;
    private volatile bool _hdrWanted;
    /// <summary>
    /// Touched only on the render thread, these record what the layer was last given.
    /// </summary>
    private int _drawableWidth;
    private int _drawableHeight;
    private bool _hdrActive;
    private volatile bool _visible = true;

    public MetalRenderer(IntPtr layer, VisualEngine engine)
    {
        _layer = layer;
        _engine = engine;
        _thread = new Thread(Run) { IsBackground = true, Name = "Visuals renderer" };
    }

    public event Action<string>? Failed;
    public event Action<FrameStats>? FrameRateMeasured;

    public void SetSize(int pixelWidth, int pixelHeight)
    {
        _pixelWidth = pixelWidth;
        _pixelHeight = pixelHeight;
    }

    public bool Visible
    {
        get => _visible;
        set => _visible = value;
    }

    /// <summary>Whether an app window covers this one - drawing beneath a window nobody sees is wasted effort.</summary>
    public bool Covered
    {
        get => _covered;
        set => _covered = value;
    }

    /// <summary>
    /// Asked for by what the pipeline wants, obeyed between frames - the
    /// swapchain's format can't change under one of its own frames.
    /// </summary>
    public bool Hdr
    {
        get => _hdrWanted;
        set => _hdrWanted = value;
    }

    public void Start()
    {
        _running = true;
        _thread.Start();
    }

    public void Dispose()
    {
        _running = false;
        // The wait is capped at two seconds, so Dispose can return while a frame is still running;
        // the thread is background and won't keep the process alive.
        if (_thread.IsAlive)
            _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        double previous = 0;
        int frames = 0;
        double frameRateSince = 0;
        bool elevated = false;

        try
        {
            _engine.StartCompiling();
            while (_running)
            {
                // Called every pass, visible or not, so the frame-rate state in elevated is kept
                // current.
                Lucent.Mac.Visualizer.BackgroundFrameRate.KeepUp(ref elevated);

                double now = clock.Elapsed.TotalSeconds;
                // Capped at 0.1 s so a pause (hidden, covered or slow frame) doesn't make
                // animation leap; the first frame gets its time since the clock started, capped
                // the same way.
                float delta = (float)Math.Clamp(now - previous, 0, 0.1);
                previous = now;

                // Width and height are read once, so a resize mid-frame can't mix old and new
                // values.
                int pixelWidth = _pixelWidth, pixelHeight = _pixelHeight;
                // A hidden, covered or 1-pixel view polls every 50 ms and draws nothing.
                if (!_visible || _covered || pixelWidth <= 1 || pixelHeight <= 1)
                {
                    Thread.Sleep(50);
                    continue;
                }

                // Disposed at the end of each pass, including after continue, so Objective-C
                // objects autoreleased this frame don't pile up.
                using var pool = AutoreleasePool.Begin();

                // The format changes here, between frames, never while a drawable from the old
                // format is being drawn.
                if (_hdrWanted != _hdrActive)
                    UseHdr(_hdrWanted);

                // The layer's size is only set when it changes, not every frame.
                if (pixelWidth != _drawableWidth || pixelHeight != _drawableHeight)
                {
                    ObjC.SendVoid(_layer, "setDrawableSize:",
                        new ObjC.CGSize { Width = pixelWidth, Height = pixelHeight });
                    _drawableWidth = pixelWidth;
                    _drawableHeight = pixelHeight;
                }

                IntPtr drawablePtr = ObjC.Send(_layer, "nextDrawable");
                if (drawablePtr == IntPtr.Zero)
                    continue; // The compositor had no drawable to give; try again.

                var drawable = new CAMetalDrawable(drawablePtr);
                var buffer = _engine.EncodeFrame(drawable.Texture, now, delta);

                // The swap interval - present with a minimum duration when
                // pacing is wanted, present immediately when it isn't.
                double interval = VisualsPower.MinimumFrameSeconds(_engine.Display.RefreshRate);
                if (interval > 0)
                    ObjC.SendVoid(buffer.NativePtr, "presentDrawable:afterMinimumDuration:",
                        drawablePtr, interval);
                else
                    buffer.PresentDrawable(new MTLDrawable(drawablePtr));
                // Presenting is scheduled first; it only happens once the buffer is committed.
                buffer.Commit();

                _engine.FramePresented(now);

                frames++;
                // Reports at most once a second: 59 frames over 1.02 s shows about 57.8 fps.
                if (now - frameRateSince >= 1)
                {
                    FrameRateMeasured?.Invoke(new FrameStats(
                        frames / (now - frameRateSince),
                        _engine.RenderWidth, _engine.RenderHeight,
                        _engine.HdrActive));
                    frames = 0;
                    frameRateSince = now;
                }
            }
        }
        catch (Exception error)
        {
            // Any failure ends the thread; only the message reaches listeners, and nothing
            // restarts drawing.
            Failed?.Invoke(error.Message);
        }
    }

    /// <summary>
    /// Between the two formats a visuals layer can be: Rgba16Float with extended
    /// linear sRGB for presets that ask for HDR, 8-bit BGRA otherwise. macOS
    /// composites an extended-range layer on its own.
    /// </summary>
    private void UseHdr(bool hdr)
    {
        if (hdr)
        {
            // Float16 with extended linear sRGB lets values above 1.0 carry HDR brightness.
            ObjC.SendVoid(_layer, "setPixelFormat:", (ulong)MTLPixelFormat.RGBA16Float);
            ObjC.SendVoid(_layer, "setColorspace:", Interop.CoreGraphics.ExtendedLinearSrgb);
            ObjC.SendVoid(_layer, "setWantsExtendedDynamicRangeContent:", true);
        }
        else
        {
            // Steps run in reverse of the HDR path: EDR is turned off before colourspace and
            // format go back to defaults.
            ObjC.SendVoid(_layer, "setWantsExtendedDynamicRangeContent:", false);
            // Zero clears the colourspace, so the layer is left untagged again.
            ObjC.SendVoid(_layer, "setColorspace:", IntPtr.Zero);
            ObjC.SendVoid(_layer, "setPixelFormat:", (ulong)MTLPixelFormat.BGRA8Unorm);
        }

        _hdrActive = hdr;
    }
}
