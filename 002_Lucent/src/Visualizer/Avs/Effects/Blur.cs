/*
 * Applies a 3x3 blur from framebuffer into fbout and returns 1. It returns 0 and leaves the frame
 * as it is when the level is 0 or the frame has fewer than 2 rows or columns. Each output pixel is
 * a sum of neighbours divided by powers of two through D2 to D16, with weights that add up to one
 * for every level and position. Render sends the first and last rows to EdgeRow, which has only
 * one vertical neighbour, and every other row to MiddleRow. Within a row, the first and last
 * pixels use only one horizontal neighbour. With rounding up on, each sum gets a small per-channel
 * bias that offsets the bits the shifts drop.
 */
using System.Runtime.CompilerServices;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Blur: a 3x3 filter that averages pixels, with the blend arithmetic carried
/// out per channel on packed pixels (effect group 6).
/// </summary>
[AvsEffect(6)]
public sealed class Blur : AvsEffect
{
    // Each mask clears the low bits of every channel before the shift. That is
    // what stops the red, green and blue components bleeding into one another
    // as they are added up.
    private const uint Mask1 = 0xfefefeu;
    private const uint Mask2 = 0xfcfcfcu;
    private const uint Mask3 = 0xf8f8f8u;
    private const uint Mask4 = 0xf0f0f0u;

    // 0 leaves the frame untouched.
    private int _level = 1;
    private int _roundUp;

    public Blur(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _level = config.ReadInt(_level);
        _roundUp = config.ReadInt(0);
    }

