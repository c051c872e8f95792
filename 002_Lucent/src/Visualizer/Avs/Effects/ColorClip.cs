/*
 * Replaces, in place, every framebuffer pixel that matches a reference colour with the output
 * colour, and returns 0. Mode 0 is off, 1 matches pixels at or below the reference in every
 * channel, and 2 those at or above it. Any other mode matches pixels within a colour distance of
 * the reference.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Color Clip (effect group 12).
/// </summary>
[AvsEffect(12)]
public sealed class ColorClip(AvsShared shared) : AvsEffect(shared)
{
    private int _mode = 1;
    private int _colour = 0x202020;
    private int _colourOut = 0x202020;
    private int _distance = 10;

    public override void Load(AvsConfigReader config)
    {
        _mode = config.ReadInt(_mode);
        _colour = config.ReadInt(_colour);
        _colourOut = config.ReadInt(_colour);
        _distance = config.ReadInt(_distance);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_mode == 0)
        {
            return 0;
        }

        int w = context.Width;
        // The output colour's top byte is cleared.
        int output = _colourOut & 0xffffff;
        int r = _colour & 0xff;
        int g = (_colour >> 8) & 0xff;
        int b = (_colour >> 16) & 0xff;
        int mode = _mode;
        // Squared radius of twice the distance, compared with the sum of squared channel
        // differences: _distance 10 gives 400, a radius of 20.
        long limit = (long)_distance * 2 * (_distance * 2);

        context.ForEachRow(y =>
        {
            int i = y * w;
            int end = i + w;

            while (i < end)
            {
                int c = framebuffer[i];
                int pr = c & 0xff;
                int pg = (c >> 8) & 0xff;
                int pb = (c >> 16) & 0xff;

                bool inside;
                switch (mode)
                {
                    case 1:
                        inside = pr <= r && pg <= g && pb <= b;
                        break;

                    case 2:
                        inside = pr >= r && pg >= g && pb >= b;
                        break;

                    default:
                    {
                        int dr = pr - r;
                        int dg = pg - g;
                        int db = pb - b;
                        inside = dr * dr + dg * dg + db * db <= limit;
                        break;
                    }
                }

                if (inside)
                {
                    framebuffer[i] = output;
                }

                i++;
            }
        });

        return 0;
    }
}
