using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs;

/// <summary>
/// Drives one <see cref="AvsPreset"/>: the root effect list with its two framebuffers, the carried-over frame, and
/// the shared audio and expression state. AVS redraws every frame rather than fading toward the last one, but both
/// buffers still survive between frames, and clearing is up to the effects inside.
/// </summary>
public sealed class AvsPresetRunner
{
    /// <summary>The timebase the preset's numbers are written against.</summary>
    public const double FramesPerSecond = 60;

    private readonly AvsEffectList _root;
    private readonly AvsShared _shared;
    private readonly AvsRenderContext _context;

    /// <summary>
    /// Both buffers start empty so the first Render always counts as resized and allocates them at
    /// the asked size.
    /// </summary>
    private int[] _front = [];
    private int[] _back = [];
    /// <summary>
    /// Negative infinity lets the first call render at any clip time, including zero or negative.
    /// </summary>
    private double _nextFrame = double.NegativeInfinity;

    public AvsPresetRunner(AvsPreset preset, EelGlobals globals, string? folder = null)
    {
        Name = preset.Name;
        _shared = new AvsShared(globals) { Folder = folder };
        _context = new AvsRenderContext(_shared);
        _root = new AvsEffectList(_shared, isRoot: true, depth: 0);
        _root.Load(preset.Root);
    }

    public string Name { get; }
    public AvsAudio Audio => _shared.Audio;

    /// <summary>What the preset used that Lucent's take on AVS doesn't have.</summary>
    public IReadOnlyList<string> Warnings => _root.AllWarnings().Distinct().ToList();

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>The last rendered frame, <c>0xRRGGBB</c>.</summary>
    public int[] Picture => _front;

    public long FrameCount { get; private set; }

    public void Restart()
    {
        // Effects restart before the buffers clear, so nothing an effect keeps can refill a buffer
        // that is about to be wiped.
        _root.Restart();
        _shared.ClearBuffers();
        Array.Clear(_front);
        Array.Clear(_back);
        // Without resetting the pace, a restart at an earlier clip time would return false until
        // time caught up.
        _nextFrame = double.NegativeInfinity;
        FrameCount = 0;
    }

    /// <summary>
    /// Renders a frame at <paramref name="time"/> seconds into the clip (or the screensaver). Returns false when the
    /// frame came from the preset's FPS cap instead.
    /// </summary>
    public bool Render(int width, int height, double time, float dotScale = 1f)
    {
        // A 16-pixel floor keeps divisions by width or height in effects away from zero.
        width = Math.Max(width, 16);
        height = Math.Max(height, 16);
        bool resized = width != Width || height != Height;

        // A size change always renders, even early, so the caller never gets a picture of the old
        // size.
        if (!resized && time < _nextFrame) { return false; }
        // Steps one frame at a time but never trails time by more than half a frame, so a stall
        // skips frames instead of bursting. At 60 fps, after a 1 s pause at time 10, the next due
        // time is 10 - 1/120, not 1 s behind.
        _nextFrame = Math.Max(_nextFrame + 1 / FramesPerSecond, time - 1 / (FramesPerSecond * 2));

        if (resized) { Resize(width, height); }

        _shared.Time = time;
        _shared.DotScale = Math.Max(1f, dotScale);
        // Every frame starts from the replace blend; container effects nest and restore around their children.
        _shared.LineBlendMode = 0;

        _context.Width = width;
        _context.Height = height;
        _context.IsBeat = _shared.Audio.IsBeat;

        // Bit 0 of the result means the frame ended in the back buffer; swapping makes Picture
        // always the finished frame.
        if ((_root.Render(_context, _front, _back) & AvsEffect.Swapped) != 0)
        {
            (_front, _back) = (_back, _front);
        }

        FrameCount++;
        return true;
    }

    /// <summary>Nearest-neighbour resample, so the picture survives a change of size.</summary>
    private void Resize(int width, int height)
    {
        int[] old = _front;
        // Read before Width and Height change, since the loop needs the old sizes.
        int oldWidth = Width, oldHeight = Height;
        _front = new int[width * height];
        _back = new int[width * height];

        // On the first resize there is no old picture, so the new buffers stay black.
        if (old.Length > 0 && oldWidth > 0 && oldHeight > 0)
        {
            for (int y = 0; y < height; y++)
            {
                // Row offset into the old picture; integer division picks the nearest-below row.
                // Going from 480 to 720 rows, row 3 maps to old row 2.
                int oldY = y * oldHeight / height * oldWidth;
                for (int x = 0; x < width; x++)
                {
                    _front[y * width + x] = old[oldY + x * oldWidth / width];
                }
            }
        }

        Width = width;
        Height = height;
    }
}
