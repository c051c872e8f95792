/*
 * Draws one channel of audio across the frame each frame, choosing from the bits of _effect among
 * filled bars, connected lines, a traced wave, a filled wave or dots. Render reads the channel
 * into a 576-byte buffer, scales 256 levels to half the frame height, and places that half-height
 * band at the top, bottom or centre. Lines use the shared blend mode and line width; dots use the
 * dot size.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Simple spectrum. One audio channel drawn out around the centre as a waveform or a spectrum
/// analyser, cycling through its colours from frame to frame.
/// </summary>
[AvsEffect(0)]
public sealed class SimpleSpectrum : AvsEffect
{
    private readonly int[] _colours = new int[16];
    private readonly byte[] _data = new byte[576];
    private int _effect = 40;
    private int _colourPosition;
    private int _colourCount = 1;

    public SimpleSpectrum(AvsShared shared) : base(shared)
    {
        _colours[0] = 0xFFFFFF;
    }

    public override void Load(AvsConfigReader config)
    {
        _effect = config.ReadInt(_effect);
        _colourCount = RenderHelpers.ReadColours(config, _colours, _colourCount, 0);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_colourCount == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;
        // Vertical scale: 256 levels span half the height, so a height of 512 gives 1 pixel per
        // level.
        float v = height / 2.0f / 256.0f;
        // Samples per pixel when 288 samples span the width; interpolation reads index p + 1, at
        // most 288, which lies inside the buffer.
        float f = 288f / width;

        // Bits 2–3 pick the channel and bits 4–5 the band: on the flipped-byte paths 0 is the top
        // half, 1 the bottom half and 2 the middle.
        int channel = (_effect >> 2) & 3;
        int where = (_effect >> 4) & 3;

        // More than one colour cycles from frame to frame as the preset renders.
        int colour = RenderHelpers.CycleColour(_colours, _colourCount, ref _colourPosition);

        // Modes 2 and 3 read with a first argument of 1 and flip each byte's top bit; modes 0 and
        // 1 use the bytes as they are.
        RenderHelpers.ReadChannel(context.Audio, (_effect & 3) > 1 ? 1 : 0, channel, _data);
        byte[] data = _data;

        int blend = Shared.LineBlendMode;

        int thickness = RenderHelpers.LineWidth(context);
        int dotSize = RenderHelpers.DotSize(context);

        // Bit 64 draws single dots and passes 0 as the blend mode rather than the shared line
        // mode; bit 2 then picks the flipped-byte path.
        if ((_effect & 64) != 0)
        {
            if ((_effect & 2) != 0)
            {
                int centerY = ((where * height) / 2);
                if (where == 2)
                {
                    centerY = height / 4;
                }

                for (int x = 0; x < width; x++)
                {
                    float p = x * f;
                    float frac = p - (int)p;
                    // Linear interpolation between neighbouring bytes; for example, p = 10.25
                    // weights data[10] by 0.75 and data[11] by 0.25.
                    float val = ((data[(int)p] ^ 128) * (1f - frac)) + ((data[(int)p + 1] ^ 128) * frac);
                    int sy = centerY + (int)(val * v);

                    if ((sy >= 0) && (sy < height))
                    {
                        AvsDraw.Dot(framebuffer, x, sy, width, height, colour, dotSize, 0);
                    }
                }
            }
            else
            {
                int centerY = height / 2;
                float mult = v;
                // Only the first 200 bytes are spread across the width.
                float e = 200.0f / width;
                int offset = 1;
                // Bands other than 1 flip the scale so values grow upwards from the base line, and
                // drop the one-pixel offset.
                if (where != 1)
                {
                    mult = -mult;
                    offset = 0;
                }

                // Worked at height 512: mult is -1, so the base drops from 256 to 384 and a value
                // of 255 reaches 384 - 256 = 128, centring the band; band 0 grows up from 256 and
                // band 1 down from 257.
                if (where == 2)
                {
                    centerY -= (int)((mult * 256.0f) / 2.0f);
                }

                for (int x = 0; x < width; x++)
                {
                    float p = x * e;
                    float frac = p - (int)p;
                    float val = (data[(int)p] * (1f - frac)) + (data[(int)p + 1] * frac);
                    int sy = centerY + offset + (int)((val * mult) - 1.0f);

                    if ((sy >= 0) && (sy < height))
                    {
                        AvsDraw.Dot(framebuffer, x, sy, width, height, colour, dotSize, 0);
                    }
                }
            }
        }
        else
        {
            switch (_effect & 3)
            {
                case 0:
                    {
                        int centerY = height / 2;
                        float mult = v;
                        float e = 200.0f / width;
                        int offset = 1;
                        if (where != 1)
                        {
                            mult = -mult;
                            offset = 0;
                        }

                        if (where == 2)
                        {
                            centerY -= (int)((mult * 256.0f) / 2.0f);
                        }

                        for (int x = 0; x < width; x++)
                        {
                            float p = x * e;
                            float frac = p - (int)p;
                            float val = (data[(int)p] * (1f - frac)) + (data[(int)p + 1] * frac);

                            // Each column is a vertical bar from the base line to the interpolated
                            // value.
                            int sy = centerY - offset;
                            int dy = centerY + offset + (int)((val * mult) - 1.0f);
                            AvsDraw.Line(framebuffer, x, sy, x, dy, width, height, colour, thickness, blend);
                        }

                        break;
                    }

                case 1:
                    {
                        int centerY = height / 2;
                        // 1.44 is 288 / 200, so e is width / 200 and the 200 bytes span the width.
                        float e = 1f / f * 1.44f;
                        float mult = v;
                        if (where != 1)
                        {
                            mult = -mult;
                        }

                        if (where == 2)
                        {
                            centerY -= (int)((mult * 256.0f) / 2.0f);
                        }

                        int oldh = centerY + (int)(data[0] * mult);
                        int oldx = 0;
                        for (int x = 1; x < 200; x++)
                        {
                            int h = centerY + (int)(data[x] * mult);
                            int newx = (int)(x * e);
                            AvsDraw.Line(framebuffer, oldx, oldh, newx, h, width, height, colour, thickness, blend);
                            oldh = h;
                            oldx = newx;
                        }

                        break;
                    }

                case 2:
                    {
                        float e = 1f / f;
                        // Band 2 puts the wave's base at a quarter height so the wave is centred;
                        // 288 samples are joined across the width.
                        int h = where == 2 ? height / 4 : (where * height) / 2;
                        int oldx = 0;
                        int oldy = h + (int)((data[0] ^ 128) * v);
                        for (int x = 1; x < 288; x++)
                        {
                            int newx = (int)(x * e);
                            int newy = h + (int)((data[x] ^ 128) * v);
                            AvsDraw.Line(framebuffer, oldx, oldy, newx, newy, width, height, colour, thickness, blend);
                            oldx = newx;
                            oldy = newy;
                        }

                        break;
                    }

                default:
                    {
                        int h = where == 2 ? height / 4 : (where * height) / 2;
                        // Each column is filled from the flipped-byte midpoint, h + 128 × v, to
                        // the sample's height.
                        int topper = h + (int)(v * 128.0f);
                        for (int x = 0; x < width; x++)
                        {
                            float p = x * f;
                            float frac = p - (int)p;
                            float val = ((data[(int)p] ^ 128) * (1f - frac)) + ((data[(int)p + 1] ^ 128) * frac);
                            AvsDraw.Line(framebuffer, x, topper - 1, x, h + (int)(val * v), width, height, colour, thickness, blend);
                        }
                        break;
                    }
            }
        }

        return 0;
    }
}
