/*
 * Recolours every pixel in place with a tone of one configured colour, scaled by the pixel's
 * brightest channel or its inverse, and then replaces the pixel, adds the tone to it or averages
 * the two. Load rebuilds the 256-entry tone table after reading a new colour.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Unique Tone (<c>r_unique</c>) — replaces each pixel with a colour based on its
/// brightness, optionally inverted.
/// </summary>
[AvsEffect(38)]
public sealed class UniqueTone : AvsEffect
{
    private int _enabled = 1;
    private int _colour = 0xFFFFFF;
    private int _blend;
    private int _blendAverage;
    private int _invert;
    private readonly int[] _shades = new int[256];

    public UniqueTone(AvsShared shared) : base(shared) => MakeTable();

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _colour = config.ReadInt(_colour);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _invert = config.ReadInt(_invert);
        MakeTable();
    }

    /// <summary>Builds the tone used to colour a pixel of each brightness.</summary>
    private void MakeTable()
    {
        for (int i = 0; i < 256; i++)
        {
            // Each channel of the colour is scaled by i/255 and truncated, e.g. blue 200 at i =
            // 128 gives 100.
            byte b = (byte)((i / 255.0) * (_colour & 0xFF));
            byte g = (byte)((i / 255.0) * ((_colour >> 8) & 0xFF));
            byte r = (byte)((i / 255.0) * ((_colour >> 16) & 0xFF));
            _shades[i] = b | g << 8 | r << 16;
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0) return 0;

        var shades = _shades;
        bool invert = _invert != 0;

        // Additive blending takes precedence when both blend flags are set.
        int mode = _blend != 0 ? AvsBlendModes.Add : _blendAverage != 0 ? AvsBlendModes.Average : 0;

        int width = context.Width;
        context.ForEachRow(y =>
        {
            int row = y * width;
            int end = row + width;
            for (int x = row; x < end; x++)
            {
                int c = framebuffer[x];
                // Brightness is the largest of the three channels, e.g. 0x204080 gives 0x80.
                int b = Math.Max(Math.Max(c & 0xFF, (c >> 8) & 0xFF), (c >> 16) & 0xFF);

                int tone = shades[invert ? 255 - b : b];

                framebuffer[x] = mode switch
                {
                    AvsBlendModes.Add => AvsBlend.Add(c, tone),
                    AvsBlendModes.Average => AvsBlend.Average(c, tone),
                    _ => tone
                };
            }
        });
        return 0;
    }
}
