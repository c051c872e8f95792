/*
 * Moves a point toward a random target picked on each beat, using a damped spring, and draws it
 * straight into the framebuffer as a filled disc, or as a dot when small. Position, velocity and
 * target are in units of maxDistance, centred on the frame, and persist across frames until
 * Restart. The drawn size jumps to the beat size on a beat, then halves its distance back to the
 * base size every frame.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// A point of colour which drifts around the screen, heading for a new target when a beat occurs.
/// </summary>
[AvsEffect(8)]
public sealed class MovingParticle : AvsEffect
{
    /// <summary>
    /// Index 0 is x and index 1 is y, in all three vectors.
    /// </summary>
    private readonly double[] _target = new double[2];
    private readonly double[] _velocity = new double[2];
    private readonly double[] _position = new double[2];
    /// <summary>
    /// Bit 0 turns drawing on; bit 1 enables the beat size.
    /// </summary>
    private int _enabled = 1;
    private int _colour = 0xFF_FF_FF;
    private int _maxDistance = 16;
    private int _size = 8;
    private int _beatSize = 8;
    private int _blend = 1;
    /// <summary>
    /// Size for the next frame, decaying toward _size.
    /// </summary>
    private int _currentSize = 8;

    public MovingParticle(AvsShared shared)
        : base(shared)
    {
        Restart();
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _colour = config.ReadInt(_colour);
        _maxDistance = config.ReadInt(_maxDistance);
        _size = config.ReadInt(_size);
        _beatSize = config.ReadInt(_beatSize);
        _blend = config.ReadInt(_blend);
        _currentSize = _size;
    }

    public override void Restart()
    {
        _target[0] = _target[1] = 0;
        _velocity[0] = -0.01551;
        _velocity[1] = 0;
        _position[0] = -0.6;
        _position[1] = 0.3;
        _currentSize = _size;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if ((_enabled & 1) == 0)
        {
            return 0;
        }

        int w = context.Width;
        int h = context.Height;

        // Half height or three eighths width, whichever is smaller; the max
        // distance setting is out of 32.
        int maxDistance = Math.Min(h / 2, (w * 3) / 8);

        // Beat targets are from -16/48 to +16/48.
        if (context.IsBeat)
        {
            // Next(33) gives 0 to 32, so there are 33 evenly spaced targets on each axis.
            _target[0] = (Shared.Random.Next(33) - 16) / 48.0f;
            _target[1] = (Shared.Random.Next(33) - 16) / 48.0f;
        }

        // Spring 'acceleration' toward the target, constant friction, and so on.
        _velocity[0] -= 0.004 * (_position[0] - _target[0]);
        _velocity[1] -= 0.004 * (_position[1] - _target[1]);

        _position[0] += _velocity[0];
        _position[1] += _velocity[1];

        _velocity[0] *= 0.991;
        _velocity[1] *= 0.991;

        // With w = 640 and h = 480, maxDistance is 240; with a setting of 16 and an x position of
        // 0.3, the point sits 36 pixels right of the centre.
        int xpos = (int)(_position[0] * maxDistance * (_maxDistance / 32.0)) + w / 2;
        int ypos = (int)(_position[1] * maxDistance * (_maxDistance / 32.0)) + h / 2;

        if (context.IsBeat && (_enabled & 0x2) != 0)
        {
            _currentSize = _beatSize;
        }

        int size = _currentSize;
        // This frame draws with the old value. With a base of 8 after a beat size of 24, the sizes
        // run 24, 16, 12, 10, 9, 8.
        _currentSize = (_currentSize + _size) / 2;

        // 0 replaces, the average setting averages, the effect-blend setting takes the shared line
        // mode, and every other value adds.
        int blend = _blend switch
        {
            0 => LineBlendModes.Replace,
            AvsBlendModes.Average => LineBlendModes.Avg,
            AvsBlendModes.UseEffectBlendMode => Shared.LineBlendMode,
            _ => LineBlendModes.Add,
        };

        // Gives a dot.
        if (size <= 1)
        {
            AvsDraw.Dot(framebuffer, xpos, ypos, w, h, _colour, RenderHelpers.DotSize(context), blend);
            return 0;
        }

        if (size > 128)
        {
            size = 128;
        }

        // The 128 cap applies before scaling by DotScale, and the result is never below 1.
        size = Math.Max(1, (int)(size * context.DotScale));

        // Squared radius of the circle.
        double radius = (size * size) / 4.0;

        // Drawn from centre upwards (move circle up by diameter/2).
        ypos -= size / 2;

        for (int y = 0; y < size; y++)
        {
            if (ypos + y < 0 || ypos + y >= h)
            {
                continue;
            }

            // Half width of this line.
            double distance = y - (size * 0.5);
            // The +0.99 rounds the half-width up, and the minimum of 1 keeps the top and bottom
            // rows from vanishing.
            int length = (int)(Math.Sqrt(radius - (distance * distance)) + 0.99);

            if (length < 1)
            {
                length = 1;
            }

            // right is exclusive, so each row covers left to right-1, clipped to the frame.
            int right = Math.Min(xpos + length, w);
            int left = Math.Max(xpos - length, 0);

            int row = (ypos + y) * w;

            for (int x = left; x < right; x++)
            {
                framebuffer[row + x] = AvsBlend.Line(framebuffer[row + x], _colour, blend);
            }
        }

        return 0;
    }
}
