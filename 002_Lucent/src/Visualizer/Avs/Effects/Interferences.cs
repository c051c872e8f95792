/*
 * Builds an interference pattern by summing several shifted, faded copies of the picture, with the
 * shifts spaced evenly on a circle that rotates each frame. A beat can start a flare that swings
 * the rotation step, opacity and distance toward their beat values and back. Render writes the
 * pattern into fbout and advances the rotation and flare state. It then either returns 1 so fbout
 * stands as the result, or blends fbout back into the framebuffer and returns 0.
 */
using System.Runtime.CompilerServices;

namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(41)]
public sealed class Interferences : AvsEffect
{
    private const int MaxPoints = 8;
    private const double Pi = 3.14159;

    private int _enabled = 1;
    private int _points = 2;
    private int _rotation;
    private int _distance = 10;
    private int _alpha = 128;
    private int _rotationStep;
    private int _blend;
    private int _blendAverage;
    private int _beatDistance = 32;
    private int _beatAlpha = 192;
    private int _beatRotationStep = 25;
    private int _rgb = 1;
    private int _onBeat = 1;
    private float _speed = 0.2f;

    // The status starts at its cap, so the first beat can set off a flare.
    private float _status = (float)Pi;

    private readonly int[] _xPoints = new int[MaxPoints];
    private readonly int[] _yPoints = new int[MaxPoints];

    public Interferences(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _points = config.ReadInt(_points);
        _rotation = config.ReadInt(_rotation);
        _distance = config.ReadInt(_distance);
        _alpha = config.ReadInt(_alpha);
        _rotationStep = config.ReadInt(_rotationStep);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _beatDistance = config.ReadInt(_beatDistance);
        _beatAlpha = config.ReadInt(_beatAlpha);
        _beatRotationStep = config.ReadInt(_beatRotationStep);
        _rgb = config.ReadInt(_rgb);
        _onBeat = config.ReadInt(_onBeat);
        _speed = config.ReadFloat(_speed);
        // Loading rearms the flare, so the next beat can start one.
        _status = (float)Pi;
    }

    public override void Restart() => _status = (float)Pi;

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        int points = _points;
        if (_enabled == 0 || points == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;
        // The angle between neighbouring points: with 3 points they are about 2.09 radians apart.
        float step = (float)(2.0 * Pi) / points;

        // A beat restarts the status, and the rotation step, opacity and distance follow a
        // sinusoid from their base values toward their beat values and back.
        if (_onBeat != 0 && context.IsBeat && _status >= Pi)
        {
            // The status only restarts once it has reached the cap, so beats during a flare don't
            // cut it short.
            _status = 0;
        }

        // charge is sin(status): it rises from 0 to 1 at status π/2 and falls back to 0 at π, so
        // with a speed of 0.2 a flare lasts about 16 frames. Example: distance 10, beat distance
        // 32 and charge 0.5 give 10 + 11 = 21.
        float charge = (float)Math.Sin(_status);
        int rotationStep = _rotationStep + (int)((_beatRotationStep - _rotationStep) * charge);
        int alpha = _alpha + (int)((_beatAlpha - _alpha) * charge);
        int distance = _distance + (int)((_beatDistance - _distance) * charge);

        // The pattern is offset against the original picture once per point and the result
        // summed per channel.
        float angle = (_rotation / 255.0f) * (float)Pi * 2.0f;
        // count never exceeds the eight slots of the point arrays.
        int count = Math.Clamp(points, 0, MaxPoints);
        for (int i = 0; i < count; i++)
        {
            // Each point sits at the current distance from the centre at its angle. The output
            // pixel at (x, y) then reads from (x - dx, y - dy).
            _xPoints[i] = (int)(Math.Cos(angle) * distance);
            _yPoints[i] = (int)(Math.Sin(angle) * distance);
            angle += step;
        }

        // The table scales each intensity by the opacity, so the offset pixels contribute partial
        // intensities of the original picture.
        int scaleBase = Math.Clamp(alpha, 0, 255) << 8;
        byte[] table = AvsBlend.Table;
        int[] xPoints = _xPoints;
        int[] yPoints = _yPoints;

        // In split mode, with three or six points, each point contributes a single channel.
        bool split = _rgb != 0 && (points == 3 || points == 6);
        context.ForEachRow(y =>
        {
            // Each point's source row offset is worked out once per row, with -1 marking a row
            // that falls off the picture, so the inner loop only checks the column.
            Span<int> rows = stackalloc int[MaxPoints];
            for (int i = 0; i < count; i++)
            {
                int offset = y - yPoints[i];
                rows[i] = offset >= 0 && offset < height ? offset * width : -1;
            }

            int x = 0;
            int destination = y * width;
            while (x < width)
            {
                int r = 0;
                int g = 0;
                int b = 0;
                for (int i = 0; i < count; i++)
                {
                    int xOffset = x - xPoints[i];
                    // Copies shifted in from outside the picture add nothing, so the edges come
                    // out darker.
                    if (xOffset < 0 || xOffset >= width || rows[i] < 0)
                    {
                        continue;
                    }

                    int source = framebuffer[rows[i] + xOffset];
                    if (split)
                    {
                        // Points 0 and 3 feed the low byte, 1 and 4 the middle byte, and 2 and 5
                        // the high byte, so six points give each channel two copies.
                        switch (i % 3)
                        {
                            case 0:
                                r += table[scaleBase | (source & 0x000000FF)];
                                break;
                            case 1:
                                g += table[scaleBase | ((source & 0x0000FF00) >> 8)];
                                break;
                            default:
                                b += table[scaleBase | ((source & 0x00FF0000) >> 16)];
                                break;
                        }
                    }
                    else
                    {
                        r += table[scaleBase | (source & 0x000000FF)];
                        g += table[scaleBase | ((source & 0x0000FF00) >> 8)];
                        b += table[scaleBase | ((source & 0x00FF0000) >> 16)];
                    }
                }

                // Each channel sum is capped at 255 before packing, because several copies at high
                // opacity can exceed a byte.
                fbout[destination] = Math.Min(r, 255) | (Math.Min(g, 255) << 8) | (Math.Min(b, 255) << 16);
                x++;
                destination++;
            }
        });

        // _rotation counts in 255ths of a turn and is folded back when it passes ±255.
        _rotation += rotationStep;
        if (_rotation > 255)
        {
            _rotation -= 255;
        }

        if (_rotation < -255)
        {
            _rotation += 255;
        }

        // The status climbs by the speed each frame and is held at π. A negative speed would keep
        // lowering it, so below -π it jumps back to the cap.
        _status += _speed;
        _status = Math.Min(_status, (float)Pi);
        if (_status < -Pi)
        {
            _status = (float)Pi;
        }

        // Without a blend mode the pattern replaces the picture through the output buffer.
        if (_blend == 0 && _blendAverage == 0)
        {
            return 1;
        }

        bool average = _blendAverage != 0;
        // This folds the pattern in fbout back into the framebuffer. Averaging wins when both
        // blend flags are set.
        context.ForEachRow(y =>
        {
            int offset = y * width;
            for (int end = offset + width; offset < end; offset++)
            {
                framebuffer[offset] = average
                    ? AvsBlend.Average(framebuffer[offset], fbout[offset])
                    : AvsBlend.Add(framebuffer[offset], fbout[offset]);
            }
        });

        return 0;
    }
}
