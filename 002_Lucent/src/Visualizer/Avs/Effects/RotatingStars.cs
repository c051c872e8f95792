/*
 * Draws two pentagrams each frame, their centres orbiting a quarter of the frame from the middle
 * on opposite sides, each sized by an audio peak. The shared _rotation drives both the orbit and
 * the stars' orientation and grows by 0.1 radians per frame.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>Rotating stars. Two five-pointed stars turning in opposite directions at the heart of the frame.</summary>
[AvsEffect(13)]
public sealed class RotatingStars : AvsEffect
{
    private readonly int[] _colours = new int[16];
    private int _colourCount = 1;
    private int _colourPosition;
    private double _rotation;

    public RotatingStars(AvsShared shared) : base(shared)
    {
        _colours[0] = 0xFFFFFF;
    }

    public override void Load(AvsConfigReader config)
    {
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
        var audio = context.Audio;
        int colour = RenderHelpers.CycleColour(_colours, _colourCount, ref _colourPosition);
        int blend = Shared.LineBlendMode;
        int thickness = RenderHelpers.LineWidth(context);
        int reverseOffsetX = (int)(Math.Cos(_rotation) * width / 4.0);
        int reverseOffsetY = (int)(Math.Sin(_rotation) * height / 4.0);

        for (int star = 0; star < 2; star++)
        {
            double angle = -_rotation;
            int strength = 0;
            int offsetX = reverseOffsetX;
            int offsetY = reverseOffsetY;

            // Strength is the largest value among indices 3 to 13 that beats both of its
            // neighbours by more than 4; with no such peak it stays 0.
            for (int i = 3; i < 14; i++)
            {
                int value = audio.Signed(0, star, i);
                if (value > strength &&
                    value > audio.Signed(0, star, i + 1) + 4 &&
                    value > audio.Signed(0, star, i - 1) + 4)
                {
                    strength = value;
                }
            }

            // The second star sits mirrored through the centre of the frame.
            if (star == 1)
            {
                offsetX = -offsetX;
                offsetY = -offsetY;
            }

            // Strength 0 gives a radius of width / 8 × 9 / 88, about 1.3 percent of the width;
            // strength 79 gives the full eighth.
            double x = width / 8.0 * (strength + 9) / 88.0;
            double y = height / 8.0 * (strength + 9) / 88.0;
            int x1 = width / 2 + offsetX + (int)(Math.Cos(angle) * x);
            int y1 = height / 2 + offsetY + (int)(Math.Sin(angle) * y);
            // Steps of 2.51327, about 4π/5, skip a vertex each time, so five lines trace a
            // pentagram back to its start.
            angle += 2.51327;

            for (int i = 0; i < 5; i++)
            {
                int x2 = (int)(Math.Cos(angle) * x + (width / 2) + offsetX);
                int y2 = (int)(Math.Sin(angle) * y + (height / 2) + offsetY);
                angle += 2.51327;
                AvsDraw.Line(framebuffer, x1, y1, x2, y2, width, height, colour, thickness, blend);
                x1 = x2;
                y1 = y2;
            }
        }

        _rotation += 0.1;
        return 0;
    }
}
