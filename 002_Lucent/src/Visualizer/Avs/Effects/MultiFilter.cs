/*
 * Either passes each colour channel one to three times through a fold-over table that brightens
 * dark values and darkens bright ones, in place, or writes a white outline of every coloured area
 * into fbout. An optional beat toggle switches the effect on and off on alternate beats.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// A chain of chrome colour filters, or a drawing of the picture's borders.
/// </summary>
[AvsEffect("Kestrin : MULTIFILTER")]
public sealed class MultiFilter : AvsEffect
{
    /// <summary>
    /// Effect number for the outline; 0 to 2 pick one to three chrome passes.
    /// </summary>
    private const int BorderMode = 3;

    // The chrome table: doubles values below 128, then folds them back down.
    private static readonly byte[] Chrome = MakeChrome();

    private bool _enabled = true;
    private int _effect;
    private bool _toggleOnBeat;
    /// <summary>
    /// On/off state of the beat toggle, cleared by Restart.
    /// </summary>
    private bool _toggledOn;

    public MultiFilter(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        if (config.HasInt)
        {
            _enabled = config.ReadInt(0) != 0;
        }

        if (config.HasInt)
        {
            int effect = config.ReadInt(0);
            // Out-of-range values fall back to a single chrome pass.
            _effect = effect is >= 0 and <= BorderMode ? effect : 0;
        }

        if (config.HasInt)
        {
            _toggleOnBeat = config.ReadInt(0) != 0;
        }
    }

    public override void Restart()
    {
        _toggledOn = false;
    }

    private static byte[] MakeChrome()
    {
        var table = new byte[256];

        for (int i = 0; i < 256; i++)
        {
            // For example, 100 maps to 200, 128 to 254, 200 to 110 and 255 to 0.
            table[i] = (byte)(i < 128 ? i * 2 : 510 - (i * 2));
        }

        return table;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (!_enabled)
        {
            return 0;
        }

        // With the toggle, the first beat turns the effect on, the next turns it off, and so on.
        if (_toggleOnBeat)
        {
            if (context.IsBeat)
            {
                _toggledOn = !_toggledOn;
            }

            if (!_toggledOn)
            {
                return 0;
            }
        }

        int w = context.Width;
        int h = context.Height;

        if (_effect == BorderMode)
        {
            context.ForEachRow(y =>
            {
                int index = 0;
                int offset = y * w;

                while (index < w)
                {
                    // A pixel is drawn white when it, or its neighbour to the
                    // right or below, has colour.
                    bool current = (framebuffer[offset] & 0xFFFFFF) != 0;
                    bool right = index + 1 < w && (framebuffer[offset + 1] & 0xFFFFFF) != 0;
                    bool down = y + 1 < h && (framebuffer[offset + w] & 0xFFFFFF) != 0;
                    bool border = current || right || down;

                    // Only the colour bits are tested, so alpha does not count; the last column
                    // and last row simply skip the missing neighbour.
                    fbout[offset] = border ? 0xFFFFFF : 0;
                    index++;
                    offset++;
                }
            });

            // The outline is in fbout, hence 1.
            return 1;
        }

        // Each higher mode applies the chrome table once more.
        int times = _effect + 1;
        byte[] chrome = Chrome;

        context.ForEachRow(y =>
        {
            int offset = y * w;
            int offsetEnd = offset + w;

            while (offset < offsetEnd)
            {
                int colour = framebuffer[offset];
                int red = colour & 0xFF;
                int green = (colour >> 8) & 0xFF;
                int blue = (colour >> 16) & 0xFF;

                for (int i = 0; i < times; i++)
                {
                    red = chrome[red];
                    green = chrome[green];
                    blue = chrome[blue];
                }

                // The top byte is dropped on write.
                framebuffer[offset] = red | (green << 8) | (blue << 16);
                offset++;
            }
        });

        // Chrome passes write the framebuffer in place, hence 0.
        return 0;
    }
}
