/*
 * Builds each output pixel from the current frame's four neighbours minus the same pixel of the
 * previous input frame, and keeps a copy of each input row for the next render. Channels are
 * summed within their own bit ranges, so no shifting is needed.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Water (<c>r_water</c>) — the previous frame subtracted from the average of its
/// four neighbours.
/// </summary>
[AvsEffect(20)]
public sealed class Water : AvsEffect
{
    private int _enabled = 1;
    private int[] _lastFrame = Array.Empty<int>();

    public Water(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
    }

    public override void Restart() => Array.Clear(_lastFrame);

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0) return 0;

        int width = context.Width, height = context.Height;
        // A new size allocates a zeroed history, so the first frame after a resize subtracts
        // nothing.
        if (_lastFrame.Length != width * height) _lastFrame = new int[width * height];

        // Too small to have neighbours: the frame is passed through unchanged
        if (width < 2 || height < 2)
        {
            Array.Copy(framebuffer, fbout, width * height);
            return 1;
        }

        int[] last = _lastFrame;
        context.ForEachRow(y =>
        {
            bool topRow = y == 0, bottomRow = y == height - 1;
            int row = y * width;

            for (int x = 0; x < width; x++)
            {
                int i = row + x;
                int r = 0, g = 0, b = 0, samples = 0;

                // Pixels with three or four neighbours are halved and corners with two are not,
                // e.g. four neighbours of red 100 give 200, and a previous red of 50 leaves 150.
                if (x > 0) { Add(framebuffer[i - 1], ref r, ref g, ref b); samples++; }
                if (x < width - 1) { Add(framebuffer[i + 1], ref r, ref g, ref b); samples++; }
                if (!topRow) { Add(framebuffer[i - width], ref r, ref g, ref b); samples++; }
                if (!bottomRow) { Add(framebuffer[i + width], ref r, ref g, ref b); samples++; }

                // The divide happens once per channel, at the end
                if (samples > 2) { r /= 2; g /= 2; b /= 2; }

                int l = last[i];
                r = Math.Clamp(r - (l & 0xFF), 0, 0xFF);
                g = Math.Clamp(g - (l & 0xFF00), 0, 0xFF00);
                b = Math.Clamp(b - (l & 0xFF0000), 0, 0xFF0000);

                // Halving can leave stray bits below the green and blue ranges; the masks drop
                // them before packing.
                fbout[i] = r | (g & 0xFF00) | (b & 0xFF0000);
            }

            // The input row, not the output, becomes the history the next frame subtracts.
            Array.Copy(framebuffer, row, last, row, width);
        });

        return 1;
    }

    private static void Add(int c, ref int r, ref int g, ref int b)
    {
        r += c & 0xFF;
        // Green and blue stay in their bit positions; four summed blue values, at most 0x3FC0000,
        // still fit in an int.
        g += c & 0xFF00;
        b += c & 0xFF0000;
    }
}
