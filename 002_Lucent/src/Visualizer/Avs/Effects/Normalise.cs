/*
 * Stretches each frame's channel values linearly, so the darkest value present becomes 0 and the
 * brightest becomes 255, using one table shared by red, green and blue. Rows are scanned in
 * parallel into per-row extremes, which are reduced serially; then every pixel is remapped through
 * the table.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Spreads each frame's range of channel values over the whole range.
/// </summary>
[AvsEffect("Trans: Normalise")]
public sealed class Normalise : AvsEffect
{
    /// <summary>
    /// Lookup from channel value to output value, rebuilt each frame.
    /// </summary>
    private readonly int[] _scale = new int[256];
    /// <summary>
    /// Per-row extremes, reallocated when the height changes.
    /// </summary>
    private byte[] _rowMax = [];
    private byte[] _rowMin = [];
    private bool _enabled = true;

    public Normalise(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(0) != 0;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (!_enabled)
        {
            return 0;
        }

        int w = context.Width;
        int h = context.Height;

        if (_rowMax.Length != h)
        {
            _rowMax = new byte[h];
            _rowMin = new byte[h];
        }

        byte[] rowMax = _rowMax;
        byte[] rowMin = _rowMin;

        // Per-row maximum and minimum channel values.
        context.ForEachRow(y =>
        {
            int max = 0;
            int min = 255;
            int offset = y * w;
            int offsetEnd = offset + w;

            while (offset < offsetEnd)
            {
                int colour = framebuffer[offset];
                int r = (colour >> 16) & 0xFF;
                int g = (colour >> 8) & 0xFF;
                int b = colour & 0xFF;

                max = Math.Max(max, Math.Max(r, Math.Max(g, b)));
                min = Math.Min(min, Math.Min(r, Math.Min(g, b)));
                offset++;
            }

            rowMax[y] = (byte)max;
            rowMin[y] = (byte)min;
        });

        int maximum = 0;
        int minimum = 255;

        for (int y = 0; y < h; y++)
        {
            maximum = Math.Max(maximum, rowMax[y]);
            minimum = Math.Min(minimum, rowMin[y]);
        }

        // Already spans the full range.
        if (maximum == 255 && minimum == 0)
        {
            return 0;
        }

        int[] scale = _scale;
        Array.Clear(scale);

        // Minimum 50 and maximum 150 give a step of 2.55, so 100 maps to 127. A frame whose
        // extremes are equal leaves the table all zero and turns black.
        if (maximum > minimum)
        {
            float diff = 255.0f / (maximum - minimum);
            int offset = minimum;

            for (int result = 0; offset <= maximum; offset++, result++)
            {
                scale[offset] = (int)(result * diff);
            }
        }

        // Remap each channel through the table.
        context.ForEachRow(y =>
        {
            int offset = y * w;

            for (int offsetEnd = offset + w; offset < offsetEnd; offset++)
            {
                int colour = framebuffer[offset];
                // Channel values outside the minimum and maximum do not occur, and the top byte is
                // dropped.
                framebuffer[offset] = scale[colour & 0xFF] | (scale[(colour >> 8) & 0xFF] << 8) | (scale[(colour >> 16) & 0xFF] << 16);
            }
        });

        return 0;
    }
}
