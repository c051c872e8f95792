using Lucent.Visualizer.Avs;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Paints its picture over the composite. The picture is stretched to the screen, or fitted along one axis and
/// centred on the other. It is then copied over, added, or averaged in. With adapt on, it is added for
/// <c>persist</c> frames after each beat and averaged the rest of the time.
/// </summary>
/// <remarks>
/// <para>Load reads <c>enabled, blend, blendAvg, adapt, persist</c>, then the file name, then <c>ratio</c> and
/// <c>axis</c>.</para>
/// <para>The stretched picture is computed once per screen size and reused until the size changes.</para>
/// </remarks>
[AvsEffect(AvsEffectId.Picture)]
public sealed class Picture : AvsEffect
{
    private int _enabled = 1;
    private int _blend;
    private int _blendAverage = 1;
    private int _adapt;
    private int _persist = 6;
    private int _ratio;
    private int _axisRatio;

    private AvsBitmap _bitmap;
    private int[] _stretched;
    private int _lastWidth;
    private int _lastHeight;
    private int _persistCount;

    /// <summary>Keeps the bitmap folder to hand.</summary>
    public Picture(AvsShared shared)
        : base(shared)
    {
    }

    /// <inheritdoc/>
    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _adapt = config.ReadInt(_adapt);
        _persist = config.ReadInt(_persist);

        string path = config.ReadTerminatedString();
        _ratio = config.ReadInt(_ratio);
        _axisRatio = config.ReadInt(_axisRatio);

        _bitmap = null;
        _stretched = null;

        if (path.Length > 0)
        {
            _bitmap = AvsBitmap.Load(Shared.Folder, path, out string unreadable);
            if (unreadable != null)
            {
                Warn(unreadable);
            }
        }
    }

    /// <inheritdoc/>
    public override void Restart()
    {
        _persistCount = 0;
    }

    /// <inheritdoc/>
    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        AvsBitmap bitmap = _bitmap;
        if (_enabled == 0 || bitmap == null)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;

        // The stretched copy is built again whenever the size changes. A new Load clears it, so a
        // new picture is resampled too.
        if (_stretched == null || _lastWidth != width || _lastHeight != height)
        {
            _lastWidth = width;
            _lastHeight = height;
            _stretched = Stretch(bitmap, width, height);
        }

        // A beat resets the countdown to persist. Each later frame lowers it by one, but never
        // below zero.
        if (context.IsBeat)
        {
            _persistCount = _persist;
        }
        else if (_persistCount > 0)
        {
            _persistCount--;
        }

        int[] stretched = _stretched;

        // Mode 1 is additive and 3 is average. A nonzero blend always adds. With adapt on, the
        // frame adds while on a beat or while the countdown is running, and averages otherwise.
        // With adapt off, blendAvg chooses between average and replace.
        int mode = _blend == 0 && (_adapt == 0 || (!context.IsBeat && _persistCount == 0))
            ? _blendAverage == 0 && _adapt == 0 ? LineBlendModes.Replace : LineBlendModes.Avg
            : LineBlendModes.Add;

        if (mode == LineBlendModes.Replace)
        {
            // Replace writes the whole screen at once. It needs no row pass because it doesn't
            // read the old pixels.
            Array.Copy(stretched, framebuffer, width * height);
            return 0;
        }

        // Additive and average both read what's there first, so each row reads only itself.
        context.ForEachRow(y =>
        {
            int row = y * width;
            for (int pixel = row, rowEnd = row + width; pixel < rowEnd; pixel++)
            {
                framebuffer[pixel] = mode == LineBlendModes.Add
                    ? AvsBlend.Add(stretched[pixel], framebuffer[pixel])
                    : AvsBlend.Average(stretched[pixel], framebuffer[pixel]);
            }
        });
        return 0;
    }

    /// <summary>
    /// The picture resampled onto the screen. With <c>ratio</c> off it fills the screen. With <c>ratio</c> on,
    /// it fills the width and is centred vertically (<c>_axisRatio == 0</c>), or fills the height and is centred
    /// horizontally. In both cases it keeps its own proportions.
    /// </summary>
    private int[] Stretch(AvsBitmap bitmap, int width, int height)
    {
        int[] pixels = new int[width * height];

        int w = width, h = height;
        int x = 0, y = 0;

        if (_ratio != 0)
        {
            if (_axisRatio == 0)
            {
                // The full width, and the height that keeps the picture's proportions.
                h = bitmap.Height * width / bitmap.Width;
                y = height / 2 - h / 2;
            }
            else
            {
                // The full height, and the width that keeps the picture's proportions.
                w = bitmap.Width * height / bitmap.Height;
                x = width / 2 - w / 2;
            }
        }

        // A picture far narrower than the screen can round to zero here. The result is then left
        // black, and no division by zero happens.
        if (w <= 0 || h <= 0)
        {
            return pixels;
        }

        int[] source = bitmap.Pixels;
        // The loop limits are clipped to the screen, because an offset can be negative when the
        // fitted picture is larger than the screen.
        for (int destY = Math.Max(0, y); destY < Math.Min(height, y + h); destY++)
        {
            // The product is formed as long so it can't overflow before the division.
            int sourceRow = (int)((long)(destY - y) * bitmap.Height / h) * bitmap.Width;
            for (int destX = Math.Max(0, x); destX < Math.Min(width, x + w); destX++)
            {
                pixels[destY * width + destX] = source[sourceRow + (int)((long)(destX - x) * bitmap.Width / w)];
            }
        }

        return pixels;
    }
}
