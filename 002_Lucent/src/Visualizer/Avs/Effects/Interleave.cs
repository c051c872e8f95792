/*
 * Paints a grid of bars in one colour over the picture, leaving lit cells of tx by ty pixels
 * between them. The period eases toward a base size each frame and jumps to beat sizes on beats.
 * Render first settles the current period, then marks which rows are lit. It then paints every
 * unlit row whole and every other run of each lit row, writing, adding or averaging the colour.
 */
namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(23)]
public sealed class Interleave : AvsEffect
{
    private int _enabled = 1;
    private int _x = 1;
    private int _y = 1;
    private int _colour;
    private int _blend;
    private int _blendAverage;
    private int _onBeat;
    private int _beatX = 1;
    private int _beatY = 1;
    private int _beatDuration = 4;
    private double _currentX = 1;
    private double _currentY = 1;
    /// <summary>
    /// Marks for each row whether it is lit. The array is reused until the height changes.
    /// </summary>
    private bool[] _rowCovered = Array.Empty<bool>();

    public Interleave(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _x = config.ReadInt(_x);
        _y = config.ReadInt(_y);
        _colour = config.ReadInt(_colour);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _onBeat = config.ReadInt(_onBeat);
        _beatX = config.ReadInt(_beatX);
        _beatY = config.ReadInt(_beatY);
        _beatDuration = config.ReadInt(_beatDuration);

        // Loading snaps the current period to the base values, cancelling any easing in progress.
        _currentX = _x;
        _currentY = _y;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;

        // The width currently decays toward the base width at a rate set by the beat duration.
        double ratio = (_beatDuration + 512.0 - 64.0) / 512.0;
        _currentX = (_currentX * ratio) + (_x * (1.0 - ratio));
        _currentY = (_currentY * ratio) + (_y * (1.0 - ratio));

        if (context.IsBeat && _onBeat != 0)
        {
            _currentX = _beatX;
            _currentY = _beatY;
        }

        float dotScale = context.DotScale;
        int tx = (int)(_currentX * dotScale);
        int ty = (int)(_currentY * dotScale);
        // A negative period draws nothing.
        if (tx < 0 || ty < 0)
        {
            return 0;
        }

        // The vertical period is decided one row at a time, counted from the middle of the
        // picture.
        if (_rowCovered.Length != height)
        {
            _rowCovered = new bool[height];
        }

        bool[] rows = _rowCovered;
        // With ty zero every row stays lit and none is painted whole. yCount starts at half the
        // leftover height so the bands sit centred. Example: height 10 and ty 4 start yCount at 1,
        // so rows 0 to 1 are painted, 2 to 5 lit, and 6 to 9 painted.
        bool covered = ty == 0;
        int yCount = ty > 0 ? height % ty / 2 : 0;
        for (int y = 0; y < height; y++)
        {
            if (ty != 0 && ++yCount >= ty)
            {
                covered = !covered;
                yCount = 0;
            }

            rows[y] = covered;
        }

        // xos centres the columns the same way. Width 10 and tx 4 give xos 1, so a lit row paints
        // 3 pixels, skips 4, then paints the last 3.
        int xos = tx > 0 ? width % tx / 2 : 0;
        int colour = _colour & 0x00FFFFFF;

        // The blend mode is read once per frame rather than once per painted pixel.
        int mode = _blend != 0 ? AvsBlendModes.Add : (_blendAverage != 0 ? AvsBlendModes.Average : 0);

        context.ForEachRow(y =>
        {
            int offset = y * width;
            if (!rows[y])
            {
                Paint(framebuffer, offset, width, colour, mode);
                return;
            }

            // A lit row walks its gaps in the same way, painting every other run.
            if (tx == 0)
            {
                // With tx zero a lit row has no runs to paint and is left alone.
                return;
            }

            int remaining = width;
            int destination = offset;
            int count = xos;
            bool gap = false;
            while (remaining > 0)
            {
                // Only the first run is shortened by xos. Later runs are a full tx wide or cut
                // short by the end of the row.
                int run = Math.Min(remaining, tx - count);
                count = 0;
                remaining -= run;
                if (!gap && run > 0)
                {
                    Paint(framebuffer, destination, run, colour, mode);
                }

                destination += run;
                gap = !gap;
            }
        });

        return 0;
    }

    private static void Paint(int[] framebuffer, int start, int count, int colour, int mode)
    {
        for (int end = start + count; start < end; start++)
        {
            framebuffer[start] = mode switch
            {
                AvsBlendModes.Add => AvsBlend.Add(framebuffer[start], colour),
                AvsBlendModes.Average => AvsBlend.Average(framebuffer[start], colour),
                _ => colour,
            };
        }
    }
}
