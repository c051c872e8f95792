/*
 * Draws one closed loop around a point, with its radius at each of 80 steps taken from a 576-byte
 * snapshot of one audio channel. Render reads the channel, picks a centre from the effect bits,
 * then joins successive points with lines in the shared blend mode and line width.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>Ring. One trace drawn around a circle, radius following the audio.</summary>
[AvsEffect(14)]
public sealed class Ring : AvsEffect
{
    private readonly int[] _colours = new int[16];
    private readonly byte[] _data = new byte[576];
    private int _source;
    private int _colourPosition;
    private int _effect = 40;
    private int _colourCount = 1;
    private int _size = 8;

    public Ring(AvsShared shared) : base(shared)
    {
        _colours[0] = 0xFFFFFF;
    }

    public override void Load(AvsConfigReader config)
    {
        _effect = config.ReadInt(_effect);
        _colourCount = RenderHelpers.ReadColours(config, _colours, _colourCount, 1);
        _size = config.ReadInt(_size);
        _source = config.ReadInt(_source);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_colourCount == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;
        int colour = RenderHelpers.CycleColour(_colours, _colourCount, ref _colourPosition);
        RenderHelpers.ReadChannel(context.Audio, _source == 0 ? 1 : 0, (_effect >> 2) & 3, _data);
        byte[] data = _data;
        // Bits 4 and up place the centre: 2 puts it in the middle, 0 at the left quarter, and any
        // other value three quarters across.
        int position = _effect >> 4;
        int blend = Shared.LineBlendMode;
        int thickness = RenderHelpers.LineWidth(context);
        // Size 8 gives 0.25, so the ring reaches at most a quarter of the frame's smaller side.
        double radius = _size / 32.0;
        double maximumRadius = Math.Min(height * radius, width * radius);
        int centreX = position == 2 ? width / 2 : position == 0 ? width / 4 : (width / 2) + (width / 4);
        int centreY = height / 2;

        double rotation = 0.0;
        double level = Level(data, 0);
        int lastX = (int)(centreX + (Math.Cos(rotation) * maximumRadius * level));
        int lastY = (int)(centreY + (Math.Sin(rotation) * maximumRadius * level));

        for (int q = 1; q <= 80; q++)
        {
            // 80 steps of about π/40 make one full turn; the indices mirror after 40, so the last
            // point reads data[0] again and the loop closes.
            rotation -= 0.07853975;
            level = Level(data, q > 40 ? 80 - q : q);
            int x = (int)(centreX + (Math.Cos(rotation) * maximumRadius * level));
            int y = (int)(centreY + (Math.Sin(rotation) * maximumRadius * level));
            // A segment is skipped only when both of its ends lie off the frame.
            if ((x >= 0 && x < width && y >= 0 && y < height) ||
                (lastX >= 0 && lastX < width && lastY >= 0 && lastY < height))
            {
                AvsDraw.Line(framebuffer, x, y, lastX, lastY, width, height, colour, thickness, blend);
            }

            lastX = x;
            lastY = y;
        }
        return 0;
    }

    /// <summary>
    /// Maps a byte to between 0.1 and 1.0 of the maximum radius; with source 0 the top bit is
    /// flipped, otherwise two neighbouring bytes are averaged.
    /// </summary>
    private double Level(byte[] data, int q)
    {
        return _source == 0
            ? 0.1 + ((((data[q] ^ 128) / 255.0) * 0.9))
            : 0.1 + ((((data[q * 2] / 2) + (data[(q * 2) + 1] / 2)) / 255.0) * 0.9);
    }
}
