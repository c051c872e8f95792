/*
 * Helpers for effects that run user expressions and resample the picture. Compile wraps the
 * effect's compiler and judges whether a code box does anything, from the warnings it adds and
 * from the source text; HasStatements makes that text check alone. Bilinear mixes four
 * neighbouring pixels with fixed-point weights through the shared mix table.
 */
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Shared by the geometry-transforming effects, which compile user expressions and sample the
/// framebuffer.
/// </summary>
internal static class MoveHelpers
{
    /// <summary>
    /// Compiles a code box's source, reporting whether it does anything: an empty box and a source
    /// that fails to compile both count as nothing.
    /// </summary>
    public static EelCode Compile(AvsEffect effect, EelContext context, string source, string label, out bool hasCode)
    {
        // Only warnings added by this call are checked, so another box's failure doesn't mark this
        // one as failed.
        int before = effect.Warnings.Count;
        EelCode code = effect.Compile(context, source, label);

        bool failed = false;
        for (int i = before; i < effect.Warnings.Count; i++)
        {
            // Failure is recognised by the label-prefixed warning text, so it depends on the
            // wording the effect's compiler uses.
            failed |= effect.Warnings[i].StartsWith(label + " didn't compile", StringComparison.Ordinal);
        }

        // The code is returned even when it failed to compile; hasCode tells the caller whether it
        // does anything.
        hasCode = !failed && HasStatements(source);
        return code;
    }

    /// <summary>Whether the source carries any statement at all, comments and separators excepted.</summary>
    public static bool HasStatements(string source)
    {
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            // Example: "; // note\n ;" holds only separators and a comment and counts as empty,
            // while "x=1" counts at once on its 'x'.
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                while (i < source.Length && source[i] != '\n')
                {
                    i++;
                }
            }
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                int end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment swallows the rest of the source. Otherwise i lands on
                // the closing '/' and the loop's increment steps past it.
                i = end < 0 ? source.Length : end + 1;
            }
            else if (c > ' ' && c != ';')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Interpolates the colour at a fixed-point position between four framebuffer entries, with
    /// each channel interpolated separately through the mix table.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int Bilinear(int[] p, int at, int width, int xp, int yp)
    {
        ref byte mix = ref System.Runtime.InteropServices.MemoryMarshal.GetArrayDataReference(AvsBlend.Table);
        ref int pixel = ref System.Runtime.CompilerServices.Unsafe.Add(ref System.Runtime.InteropServices.MemoryMarshal.GetArrayDataReference(p), at);

        // xp and yp are the 0 to 255 fractions across and down. The corner weights come from the
        // table as products of the fractions and their complements, so with xp = yp = 0 all the
        // weight falls on the top-left pixel.
        byte p1 = System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((255 - xp) << 8) | (255 - yp));
        byte p2 = System.Runtime.CompilerServices.Unsafe.Add(ref mix, (xp << 8) | (255 - yp));
        byte p3 = System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((255 - xp) << 8) | yp);
        byte p4 = System.Runtime.CompilerServices.Unsafe.Add(ref mix, (xp << 8) | yp);

        // These reads skip bounds checks, so the caller must keep at + width + 1 inside p.
        int a = pixel;
        int b = System.Runtime.CompilerServices.Unsafe.Add(ref pixel, 1);
        int c = System.Runtime.CompilerServices.Unsafe.Add(ref pixel, width);
        int d = System.Runtime.CompilerServices.Unsafe.Add(ref pixel, width + 1);

        // Each channel is moved into bits 8 to 15 to form a table index with its weight in the low
        // byte: red is shifted up, green is used as it is, and blue is shifted down.
        int red = System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((a & 0xFF) << 8) | p1)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((b & 0xFF) << 8) | p2)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((c & 0xFF) << 8) | p3)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((d & 0xFF) << 8) | p4);
        int green = System.Runtime.CompilerServices.Unsafe.Add(ref mix, (a & 0x0000FF00) | p1)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, (b & 0x0000FF00) | p2)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, (c & 0x0000FF00) | p3)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, (d & 0x0000FF00) | p4);
        int blue = System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((a >> 8) & 0x0000FF00) | p1)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((b >> 8) & 0x0000FF00) | p2)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((c >> 8) & 0x0000FF00) | p3)
            + System.Runtime.CompilerServices.Unsafe.Add(ref mix, ((d >> 8) & 0x0000FF00) | p4);

        // Each sum is capped at 255 so it can't spill into the next channel when packed.
        return Math.Min(red, 255)
            | (Math.Min(green, 255) << 8)
            | (Math.Min(blue, 255) << 16);
    }
}
