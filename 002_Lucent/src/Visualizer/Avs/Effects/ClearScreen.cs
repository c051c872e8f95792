/*
 * Fills or blends the whole framebuffer with one colour, in place, and returns 0. With _onlyFirst
 * set, it acts only on the first frame after Restart, counted by _frames.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Clear Screen (effect group 25).
/// </summary>
[AvsEffect(25)]
public sealed class ClearScreen(AvsShared shared) : AvsEffect(shared)
{
    private int _enabled = 1;
    private int _colour;
    private int _blend;
    private int _blendAverage;
    private int _onlyFirst;

    private int _frames;

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _colour = config.ReadInt(_colour);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _onlyFirst = config.ReadInt(_onlyFirst);
    }

    public override void Restart() => _frames = 0;

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0 || (_onlyFirst != 0 && _frames != 0))
        {
            return 0;
        }

        _frames++;
        int colour = _colour;
        int w = context.Width;
        int h = context.Height;

        // _blend 2 follows the shared line blend mode. Any other non-zero _blend adds, then
        // _blendAverage averages, and otherwise the colour replaces the pixel.
        int mode = _blend == 2
            ? Shared.LineBlendMode
            : _blend is not 0 ? LineBlendModes.Add : _blendAverage is not 0 ? LineBlendModes.Avg : LineBlendModes.Replace;

        // Replacing needs no per-pixel read, so the whole frame is filled in one call.
        if (mode == LineBlendModes.Replace)
        {
            Array.Fill(framebuffer, colour, 0, w * h);
            return 0;
        }

        context.ForEachRow(y =>
        {
            int index = y * w;
            int end = index + w;

            while (index < end)
            {
                framebuffer[index] = AvsBlend.Line(framebuffer[index], colour, mode);
                index++;
            }
        });

        return 0;
    }
}
