/*
 * Copies between the framebuffer and one of eight shared save buffers, chosen by _which, blending
 * in one of twelve ways on the way. Direction 0 writes into the buffer and direction 1 into the
 * framebuffer. Directions 2 and 3 alternate between the two on successive frames, with _alternate
 * holding the phase until Restart clears it. Render always returns 0, so the screen result stays
 * in framebuffer.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Buffer Save (effect group 18). Copies, optionally blended, between the
/// live framebuffer and one of eight saved buffers.
/// </summary>
[AvsEffect(18)]
public sealed class BufferSave(AvsShared shared) : AvsEffect(shared)
{
    private int _direction; // 0 screen -> buffer, 1 buffer -> screen, 2/3 toggle
    private int _which;
    private int _blend;
    private int _adjustableBlend = 128;

    private int _alternate;

    public override void Load(AvsConfigReader config)
    {
        _direction = config.ReadInt(_direction);
        _which = config.ReadInt(_which);
        _blend = config.ReadInt(_blend);
        _adjustableBlend = config.ReadInt(_adjustableBlend);

        // Out-of-range buffer numbers are clamped to the nearest valid slot, so _which always
        // names one of slots 0 to 7.
        _which = Math.Clamp(_which, 0, 7);
    }

    public override void Restart() => _alternate = 0;

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        int w = context.Width;
        int h = context.Height;
        int[]? buffer = Shared.Buffer(_which, w, h, _direction != 1);

        // Without a buffer the effect does nothing this frame.
        if (buffer is null)
        {
            return 0;
        }

        // Example: _direction 2 gives save, restore, save and so on, while 3 starts with restore.
        // _alternate flips on every frame, including frames with a fixed direction.
        int direction = _direction < 2
            ? _direction
            : ((_direction & 1) ^ _alternate);
        _alternate ^= 1;

        // Direction 0 saves the screen into the buffer and leaves the screen
        // untouched; direction 1 pulls the buffer back over it.
        int[] source = direction == 0 ? framebuffer : buffer;
        int[] target = direction != 0 ? framebuffer : buffer;

        switch (_blend)
        {
            case 1:
            {
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Average(s, t));
                break;
            }

            case 2:
            {
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Add(s, t));
                break;
            }

            case 3:
            {
                for (int y = 0; y < h; y++)
                {
                    int row = y * w;
                    // Checkerboard: even rows copy the even columns and odd rows the odd ones, w /
                    // 2 pixels per row.
                    int start = y & 1;
                    for (int x = 0; x < w / 2; x++)
                    {
                        target[row + start] = source[row + start];
                        start += 2;
                    }
                }

                break;
            }

            case 4:
            {
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Subtract(t, s));
                break;
            }

            case 5:
            {
                // Only even rows are copied; h / 2 * 2 stops before a trailing odd row.
                for (int y = 0; y < h / 2 * 2; y += 2)
                {
                    Array.Copy(source, y * w, target, y * w, w);
                }

                break;
            }

            case 6:
            {
                PerPixel(context, target, source, static (t, s, _) => t ^ s);
                break;
            }

            case 7:
            {
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Max(t, s));
                break;
            }

            case 8:
            {
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Min(t, s));
                break;
            }

            case 9:
            {
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Subtract(s, t));
                break;
            }

            case 10:
            {
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Multiply(s, t));
                break;
            }

            case 11:
            {
                // The weight is clamped to a byte before being passed to AvsBlend.Adjust.
                int amount = Math.Clamp(_adjustableBlend, 0, 255);
                PerPixel(
                    context,
                    target,
                    source,
                    static (t, s, v) => AvsBlend.Adjust(s, t, v),
                    amount);
                break;
            }

            default:
            {
                // Blend 0 and any unknown value copy the whole frame unchanged.
                Array.Copy(source, target, w * h);
                break;
            }
        }

        return 0;
    }

    /// <summary>
    /// Stores blend(target, source, amount) into target for each pixel. Passing amount in as an
    /// argument lets the lambdas stay static.
    /// </summary>
    private static void PerPixel(
        AvsRenderContext context,
        int[] target,
        int[] source,
        Func<int, int, int, int> blend,
        int amount = 0)
    {
        int w = context.Width;
        context.ForEachRow(y =>
        {
            int index = y * w;
            int end = index + w;

            while (index < end)
            {
                target[index] = blend(target[index], source[index], amount);
                index++;
            }
        });
    }
}
