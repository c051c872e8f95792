/*
 * Rasterises lines and square dots into a row-major framebuffer of width × height packed colours.
 * Each touched pixel is merged with AvsBlend.Line under the packed line blend mode. Line takes
 * fast paths for vertical and horizontal lines. Other lines step with Bresenham's integer error
 * term, swapping end points so the major coordinate increases. Both routines clip against the
 * framebuffer before writing, so coordinates may lie partly or wholly off screen.
 */
namespace Lucent.Visualizer.Avs;

// The line and dot rasterisers shared by the drawing effects.
public static class AvsDraw
{
    // Thick lines march along the major axis, drawing a run of lineWidth pixels across the minor one.
    public static void Line(int[] fb, int x1, int y1, int x2, int y2, int width, int height, int colour, int lineWidth, int blendMode)
    {
        int dy = Math.Abs(y2 - y1);
        int dx = Math.Abs(x2 - x1);
        int t = Math.Clamp(lineWidth, 1, 255);
        // Centres the thickness on the line: width 5 shifts by 2 to cover offsets −2..+2, and
        // width 4 covers −2..+1.
        int pushBack = t / 2;

        if (dx == 0) // vertical
        {
            x1 -= pushBack;
            if (x1 + t < 0 || x1 >= width)
                return;
            int yMin = Math.Max(Math.Min(y1, y2), 0);
            int yMax = Math.Min(Math.Max(y1, y2), height - 1);
            // Trims the band to visible columns. For example, x1 −2 with width 5 leaves 3 columns
            // starting at x 0.
            if (x1 < 0)
            {
                t += x1;
                x1 = 0;
            }
            if (x1 + t >= width)
                t = width - x1;

            // Rows run from yMin up to but not including yMax. So a zero-length line, which lands
            // in this branch, draws nothing.
            while (yMin < yMax)
            {
                int at = yMin * width + x1;
                for (int i = 0; i < t; i++)
                    fb[at + i] = AvsBlend.Line(fb[at + i], colour, blendMode);
                yMin++;
            }
        }
        else if (y1 == y2) // horizontal
        {
            y1 -= pushBack;
            if (y1 + t < 0 || y1 >= height)
                return;
            int xMin = Math.Max(Math.Min(x1, x2), 0);
            int xMax = Math.Min(Math.Max(x1, x2), width - 1);
            if (y1 < 0)
            {
                t += y1;
                y1 = 0;
            }
            if (y1 + t >= height)
                t = height - y1;

            for (int row = 0; row < t; row++)
            {
                int at = (y1 + row) * width + xMin;
                // fb[at] picks its element before fb[at++] moves on, so each step blends one pixel
                // and then advances. Columns stop short of xMax.
                for (int x = xMin; x < xMax; x++)
                    fb[at] = AvsBlend.Line(fb[at++], colour, blendMode);
            }
        }
        else if (dy <= dx)
        {
            if (x2 < x1)
                (x1, x2, y1, y2) = (x2, x1, y2, y1);
            int yInc = y2 > y1 ? 1 : -1;
            y1 -= pushBack;
            // The Bresenham error term d starts at 2dy − dx. It gains 2dy per column, or 2dy − 2dx
            // when y steps. For example, dy 1 and dx 4 give d −2, 0, −6, −4 and rows 0, 0, 1, 1.
            int d = dy + dy - dx;
            int inc1 = dy + dy;
            int inc2 = d - dx;
            if (x2 < 0 || x1 >= width)
                return;
            // Skips the off-screen part by moving y1 proportionally; d is left unchanged, so the
            // result is approximate. E.g. with dy 1, dx 4 and x1 -8, y1 moves by 2.
            if (x1 < 0)
            {
                int l = yInc * -x1;
                l = l * dy / dx;
                y1 += l;
                x1 = 0;
            }
            // Clipping x2 to width is enough because the loop stops before x2, which also leaves
            // the far end point undrawn.
            if (x2 > width)
                x2 = width;

            while (x1 < x2)
            {
                for (int y = Math.Max(y1, 0), end = Math.Min(y1 + t, height); y < end; y++)
                {
                    int p = y * width + x1;
                    fb[p] = AvsBlend.Line(fb[p], colour, blendMode);
                }
                if (d < 0)
                    d += inc1;
                else
                {
                    d += inc2;
                    y1 += yInc;
                }
                x1++;
            }
        }
        else
        {
            // Mirrors the shallow case with x and y exchanged: y always increases, and x moves by
            // xInc when d is non-negative.
            if (y2 < y1)
                (x1, x2, y1, y2) = (x2, x1, y2, y1);
            int xInc = x2 > x1 ? 1 : -1;
            int d = dx + dx - dy;
            int inc1 = dx + dx;
            int inc2 = d - dy;
            x1 -= pushBack;
            if (y2 < 0 || y1 >= height)
                return;
            // Uses the same approximate proportional entry as the shallow case.
            if (y1 < 0)
            {
                int l = xInc * -y1;
                l = l * dx / dy;
                x1 += l;
                y1 = 0;
            }
            if (y2 > height)
                y2 = height;

            while (y1 < y2)
            {
                for (int x = Math.Max(x1, 0), end = Math.Min(x1 + t, width); x < end; x++)
                {
                    int p = y1 * width + x;
                    fb[p] = AvsBlend.Line(fb[p], colour, blendMode);
                }
                if (d < 0)
                    d += inc1;
                else
                {
                    d += inc2;
                    x1 += xInc;
                }
                y1++;
            }
        }
    }

    public static void Dot(int[] fb, int x, int y, int width, int height, int colour, int size, int blendMode)
    {
        if (size <= 1)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
                fb[y * width + x] = AvsBlend.Line(fb[y * width + x], colour, blendMode);
            return;
        }

        // The square starts size / 2 before the centre: size 4 at x 10 covers 8..11, and size 3
        // covers 9..11.
        int ws = size / 2;
        int xMin = Math.Max(x - ws, 0);
        int xMax = Math.Min(x - ws + size, width);
        int yMin = Math.Max(y - ws, 0);
        int yMax = Math.Min(y - ws + size, height);
        for (int by = yMin; by < yMax; by++)
        {
            int at = by * width + xMin;
            for (int bx = xMin; bx < xMax; bx++)
                fb[at] = AvsBlend.Line(fb[at++], colour, blendMode);
        }
    }
}