    /// <summary>
    /// Divides each of the three low bytes by 2 at once; the mask also drops the top byte.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint D2(int x) => (uint)((x & Mask1) >>> 1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint D4(int x) => (uint)((x & Mask2) >>> 2);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint D8(int x) => (uint)((x & Mask3) >>> 3);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint D16(int x) => (uint)((x & Mask4) >>> 4);

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_level == 0)
        {
            return 0;
        }

        int w = context.Width;
        int h = context.Height;
        // EdgeRow and MiddleRow read the row above or below and a pixel on each side, so a frame
        // needs at least 2 rows and 2 columns.
        if (w < 2 || h < 2)
        {
            return 0;
        }

        int level = _level;
        bool up = _roundUp != 0;
        int[] f = framebuffer;

        context.ForEachRow(y =>
        {
            int row = y * w;
            if (y == 0 || y == h - 1)
            {
                // The top row takes its vertical neighbour from row 1, and the bottom row from the
                // row above it.
                int n = y == 0 ? row + w : row - w;
                EdgeRow(f, fbout, row, n, w, level, up);
            }
            else
            {
                MiddleRow(f, fbout, row, w, level, up);
            }
        });

        return 1;
    }

    // The top row reads one row below, the bottom row one above; only the
    // middle of the row reads from either side.
    private static void EdgeRow(int[] f, int[] o, int row, int n, int w, int level, bool up)
    {
        int last = row + w - 1;

        // Level 2 keeps 3/4 of the centre at the row ends and 5/8 elsewhere, splitting the rest
        // evenly among the neighbours.
        if (level == 2)
        {
            uint b0 = up ? 0x030303u : 0;
            uint b1 = up ? 0x040404u : 0;

            o[row] = (int)(D2(f[row]) + D4(f[row]) + D8(f[row + 1]) + D8(f[n]) + b0);

            int i = row + 1;
            int j = n + 1;
            while (i < last)
            {
                o[i] = (int)(D2(f[i]) + D8(f[i]) + D8(f[i + 1]) + D8(f[i - 1]) + D8(f[j]) + b1);
                i++;
                j++;
            }

            o[last] = (int)(D2(f[last]) + D4(f[last]) + D8(f[last - 1]) + D8(f[n + w - 1]) + b0);
        }
        else if (level == 3)
        {
            // Level 3 drops the centre pixel entirely. The ends take half of each of their two
            // neighbours; inner pixels take 1/4 of each side and 1/2 of the vertical neighbour.
            uint b0 = up ? 0x010101u : 0;
            uint b1 = up ? 0x020202u : 0;

            o[row] = (int)(D2(f[row + 1]) + D2(f[n]) + b0);

            int i = row + 1;
            int j = n + 1;
            while (i < last)
            {
                o[i] = (int)(D4(f[i + 1]) + D4(f[i - 1]) + D2(f[j]) + b1);
                i++;
                j++;
            }

            o[last] = (int)(D2(f[last - 1]) + D2(f[n + w - 1]) + b0);
        }
        else
        {
            // Any other level: the ends keep 1/2 of the centre and 1/4 of each neighbour, while
            // inner pixels take 1/4 each from the centre, both sides and the vertical neighbour.
            uint b1 = up ? 0x020202u : 0;
            uint b0 = up ? 0x030303u : 0;

            o[row] = (int)(D2(f[row]) + D4(f[row + 1]) + D4(f[n]) + b1);

            int i = row + 1;
            int j = n + 1;
            while (i < last)
            {
                o[i] = (int)(D4(f[i]) + D4(f[i + 1]) + D4(f[i - 1]) + D4(f[j]) + b0);
                i++;
                j++;
            }

            o[last] = (int)(D2(f[last]) + D4(f[last - 1]) + D4(f[n + w - 1]) + b1);
        }
    }

    private static void MiddleRow(int[] f, int[] o, int row, int w, int level, bool up)
    {
        int last = row + w - 1;

        if (level == 2)
        {
            // The biases of 4 and 5 match the five and six shifted terms. Example with rounding
            // on: a white inner pixel among white neighbours sums to 127 + 63 + 4 * 15 = 250 per
            // channel, and the bias of 5 brings it back to 255.
            uint b0 = up ? 0x040404u : 0;
            uint b1 = up ? 0x050505u : 0;

            o[row] = (int)(
                D2(f[row]) +
                D8(f[row]) + D8(f[row + 1]) + D8(f[row + w]) + D8(f[row - w])
                + b0);

            for (int i = row + 1; i < last; i++)
            {
                o[i] = (int)(
                    D2(f[i]) + D4(f[i]) +
                    D16(f[i + 1]) + D16(f[i - 1]) + D16(f[i + w]) + D16(f[i - w])
                    + b1);
            }

            o[last] = (int)(
                D2(f[last]) +
                D8(f[last]) + D8(f[last - 1]) + D8(f[last + w]) + D8(f[last - w])
                + b0);
        }
        else if (level == 3)
        {
            uint b1 = up ? 0x020202u : 0;
            uint b0 = up ? 0x030303u : 0;

            // No centre term at level 3: the ends take half of their one side and a quarter from
            // above and below, and inner pixels take a quarter of each of the four neighbours.
            o[row] = (int)(D2(f[row + 1]) + D4(f[row + w]) + D4(f[row - w]) + b1);

            for (int i = row + 1; i < last; i++)
            {
                o[i] = (int)(
                    D4(f[i + 1]) + D4(f[i - 1]) + D4(f[i + w]) + D4(f[i - w]) + b0);
            }

            o[last] = (int)(D2(f[last - 1]) + D4(f[last + w]) + D4(f[last - w]) + b1);
        }
        else
        {
            // Other levels: inner pixels keep half of the centre and 1/8 of each of four
            // neighbours, so a white area gives 127 + 4 * 31 = 251, which the bias of 4 raises to
            // 255.
            uint b0 = up ? 0x030303u : 0;
            uint b1 = up ? 0x040404u : 0;

            o[row] = (int)(D4(f[row]) + D4(f[row + 1]) + D4(f[row + w]) + D4(f[row - w]) + b0);

            for (int i = row + 1; i < last; i++)
            {
                o[i] = (int)(
                    D2(f[i]) +
                    D8(f[i + 1]) + D8(f[i - 1]) + D8(f[i + w]) + D8(f[i - w])
                    + b1);
            }

            o[last] = (int)(D4(f[last]) + D4(f[last - 1]) + D4(f[last + w]) + D4(f[last - w]) + b0);
        }
    }
}
