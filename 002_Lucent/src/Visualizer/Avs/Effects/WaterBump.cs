/*
 * Keeps two height-field pages, and on each beat drops a cosine-shaped dent into the current one,
 * at a random spot or at a configured quarter, half or three-quarter position. The current page
 * then bends the image: each interior pixel is fetched from an offset given by the height
 * differences to its right and lower neighbours. CalculateWater writes the next heights into the
 * other page from the current one and the page flips, so the field ripples outward and damps from
 * frame to frame.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Water Bump (<c>r_waterbump</c>) — a refraction map driven by a height field that
/// can be given a beat.
/// </summary>
[AvsEffect(31)]
public sealed class WaterBump : AvsEffect
{
    /// <summary>
    /// _page is read for refraction; the other page receives the next wave step.
    /// </summary>
    private readonly int[][] _heights = { Array.Empty<int>(), Array.Empty<int>() };

    private int _randomDrop;
    private int _page;

    /// <summary>Whether the effect is enabled.</summary>
    private int _enabled = 1;

    /// <summary>Damping shift applied to the height field.</summary>
    private int _density = 6;

    /// <summary>Depth of a drop.</summary>
    private int _depth = 600;

    /// <summary>Drop impact point: 0 left, 1 centered, 2 right.</summary>
    private int _dropX = 1;

    /// <summary>Drop impact point: 0 top, 1 centered, 2 bottom.</summary>
    private int _dropY = 1;

    /// <summary>Drop radius.</summary>
    private int _dropRadius = 40;

    public WaterBump(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _density = config.ReadInt(_density);
        _depth = config.ReadInt(_depth);
        _randomDrop = config.ReadInt(_randomDrop);
        _dropX = config.ReadInt(_dropX);
        _dropY = config.ReadInt(_dropY);
        _dropRadius = config.ReadInt(_dropRadius);
    }

    public override void Restart()
    {
        Array.Clear(_heights[0]);
        Array.Clear(_heights[1]);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0) return 0;

        int width = context.Width, height = context.Height;
        if (_heights[0].Length != width * height)
        {
            _heights[0] = new int[width * height];
            _heights[1] = new int[width * height];
        }

        // The water step reads all eight neighbours, so frames narrower or shorter than 3 pixels
        // are left unchanged.
        if (width < 3 || height < 3) return 0;

        if (context.IsBeat)
        {
            if (_randomDrop != 0)
            {
                // A random drop's radius is a percentage of the larger side, e.g. 40 on a 640-wide
                // frame gives 256 pixels.
                SineBlob(-1, -1, _dropRadius * Math.Max(width, height) / 100, -_depth, _page, width, height);
            }
            else
            {
                // Values 0 and 2 pick the quarter and three-quarter points; any other value falls
                // to the centre.
                int dropX = _dropX switch { 0 => width / 4, 2 => width * 3 / 4, _ => width / 2 };
                int dropY = _dropY switch { 0 => height / 4, 2 => height * 3 / 4, _ => height / 2 };
                SineBlob(dropX, dropY, (int)(_dropRadius * context.DotScale), -_depth, _page, width, height);
            }
        }

        int[] heights = _heights[_page];
        int length = width * height;

        context.ForEachRow(y =>
        {
            int row = y * width;
            // Border rows and columns are copied unchanged, so the neighbours read below always
            // exist.
            if (y == 0 || y == height - 1)
            {
                Array.Copy(framebuffer, row, fbout, row, width);
                return;
            }

            fbout[row] = framebuffer[row];
            fbout[row + width - 1] = framebuffer[row + width - 1];

            for (int i = row + 1, to = row + width - 1; i < to; i++)
            {
                int dx = heights[i] - heights[i + 1];
                int dy = heights[i] - heights[i + width];
                // Arithmetic shifts divide the slopes by 8, rounding down, e.g. dx = 40 and dy =
                // 24 fetch from 3 rows down and 5 columns right; an index outside the frame falls
                // back to the pixel itself.
                int index = i + width * (dy >> 3) + (dx >> 3);

                fbout[i] = (index < length && index > -1) ? framebuffer[index] : framebuffer[i];
            }
        });

        CalculateWater(context, 1 - _page, width, height);
        _page = 1 - _page;
        return 1;
    }

    private void SineBlob(int x, int y, int radius, int depth, int page, int w, int h)
    {
        // Scales the squared distance so the edge of the radius maps to 1024, which the cosine
        // below takes as half a turn: 65536 at the centre falling to -65536 at the edge.
        double radiusFix = 1024.0 / radius * (1024.0 / radius);
        // Random centres keep the blob at least radius + 1 pixels from the edges when it fits; the
        // Max keeps Random.Next's bound positive when it does not.
        if (x < 0) x = 1 + radius + Shared.Random.Next(Math.Max(1, w - 2 * radius - 1));
        if (y < 0) y = 1 + radius + Shared.Random.Next(Math.Max(1, h - 2 * radius - 1));

        int rr = radius * radius;
        int left = -radius, right = radius, top = -radius, bottom = radius;

        // Offset bounds are trimmed so the blob only touches columns 1 to w-2 and rows 1 to h-2,
        // e.g. x = 10 with radius 40 starts at offset -9, column 1.
        if (x - radius < 1) left -= x - radius - 1;
        if (y - radius < 1) top -= y - radius - 1;
        if (x + radius > w - 1) right -= x + radius - w + 1;
        if (y + radius > h - 1) bottom -= y + radius - h + 1;

        int[] heights = _heights[page];
        for (int oy = top; oy < bottom; oy++)
        {
            for (int ox = left; ox < right; ox++)
            {
                int dist2 = oy * oy + ox * ox;
                if (dist2 >= rr) continue;

                int index = w * (oy + y) + ox + x;
                if (index < 0 || index >= heights.Length) continue;

                double s = Math.Sqrt(dist2 * radiusFix);
                // The shift by 19 scales the cosine term, which runs from 131071 at the centre
                // down to about -1, e.g. depth -600 adds -150 at the centre and next to nothing
                // near the edge.
                heights[index] += (int)((Math.Cos(s * Math.PI / 1024) * 65536.0 + 65535.0) * depth) >> 19;
            }
        }
    }

    private void CalculateWater(AvsRenderContext context, int page, int w, int h)
    {
        int[] next = _heights[page], old = _heights[1 - page];
        int density = _density;

        // Only interior rows and columns are stepped; the field's borders keep whatever they hold.
        context.ForEachRow(1, h - 1, y =>
        {
            for (int i = y * w + 1, to = y * w + w - 1; i < to; i++)
            {
                // The eight neighbours shifted right by 2 give twice their average, minus the
                // height this page held two steps ago; the result is damped by 1/2^density, e.g.
                // density 6 turns 640 into 630.
                int sum = ((old[i + w] + old[i - w] + old[i + 1] + old[i - 1]
                            + old[i - w - 1] + old[i - w + 1] + old[i + w - 1] + old[i + w + 1]) >> 2) - next[i];
                next[i] = sum - (sum >> density);
            }
        });
    }
}
