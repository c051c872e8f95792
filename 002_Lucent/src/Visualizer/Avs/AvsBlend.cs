/*
 * Blends colours packed as three 8-bit channels in the low 24 bits of an int, working on each
 * channel separately so that no result spills into the next channel. Scale reads a 256×256 byte
 * table built once when the type initialises. Multiply, Adjust and Bilinear are built on Scale.
 * Line picks a blend from a packed line-mode word, with the mode in the low byte and the
 * adjustable weight in the next. Pixel picks from an effect mode and defers to Line for
 * UseEffectBlendMode. The channel-wise functions clear the top byte, while replace and Xor keep
 * it.
 */
using System.Runtime.CompilerServices;

namespace Lucent.Visualizer.Avs;

// AVS blend-mode arithmetic.
public static class AvsBlend
{
    public static readonly byte[] Table = MakeTable();

    /// <summary>
    /// Each entry is s / 255 × v truncated. So 255 is an exact identity (Scale(255, 200) = 200),
    /// and Scale(128, 200) = 100.
    /// </summary>
    private static byte[] MakeTable()
    {
        var table = new byte[256 * 256];
        for (int s = 0; s < 256; s++)
            for (int v = 0; v < 256; v++)
                table[s * 256 + v] = (byte)(s / 255.0 * v);
        return table;
    }

    /// <summary>
    /// Both factors must be 0–255 for the index to mean a × 256 + b.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Scale(int a, int b) => Table[(a << 8) | b];

    /// <summary>
    /// This is a saturating add: each masked channel sum is clamped at that channel's full value
    /// before OR-ing. For example, red 0xC8 + 0x64 = 0x12C becomes 0xFF.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Add(int a, int b) =>
        Math.Min((a & 0xFF) + (b & 0xFF), 0xFF) | Math.Min((a & 0xFF00) + (b & 0xFF00), 0xFF00)
        | Math.Min((a & 0xFF0000) + (b & 0xFF0000), 0xFF0000);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Max(int a, int b) => Math.Max(a & 0xFF, b & 0xFF) | Math.Max(a & 0xFF00, b & 0xFF00) | Math.Max(a & 0xFF0000, b & 0xFF0000);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Min(int a, int b) => Math.Min(a & 0xFF, b & 0xFF) | Math.Min(a & 0xFF00, b & 0xFF00) | Math.Min(a & 0xFF0000, b & 0xFF0000);

    /// <summary>
    /// Each channel is halved before adding. The 0x7F7F7F mask drops bits shifted down from the
    /// channel above, and 127 + 127 cannot carry, so 255 and 255 average to 254.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Average(int a, int b) => ((a >> 1) & 0x7F7F7F) + ((b >> 1) & 0x7F7F7F);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Subtract(int a, int b) =>
        Math.Max((a & 0xFF) - (b & 0xFF), 0) | Math.Max((a & 0xFF00) - (b & 0xFF00), 0) | Math.Max((a & 0xFF0000) - (b & 0xFF0000), 0);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Multiply(int a, int b) =>
        Scale(a & 0xFF, b & 0xFF) | (Scale((a >> 8) & 0xFF, (b >> 8) & 0xFF) << 8) | (Scale((a >> 16) & 0xFF, (b >> 16) & 0xFF) << 16);

    /// <summary>
    /// Weights a by v and b by 255 − v in each channel, where v must be 0–255. Each term truncates,
    /// so a channel totals at most 255 and cannot overflow into the next. Note that + binds tighter
    /// than &lt;&lt;.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Adjust(int a, int b, int v)
    {
        int c = 255 - v;
        return Scale(a & 0xFF, v) + Scale(b & 0xFF, c)
            | (Scale((a >> 8) & 0xFF, v) + Scale((b >> 8) & 0xFF, c) << 8)
            | (Scale((a >> 16) & 0xFF, v) + Scale((b >> 16) & 0xFF, c) << 16);
    }

    /// <summary>
    /// xp and yp are 0–255 fractions across the 2×2 block starting at p[at], and all four indices
    /// must lie inside p. The weights sum to at most 255. For example, xp 128 with yp 0 gives 127
    /// on the left and 128 on the right, which mixes red 200 and 100 into 99 + 50 = 149.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Bilinear(int[] p, int at, int width, int xp, int yp)
    {
        int ltWeight = Scale(255 - xp, 255 - yp);
        int rtWeight = Scale(xp, 255 - yp);
        int lbWeight = Scale(255 - xp, yp);
        int rbWeight = Scale(xp, yp);

        int lt = p[at], rt = p[at + 1], lb = p[at + width], rb = p[at + width + 1];
        int r = Scale(lt & 255, ltWeight) + Scale(rt & 255, rtWeight) + Scale(lb & 255, lbWeight) + Scale(rb & 255, rbWeight);
        int g = Scale((lt >> 8) & 255, ltWeight) + Scale((rt >> 8) & 255, rtWeight) + Scale((lb >> 8) & 255, lbWeight) + Scale((rb >> 8) & 255, rbWeight);
        int b = Scale((lt >> 16) & 255, ltWeight) + Scale((rt >> 16) & 255, rtWeight) + Scale((lb >> 16) & 255, lbWeight) + Scale((rb >> 16) & 255, rbWeight);
        return Math.Min(r, 255) | (Math.Min(g, 255) << 8) | (Math.Min(b, 255) << 16);
    }

    /// <summary>
    /// Takes 16.16 fixed-point positions and keeps only the top byte of each fraction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Bilinear16(int[] p, int at, int width, int xp, int yp) => Bilinear(p, at, width, (xp >> 8) & 255, (yp >> 8) & 255);

    /// <summary>
    /// Any mode not listed replaces the pixel with colour.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Line(int under, int colour, int lineBlendMode) => (lineBlendMode & 0xFF) switch
    {
        LineBlendModes.Replace => colour,
        LineBlendModes.Add => Add(under, colour),
        LineBlendModes.Max => Max(under, colour),
        LineBlendModes.Avg => Average(under, colour),
        LineBlendModes.Sub1 => Subtract(under, colour),
        LineBlendModes.Sub2 => Subtract(colour, under),
        LineBlendModes.Mul => Multiply(under, colour),
        LineBlendModes.Adjustable => Adjust(under, colour, (lineBlendMode >> 8) & 0xFF),
        LineBlendModes.Xor => under ^ colour,
        LineBlendModes.Minimum => Min(under, colour),
        _ => colour
    };

    /// <summary>
    /// Values other than the three listed modes replace the pixel with colour.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Pixel(int under, int colour, int mode, int lineBlendMode) => mode switch
    {
        AvsBlendModes.Add => Add(under, colour),
        AvsBlendModes.Average => Average(under, colour),
        AvsBlendModes.UseEffectBlendMode => Line(under, colour, lineBlendMode),
        _ => colour
    };
}
