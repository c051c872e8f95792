using Lucent.Visualizer.Avs;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Draws five spiral oscilloscope arms out from a centre point. The arms turn by <c>rotspeed</c> each frame, in a
/// colour that cycles through up to sixteen colours.
/// </summary>
/// <remarks>
/// <para>Each arm takes 64 audio samples from the chosen channel. It walks outward along the arm's angle, and
/// each sample is pushed sideways across the arm. The arms are 1.2566 rad apart.</para>
/// </remarks>
[AvsEffect(AvsEffectId.OscilloscopeStar)]
public sealed class OscilloscopeStar : AvsEffect
{
    private readonly int[] _colours = new int[16];
    private readonly byte[] _data = new byte[576];
    private int _effect = 40;
    private int _colourCount = 1;
    private int _colourPosition;
    private int _size = 8;
    private int _rotationSpeed = 3;
    private double _rotation;

    /// <summary>Starts with white as the only colour.</summary>
    public OscilloscopeStar(AvsShared shared)
        : base(shared)
    {
        _colours[0] = 0xFFFFFF;
    }

    /// <inheritdoc/>
    public override void Load(AvsConfigReader config)
    {
        _effect = config.ReadInt(_effect);
        _colourCount = RenderHelpers.ReadColours(config, _colours, _colourCount, tooMany: 1);
        _size = config.ReadInt(_size);
        _rotationSpeed = config.ReadInt(_rotationSpeed);
    }

    /// <inheritdoc/>
    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_colourCount == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;
        int colour = RenderHelpers.CycleColour(_colours, _colourCount, ref _colourPosition);
        // Only data[0..319] is read, because five arms take 64 samples each, so the other 256 of
        // the 576 bytes go unused.
        RenderHelpers.ReadChannel(context.Audio, 1, (_effect >> 2) & 3, _data);

        byte[] data = _data;
        // Bits 2-3 pick the channel (2 or 3 means both averaged), and bits 4 and up pick the
        // centre. Zero puts it at a quarter of the width, 2 at the middle, and any other value at
        // three quarters.
        int centreMode = _effect >> 4;
        int blend = Shared.LineBlendMode;
        int thickness = RenderHelpers.LineWidth(context);

        double scale = _size / 32.0;
        // The radius is taken from the shorter side. With size 8 the scale is 0.25, so on a
        // 640x480 frame the arm length is 120.
        int radius = Math.Min((int)(height * scale), (int)(width * scale));
        int centreX = centreMode == 2 ? width / 2 : centreMode == 0 ? width / 4 : width / 2 + width / 4;
        int position = 0;

        for (int arm = 0; arm < 5; arm++)
        {
            double sinTh = Math.Sin(_rotation + arm * 1.2566359999999999);
            double cosTh = Math.Cos(_rotation + arm * 1.2566359999999999);
            double r = 0;
            int x1 = centreX;
            int y1 = height / 2;
            int length = 64;
            double growth = (double)radius / length;
            double value = 1.0 / 1024;
            double radiusScale = radius;

            while (length-- > 0)
            {
                // XOR with 128 followed by subtracting 128 turns the unsigned byte into a signed
                // -128..127. It is then scaled by a factor that grows along the arm, so the outer
                // samples swing wider.
                double amplitude = (((data[position] ^ 128) - 128) * value) * radiusScale;
                position++;

                int x2 = centreX + (int)(cosTh * r) - (int)(sinTh * amplitude);
                int y2 = height / 2 + (int)(sinTh * r) + (int)(cosTh * amplitude);

                // A segment is drawn when either end is on screen, so arms leaving the frame still
                // reach the edge.
                if ((x2 >= 0 && x2 < width && y2 >= 0 && y2 < height) || (x1 >= 0 && x1 < width && y1 >= 0 && y1 < height))
                {
                    AvsDraw.Line(framebuffer, x2, y2, x1, y1, width, height, colour, thickness, blend);
                }

                x1 = x2;
                y1 = y2;
                r += growth;
                // Over 64 steps this adds 448/65536 to the starting 64/65536, so the tip swings
                // roughly eight times as much as the centre.
                value += 7.0 / 65536;
            }
        }

        _rotation += 0.01 * _rotationSpeed;
        // A single subtraction is enough only while rotspeed stays below about 628. Faster speeds
        // let the angle drift past one turn.
        if (_rotation >= 6.28318)
        {
            _rotation -= 6.28318;
        }

        return 0;
    }
}
