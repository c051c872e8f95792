/*
 * Reorders the three colour bytes of every framebuffer pixel in place. It uses one fixed
 * permutation or, with _onBeat set, a new random one on each beat. The identity mode and unknown
 * mode values leave the frame untouched, and Render returns 0.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Channel Shift: rotates the red, green and blue channels.
/// </summary>
[AvsEffect("Channel Shift")]
public sealed class ChannelShift(AvsShared shared) : AvsEffect(shared)
{
    private const int Gbr = 1018;
    private const int Brg = 1019;
    private const int Rbg = 1020;
    private const int Bgr = 1021;
    private const int Grb = 1022;
    private const int Rgb = 1183;

    private static readonly int[] RandomModes = [Rgb, Rbg, Gbr, Grb, Brg, Bgr];

    private int _mode = Rbg;
    private int _onBeat = 1;

    public override void Load(AvsConfigReader config)
    {
        // Configs whose Length is above 8 are ignored, keeping the current mode and beat setting.
        if (config.Length > 8)
        {
            return;
        }

        _mode = config.ReadInt(_mode);
        _onBeat = config.ReadInt(_onBeat);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (context.IsBeat && _onBeat != 0)
        {
            _mode = RandomModes[Shared.Random.Next(RandomModes.Length)];
        }

        // Each shift picks the source byte for the low, middle and high byte of the result. Rbg
        // (8, 0, 16) swaps the low and middle bytes and keeps the high one. The top byte is
        // dropped.
        var (redShift, greenShift, blueShift) = _mode switch
        {
            Rbg => (8, 0, 16),
            Brg => (8, 16, 0),
            Bgr => (16, 8, 0),
            Gbr => (16, 0, 8),
            Grb => (0, 16, 8),
            _ => (-1, -1, -1),
        };

        if (redShift < 0)
        {
            return 0;
        }

        int w = context.Width;

        context.ForEachRow(y =>
        {
            int i = y * w;
            int end = i + w;
            while (i < end)
            {
                int c = framebuffer[i];
                framebuffer[i] = (c >> redShift & 0xff) |
                                 ((c >> greenShift & 0xff) << 8) |
                                 ((c >> blueShift & 0xff) << 16);
                i++;
            }
        });

        return 0;
    }
}
