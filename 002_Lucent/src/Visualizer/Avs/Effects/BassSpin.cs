/*
 * Draws two spinning bass pinwheels, one per enabled channel. Each frame, Render turns the low
 * spectrum into a level, uses the level to set the spin speed and radius, and then draws from the
 * centre to two opposite tips. In mode 0 it draws spokes and joins each tip to where it was last
 * frame. In mode 1 it fills the triangle swept between the old and new tip. The angle, speed,
 * previous tips and previous sum persist between frames, so each frame's shape depends on the last
 * one.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>Audio: the low-bass pinwheels, in the mode asked for.</summary>
[AvsEffect(7)]
public sealed class BassSpin : AvsEffect
{
    private int _enabled = 3;     // bit n set -> channel n spins
    private int _mode = 1;        // 0 = lines, 1 = solid rotating triangles

    private int _lastLevel;
    private readonly int[] _colours = [0xFFFFFF, 0xFFFFFF];
    /// <summary>
    /// A tip of (0,0) counts as "no earlier tip", so the first frame draws no trail or triangle; a
    /// tip that really lands at the origin is treated the same way.
    /// </summary>
    private readonly int[,] _lastX = new int[2, 2];   // [spoke, channel]
    private readonly int[,] _lastY = new int[2, 2];
    /// <summary>
    /// The two angles start about half a turn apart, and with the opposite directions below the
    /// channels spin against each other.
    /// </summary>
    private readonly double[] _angle = [3.14159, 0.0];
    private readonly double[] _speed = new double[2];
    private readonly double[] _direction = [-1.0, 1.0];
    private readonly int[] _points = new int[6];

    public BassSpin(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        // Each read falls back to the field's current value, so a short config keeps the defaults
        // for whatever is missing.
        _enabled = config.ReadInt(_enabled);
        _colours[0] = config.ReadInt(_colours[0]);
        _colours[1] = config.ReadInt(_colours[1]);
        _mode = config.ReadInt(_mode);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        int width = context.Width, height = context.Height, blend = Shared.LineBlendMode;
        int thickness = RenderHelpers.LineWidth(context);

        for (int channel = 0; channel < 2; channel++)
        {
            if ((_enabled & (1 << channel)) == 0) { continue; }

            // At 640x480 the radius is min(240, 240) = 240, so the centres are at x = 200 and x =
            // 440.
            int radius = Math.Min(height / 2, width * 3 / 8);
            double radiusD = radius;
            int centerX = channel == 0 ? width / 2 - radius / 2 : width / 2 + radius / 2;
            int colour = _colours[channel];

            // Sum the lower spectrum to estimate the level
            int sum = 0;
            for (int i = 0; i < 44; i++) { sum += context.Audio.Spectrum(channel, i); }

            // The sum is divided by the previous sum plus 7680: a sum of 7680 after a previous
            // 7680 gives 7680*512/15360 = 256, which is clamped to 255. _lastLevel is shared by
            // both channels, so channel 1 is measured against channel 0's sum from the same frame.
            int level = (int)((long)sum * 512 / (_lastLevel + 7680));
            _lastLevel = sum;
            if (level > 255) { level = 255; }

            // Levels at or below 116 give the floor speed 12/96 = 0.125, and level 200 gives 1.
            // The new speed is 70% of this value and 30% of the old speed, and a speed of 1 turns
            // the pinwheel by 2π/12, about 30°, each frame.
            _speed[channel] = 0.7 * (Math.Max(level - 104, 12) / 96.0) + 0.3 * _speed[channel];
            _angle[channel] += 2 * 3.14159 / 12 * _speed[channel] * _direction[channel];
            // The radius is scaled by level/256, so a quiet channel draws a small pinwheel.
            radiusD *= level * 1.0 / 256;

            int sin = (int)(Math.Sin(_angle[channel]) * radiusD);
            int cos = (int)(Math.Cos(_angle[channel]) * radiusD);

            if (_mode == 0)
            {
                // Two opposite spokes, each tip joined to where it was last frame
                if (_lastX[0, channel] != 0 || _lastY[0, channel] != 0)
                {
                    AvsDraw.Line(framebuffer, _lastX[0, channel], _lastY[0, channel], cos + centerX, sin + height / 2, width, height, colour, thickness, blend);
                }
                _lastX[0, channel] = cos + centerX;
                _lastY[0, channel] = sin + height / 2;
                AvsDraw.Line(framebuffer, centerX, height / 2, centerX + cos, height / 2 + sin, width, height, colour, thickness, blend);

                if (_lastX[1, channel] != 0 || _lastY[1, channel] != 0)
                {
                    AvsDraw.Line(framebuffer, _lastX[1, channel], _lastY[1, channel], centerX - cos, height / 2 - sin, width, height, colour, thickness, blend);
                }
                _lastX[1, channel] = centerX - cos;
                _lastY[1, channel] = height / 2 - sin;
                AvsDraw.Line(framebuffer, centerX, height / 2, centerX - cos, height / 2 - sin, width, height, colour, thickness, blend);
            }
            else if (_mode == 1)
            {
                if (_lastX[0, channel] != 0 || _lastY[0, channel] != 0)
                {
                    // The triangle joins the centre, last frame's tip and this frame's tip,
                    // filling the area the spoke swept.
                    SetPoints(centerX, height / 2, _lastX[0, channel], _lastY[0, channel], cos + centerX, sin + height / 2);
                    Triangle(framebuffer, _points, width, height, colour, blend);
                }
                _lastX[0, channel] = cos + centerX;
                _lastY[0, channel] = sin + height / 2;

                if (_lastX[1, channel] != 0 || _lastY[1, channel] != 0)
                {
                    SetPoints(centerX, height / 2, _lastX[1, channel], _lastY[1, channel], centerX - cos, height / 2 - sin);
                    Triangle(framebuffer, _points, width, height, colour, blend);
                }
                _lastX[1, channel] = centerX - cos;
                _lastY[1, channel] = height / 2 - sin;
            }
        }

        // Zero means the buffers aren't swapped; everything is drawn into framebuffer.
        return 0;
    }

    private void SetPoints(int x1, int y1, int x2, int y2, int x3, int y3)
    {
        _points[0] = x1; _points[1] = y1;
        _points[2] = x2; _points[3] = y2;
        _points[4] = x3; _points[5] = y3;
    }

    /// <summary>Solid triangle, edge-stepped the way AVS's scanline fill draws it.</summary>
    private static void Triangle(int[] fb, int[] points, int width, int height, int colour, int blend)
    {
        // Sort the vertices by y
        for (int pass = 0; pass < 2; pass++)
        {
            // Two passes of this compare-and-swap fully sort the three vertices from top to
            // bottom.
            if (points[1] > points[3])
            {
                (points[2], points[0]) = (points[0], points[2]);
                (points[3], points[1]) = (points[1], points[3]);
            }
            if (points[3] > points[5])
            {
                (points[4], points[2]) = (points[2], points[4]);
                (points[5], points[3]) = (points[3], points[5]);
            }
        }

        // The x positions are 16.16 fixed point. xa follows the top-to-middle edge and xb the
        // top-to-bottom edge, and a flat edge gets a zero slope instead of a division by zero.
        int xa = points[0] << 16, xb = points[0] << 16;
        int dxa = points[1] < points[3] ? ((points[2] - points[0]) << 16) / (points[3] - points[1]) : 0;
        int dxb = points[1] < points[5] ? ((points[4] - points[0]) << 16) / (points[5] - points[1]) : 0;
        // Rows below the buffer are cut off. Rows above it are still stepped through, so the edges
        // advance correctly.
        int bottom = Math.Min(points[5], height);

        for (int y = points[1]; y < bottom; y++)
        {
            // From the middle vertex on, xa follows the middle-to-bottom edge. Because y is below
            // points[5] here, that divisor is positive.
            if (y == points[3])
            {
                if (y == points[5]) { return; }
                xa = points[2] << 16;
                dxa = ((points[4] - points[2]) << 16) / (points[5] - points[3]);
            }
            if (y >= 0)
            {
                // Walk the scanline's span, clipped to the buffer's width.
                int left = (Math.Min(xa, xb) - 0x8000) >> 16;
                int span = ((Math.Max(xa, xb) + 0x8000) >> 16) - left;
                if (span < 0) { span = -span; }
                // A zero-width span still paints one pixel, so thin slivers don't vanish.
                if (span == 0) { span = 1; }

                int start = Math.Max(left, 0);
                int end = Math.Min(left + span, width);
                for (int offset = y * width + start, last = y * width + end; offset < last; offset++)
                {
                    // Each pixel is combined with the frame's shared line blend mode, the same
                    // mode the spoke lines use.
                    fb[offset] = AvsBlend.Line(fb[offset], colour, blend);
                }
            }

            xa += dxa;
            xb += dxb;
        }
    }
}
