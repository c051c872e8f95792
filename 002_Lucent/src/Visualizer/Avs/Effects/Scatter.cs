namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Scatter. Replaces each pixel with one picked at random from an eight-by-eight window around it,
/// leaving the first and last four rows alone.
/// </summary>
[AvsEffect(16)]
public sealed class Scatter(AvsShared shared) : AvsEffect(shared)
{
    private int _tableWidth;
    private readonly int[] _offsets = new int[512];
    private int _enabled = 1;

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;

        // The offsets are per-width, so they are rebuilt only when the frame changes size.
        if (_tableWidth != width)
        {
            // Each of the 512 entries is a pixel offset in a window from -3 to +3, the -4 values
            // folded onto -3.
            for (int i = 0; i < 512; i++)
            {
                int dx = (i % 8) - 4;
                int dy = ((i / 8) % 8) - 4;
                if (dx < 0)
                {
                    dx++;
                }

                if (dy < 0)
                {
                    dy++;
                }

                // The offset is a flat index delta, so it depends on the width and is rebuilt when
                // the width changes.
                _offsets[i] = width * dy + dx;
            }

            _tableWidth = width;
        }

        int top = Math.Min(4, height);
        // A frame of eight rows or fewer is copied with no rows scattered.
        int bottom = Math.Max(top, height - 4);

        // The first and last four rows are left alone rather than scattered.
        Array.Copy(framebuffer, 0, fbout, 0, top * width);
        Array.Copy(framebuffer, bottom * width, fbout, bottom * width, (height - bottom) * width);

        // Seeded from the shared generator each frame; each row mixes the row number into the seed.
        uint seed = (uint)Shared.Random.Next();
        int[] offsets = _offsets;
        int size = width * height;
        context.ForEachRow(top, bottom, y =>
        {
            // The seed is forced odd so the xorshift state is never zero and never gets stuck.
            uint a = Mix(seed ^ (uint)((y * unchecked((int)0x9E3779B9)))) | 1u;
            int start = y * width;
            for (int end = start + width; start < end; start++)
            {
                a ^= a << 13;
                a ^= a >> 17;
                a ^= a << 5;

                int source = start + offsets[(int)(a & 511)];
                // A source that falls outside the frame keeps the pixel as it was.
                fbout[start] = (uint)source < (uint)size ? framebuffer[source] : framebuffer[start];
            }
        });
        return 1;
    }

    private static uint Mix(uint x)
    {
        x ^= x >> 16;
        x *= 0x7feb352d;
        x ^= x >> 15;
        x *= 0x846ca68b;
        x ^= x >> 16;
        return x;
    }
}
