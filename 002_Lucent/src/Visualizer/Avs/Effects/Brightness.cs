/*
 * Rewrites each framebuffer pixel in place. Every channel is looked up in a table of scaled values
 * that are already shifted into position, and the three results are OR-ed together. The result can
 * then be added to or averaged with the original. The tables are rebuilt on the first Render after
 * Load, from the three amounts set there. With exclusion on, pixels whose every channel is within
 * _distance of _colour are left alone. Render returns 0 because it never writes fbout.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Brightness (effect group 22). Scales red, green and blue through three
/// lookup tables, optionally skipping pixels near a chosen colour.
/// </summary>
[AvsEffect(22)]
public sealed class Brightness : AvsEffect
{
    private readonly int[] _red = new int[256];
    private readonly int[] _green = new int[256];
    private readonly int[] _blue = new int[256];

    private int _enabled = 1;
    private int _blendAverage = 1;
    private int _blend;
    private int _redAmount;
    private int _greenAmount;
    private int _blueAmount;
    private int _colour;
    private int _exclude;
    private int _distance = 16;

    // Cleared on Load so the lookup tables are rebuilt on the next frame.
    private bool _tablesReady;

    public Brightness(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _redAmount = config.ReadInt(_redAmount);
        _greenAmount = config.ReadInt(_greenAmount);
        _blueAmount = config.ReadInt(_blueAmount);
        config.ReadInt(0); // unused
        _colour = config.ReadInt(_colour);
        _exclude = config.ReadInt(_exclude);
        _distance = config.ReadInt(_distance);

        _tablesReady = false;
    }

    /// <summary>
    /// 16.16 factor. Negative amounts scale by 1 + amount / 4096, positive ones sixteen times as
    /// fast. Example: 0 gives 65536 (unchanged), 256 gives 131072 (double), -4096 gives 0.
    /// </summary>
    private static int Multiplier(int amount) =>
        (int)((1.0f + (amount < 0 ? 1 : 16) * (amount / 4096.0f)) * 65536.0);

    private void MakeTables()
    {
        int rMult = Multiplier(_redAmount);
        int gMult = Multiplier(_greenAmount);
        int bMult = Multiplier(_blueAmount);

        for (int i = 0; i < 256; i++)
        {
            // Each table holds its channel already in place. The mask drops the fraction, and
            // values past the channel are clamped to its maximum; for example, i 200 doubled gives
            // 400 << 16, which is clamped to 0xff0000.
            _red[i] = Math.Clamp((int)((i * rMult) & 0xffff0000L), 0, 0xff0000);
            _green[i] = Math.Clamp((i * gMult >> 8) & 0xffff00, 0, 0xff00);
            _blue[i] = Math.Clamp((i * bMult >> 16) & 0xffff, 0, 0xff);
        }

        _tablesReady = true;
    }

    /// <summary>
    /// Compares each channel where it sits, shifting the distance instead of the channel.
    /// </summary>
    private static bool InRange(int colour, int reference, int distance) =>
        Math.Abs((colour & 0x0000ff) - (reference & 0x0000ff)) <= distance
        && Math.Abs((colour & 0x00ff00) - (reference & 0x00ff00)) <= distance << 8
        && Math.Abs((colour & 0xff0000) - (reference & 0xff0000)) <= distance << 16;

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        if (!_tablesReady)
        {
            MakeTables();
        }

        int[] red = _red;
        int[] green = _green;
        int[] blue = _blue;
        // _blend takes precedence over _blendAverage; with neither set, the scaled colour replaces
        // the pixel.
        int mode = _blend != 0 ? AvsBlendModes.Add : _blendAverage != 0 ? AvsBlendModes.Average : 0;
        bool exclude = _exclude != 0;
        int colour = _colour;
        int distance = _distance;
        int w = context.Width;

        context.ForEachRow(y =>
        {
            int index = y * w;
            int end = index + w;

            while (index < end)
            {
                int c = framebuffer[index];

                if (!exclude || !InRange(c, colour, distance))
                {
                    int luma = red[(c >> 16) & 0xff] |
                               green[(c >> 8) & 0xff] |
                               blue[c & 0xff];

                    framebuffer[index] = mode switch
                    {
                        AvsBlendModes.Add => AvsBlend.Add(c, luma),
                        AvsBlendModes.Average => AvsBlend.Average(c, luma),
                        _ => luma,
                    };
                }

                index++;
            }
        });

        return 0;
    }
}
