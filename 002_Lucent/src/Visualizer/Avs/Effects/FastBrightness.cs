/*
 * Doubles (direction 0) or halves (direction 1) each colour channel of the framebuffer in place;
 * any other direction leaves it unchanged. Each channel is handled within its own bit position, so
 * no shifted bits spill into a neighbour.
 */
using System;

// Port of AVS r_fastbright.

namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(AvsEffectKind.FastBrightness)]
public sealed class FastBrightness : AvsEffect
{
    private int _direction;

    public FastBrightness(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        _direction = config.ReadInt(0);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        var direction = _direction; // local for the closure below
        if (direction is not (0 or 1))
        {
            return 0;
        }

        var w = context.Width;
        context.ForEachRow(y =>
        {
            var at = y * w;
            var end = at + w;
            while (at < end)
            {
                var colour = framebuffer[at];
                if (direction == 0)
                {
                    // Each channel is shifted within its own position and capped at its mask: red
                    // 0x90 gives 0x120, which caps to 0xFF.
                    var red = Math.Min((colour & 0x0000FF) << 1, 0x0000FF);
                    var green = Math.Min((colour & 0x00FF00) << 1, 0x00FF00);
                    var blue = Math.Min((colour & 0xFF0000) << 1, 0xFF0000);
                    framebuffer[at] = blue | green | red;
                }
                else
                {
                    // The mask drops the bit each channel receives from the one above: 0x000101
                    // shifts to 0x000080, which masks to 0.
                    framebuffer[at] = (colour >> 1) & 0x7F7F7F;
                }

                at++;
            }
        });

        return 0;
    }
}
