namespace Lucent.Visualizer.Avs.Effects;

/// <summary>Cycling colours and 3D waveform math, shared by the scopes and SuperScope.</summary>
internal static class RenderHelpers
{
    /// <summary>Steps the position and blends the current colour into the next one in 64 steps. After the last colour it wraps back to the first, so the cycle closes up.</summary>
    public static int CycleColour(int[] colours, int count, ref int position)
    {
        position++;
        // The cycle is count*64 steps long. A count of 0 would index an empty range, so callers
        // check it first.
        if (position >= count * 64)
        {
            position = 0;
        }

        int index = position / 64;
        int offset = position & 63;

        int a = colours[index];
        // The last colour blends back toward the first, which makes the cycle seamless.
        int b = index + 1 < count ? colours[index + 1] : colours[0];

        // The weights are 63-offset and offset out of 64, so they never reach the full next
        // colour. At offset 0 a white channel gives 255*63/64 = 251.
        int red = (((a & 0xFF) * (63 - offset)) + ((b & 0xFF) * offset)) / 64;
        int green = ((((a >> 8) & 0xFF) * (63 - offset)) + (((b >> 8) & 0xFF) * offset)) / 64;
        int blue = ((((a >> 16) & 0xFF) * (63 - offset)) + (((b >> 16) & 0xFF) * offset)) / 64;

        return red | (green << 8) | (blue << 16);
    }

    /// <summary>Reads a colour count and that many colours. A count past 16 reads no colours and returns <paramref name="tooMany"/>.</summary>
    public static int ReadColours(AvsConfigReader config, int[] colours, int count, int tooMany)
    {
        count = config.ReadInt(count);
        // A count above 16 is rejected so the colour array can't overflow. Only the colours
        // present are read, and the rest keep their old values.
        if (count > 16)
        {
            return tooMany;
        }

        for (int i = 0; i < count && config.HasInt; i++)
        {
            colours[i] = config.ReadInt(0);
        }

        return count;
    }

    /// <summary>One channel, or the two averaged per sample, as 576 bytes.</summary>
    public static void ReadChannel(AvsAudio audio, int type, int channel, byte[] data)
    {
        for (int i = 0; i < 576; i++)
        {
            data[i] = channel < 2
                ? (byte)audio.Unsigned(type, channel, i)
                : (byte)((audio.Signed(type, 0, i) / 2) + (audio.Signed(type, 1, i) / 2));
        }
    }

    /// <summary>Line stroke thickness scaled to the canvas, never less than one pixel.</summary>
    public static int LineWidth(AvsRenderContext context) =>
        Math.Max(1, (int)(context.Shared.LineWidth * context.DotScale));

    /// <summary>Dot edge length scaled to the canvas, never less than one pixel.</summary>
    public static int DotSize(AvsRenderContext context) =>
        Math.Max(1, (int)MathF.Round(context.DotScale));

    /// <summary>A rotation by <paramref name="degrees"/> about axis <paramref name="m"/> (1-based), written into a 4x4 row-major matrix.</summary>
    public static void MatrixRotate(float[] matrix, int m, float degrees)
    {
        degrees *= 0.017453292f;

        Array.Clear(matrix, 0, 16);
        // The axis's own diagonal entry stays 1. m = 1 gives index 0, 2 gives 5, and 3 gives 10.
        matrix[((m - 1) << 2) + m - 1] = 1.0f;
        matrix[15] = 1.0f;

        // The other two axes of the rotation plane are m%3 and the one after it. For m = 2, c1 = 2
        // and c2 = 0, the Z and X axes.
        int c1 = m % 3;
        int c2 = (c1 + 1) % 3;

        float cosine = (float)Math.Cos(degrees);
        float sine = (float)Math.Sin(degrees);

        matrix[(c1 << 2) + c1] = cosine;
        matrix[(c1 << 2) + c2] = sine;
        matrix[(c2 << 2) + c2] = cosine;
        matrix[(c2 << 2) + c1] = -sine;
    }

    /// <summary>Identity with translation in the last column: x, y, z in the columns applied to homogeneous coordinates.</summary>
    public static void MatrixTranslate(float[] m, float x, float y, float z)
    {
        Array.Clear(m, 0, 16);
        m[0] = m[5] = m[10] = m[15] = 1f;
        m[3] = x;
        m[7] = y;
        m[11] = z;
    }

    /// <summary>dest = src × dest. Before the product is written, <paramref name="dest"/> is copied into <paramref name="temp"/>.</summary>
    public static void MatrixMultiply(float[] dest, float[] src, float[] temp)
    {
        // dest is copied out first because it is overwritten slot by slot while its old values are
        // still being read.
        Array.Copy(dest, temp, 16);
        for (int row = 0, slot = 0; row < 16; row += 4)
        {
            for (int column = 0; column < 4; column++)
            {
                dest[slot++] = (src[row] * temp[column]) + (src[row + 1] * temp[4 + column])
                    + (src[row + 2] * temp[8 + column]) + (src[row + 3] * temp[12 + column]);
            }
        }
    }

    /// <summary>Rotation, then tilt, then a fixed translation back from the viewer.</summary>
    public static void ViewMatrix(float[] matrix, float[] matrix2, float[] temp, float rotation, float angle)
    {
        MatrixRotate(matrix, 2, rotation);
        MatrixRotate(matrix2, 1, angle);
        // The order matters here. Each multiply prepends src, so the tilt is applied after the
        // rotation, and the translation after both.
        MatrixMultiply(matrix, matrix2, temp);

        MatrixTranslate(matrix2, 0.0f, -20.0f, 400.0f);
        MatrixMultiply(matrix, matrix2, temp);
    }

    /// <summary>
    /// Sixty-four entries from five colours: four segments of sixteen. Each segment steps every channel from one
    /// colour toward the next in 16.16 fixed point.
    /// </summary>
    public static void FiveColourTable(int[] colours, int[] table)
    {
        // 22-6 = 16, which places the 8-bit channel in the upper part of 16.16 fixed point.
        const int shift = 22 - 6;
        for (int segment = 0; segment < 4; segment++)
        {
            int r = (colours[segment] & 0xFF) << shift;
            int g = ((colours[segment] >> 8) & 0xFF) << shift;
            int b = ((colours[segment] >> 16) & 0xFF) << shift;

            // The difference can be negative. The shift of a negative int and its division by 16
            // both keep the sign, so the step counts down properly.
            int rStep = (((colours[segment + 1] & 0xFF) - (colours[segment] & 0xFF)) << shift) / 16;
            int gStep = ((((colours[segment + 1] >> 8) & 0xFF) - ((colours[segment] >> 8) & 0xFF)) << shift) / 16;
            int bStep = ((((colours[segment + 1] >> 16) & 0xFF) - ((colours[segment] >> 16) & 0xFF)) << shift) / 16;

            // Each segment ends one step before the next colour, so colours[4] itself is never
            // written into the table.
            for (int i = 0; i < 16; i++)
            {
                table[(segment * 16) + i] = (r >> shift) | ((g >> shift) << 8) | ((b >> shift) << 16);
                r += rStep;
                g += gStep;
                b += bStep;
            }
        }
    }
}
