/*
 * Mirrors one half of the picture onto the other along any mix of four directions. The directions
 * come from the mode bits or, on beats, from a random subset of them. With smoothing on, each
 * direction switched on or off fades in or out over several frames. A per-direction divisor
 * weights a blend of the target and mirrored pixels. Render first retargets the divisors on a mode
 * change, then mirrors left and right halves, then top and bottom halves, then steps the divisors.
 */
namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(26)]
public sealed class Mirror : AvsEffect
{
    private const int TopToBottom = 0x0001;
    private const int BottomToTop = 0x0002;
    private const int LeftToRight = 0x0004;
    private const int RightToLeft = 0x0008;

    private int _enabled = 1;
    private int _mode = TopToBottom;
    private int _onBeat;
    private int _smooth;
    private int _slower = 4;

    private int _beatMode;
    private int _frameCount;
    private int _lastMode;

    // An adaptation is kept for each direction that has one, packed one byte per direction.
    private int _divisors;
    /// <summary>
    /// Byte n of both fields belongs to mode bit n: top to bottom, bottom to top, left to right,
    /// right to left. An increment is 0x01 for a direction fading in and 0xFF for one fading out.
    /// Since sums are taken modulo 16, 0xFF acts as minus one.
    /// </summary>
    private int _increments;

    public Mirror(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _mode = config.ReadInt(_mode);
        _onBeat = config.ReadInt(_onBeat);
        _smooth = config.ReadInt(_smooth);
        _slower = config.ReadInt(_slower);
    }

    public override void Restart()
    {
        _lastMode = 0;
        _divisors = 0;
        _increments = 0;
        _frameCount = 0;
    }

    /// <summary>
    /// Blends a toward b with weight divisor out of 16, using each channel's top four bits. A
    /// channel sum is at most 15 × 16 = 240, so it never carries into the next channel. Example:
    /// red 0xF0 in a, 0 in b and divisor 4 give 15 × 12 = 180, or 0xB4. Divisor 16 gives b's value
    /// with its low four bits dropped.
    /// </summary>
    private static int Adapt(int a, int b, int divisor) =>
        ((((a >> 4) & 0x000F0F0F) * (16 - divisor)) + (((b >> 4) & 0x000F0F0F) * divisor));

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;
        int halfw = width / 2;
        int halfh = height / 2;

        // A beat draws a fresh selection for the frame on screen.
        int mode = _mode;
        if (_onBeat != 0)
        {
            if (context.IsBeat)
            {
                // The draw is masked by the configured mode, so a beat picks some subset of the
                // enabled directions, possibly none.
                _beatMode = Shared.Random.Next(16) & _mode;
            }

            mode = _beatMode;
        }

        // Each direction carries its own adaptation, so a newly chosen axis takes its
        // increment and starting point while the others keep drifting.
        if (mode != _lastMode)
        {
            int changed = mode ^ _lastMode;
            int bit = TopToBottom;
            int shift = 0;
            while (bit < 0x10)
            {
                if ((changed & bit) != 0)
                {
                    // A direction switching off takes increment 0xFF and, if idle, starts at 16, a
                    // full copy, and counts down. One switching on takes 1, starts at 1 and counts
                    // up. A direction still mid-fade keeps its divisor and only turns around.
                    bool falling = (_lastMode & bit) != 0;
                    _increments = (_increments & ~(0xFF << shift)) | ((falling ? 0xFF : 0x01) << shift);
                    if ((_divisors & (0xFF << shift)) == 0)
                    {
                        _divisors = (_divisors & ~(0xFF << shift)) | ((falling ? 0x10 : 0x01) << shift);
                    }
                }

                bit <<= 1;
                shift += 8;
            }

            _lastMode = mode;
        }

        bool blend = _smooth != 0;
        int[] pixels = framebuffer;

        // Left to right copies the left half over the right one, and right to left the reverse.
        if ((mode & LeftToRight) != 0 || (blend && (_divisors & (0xFF << 16)) != 0))
        {
            // A direction is drawn while its bit is in the mode or, with smoothing, while its
            // divisor is still fading. A divisor of 0 means a plain copy.
            int divisor = (_divisors >> 16) & 0xFF;
            bool averaging = blend && divisor != 0;
            context.ForEachRow(y =>
            {
                int read = y * width;
                int write = read + width - 1;
                // Only width / 2 columns are mirrored, so the middle column of an odd width stays
                // as it was.
                for (int x = 0; x < halfw; x++)
                {
                    pixels[write] = averaging ? Adapt(pixels[write], pixels[read], divisor) : pixels[read];
                    read++;
                    write--;
                }
            });
        }

        if ((mode & RightToLeft) != 0 || (blend && (_divisors & unchecked((int)0xFF000000)) != 0))
        {
            int divisor = (_divisors >> 24) & 0xFF;
            bool averaging = blend && divisor != 0;
            context.ForEachRow(y =>
            {
                int read = y * width;
                int write = read + width - 1;
                for (int x = 0; x < halfw; x++)
                {
                    pixels[read] = averaging ? Adapt(pixels[read], pixels[write], divisor) : pixels[write];
                    read++;
                    write--;
                }
            });
        }

        // Top to bottom copies the top half below itself, and bottom to top the reverse.
        if ((mode & TopToBottom) != 0 || (blend && (_divisors & 0xFF) != 0))
        {
            // The horizontal passes run first, so a vertical pass copies rows that already carry
            // the left-right mirroring.
            int divisor = _divisors & 0xFF;
            bool averaging = blend && divisor != 0;
            // Only the first height / 2 rows are visited, and each one writes its mirror row.
            context.ForEachRow(0, halfh, y =>
            {
                int source = y * width;
                int destination = (height - 1 - y) * width;
                if (!averaging)
                {
                    Array.Copy(pixels, source, pixels, destination, width);
                    return;
                }

                for (int x = 0; x < width; x++)
                {
                    pixels[destination + x] = Adapt(pixels[destination + x], pixels[source + x], divisor);
                }
            });
        }

        if ((mode & BottomToTop) != 0 || (blend && (_divisors & 0xFF00) != 0))
        {
            int divisor = (_divisors >> 8) & 0xFF;
            bool averaging = blend && divisor != 0;
            context.ForEachRow(0, halfh, y =>
            {
                int destination = y * width;
                int source = (height - 1 - y) * width;
                if (!averaging)
                {
                    Array.Copy(pixels, source, pixels, destination, width);
                    return;
                }

                for (int x = 0; x < width; x++)
                {
                    pixels[destination + x] = Adapt(pixels[destination + x], pixels[source + x], divisor);
                }
            });
        }

        // The four divisors step once every few frames, wrapping below sixteen and stopping at
        // zero; the adaptation only runs while blending is on.
        if (blend)
        {
            _frameCount++;
            // _slower sets how many frames pass per step. Values below 1 count as 1.
            if (_frameCount % Math.Max(1, _slower) == 0)
            {
                // Example: a fading-in divisor runs 1, 2, …, 15, then 16 % 16 = 0, which stops it
                // and leaves a plain copy. A fading-out one runs 16, then (16 + 255) % 16 = 15,
                // down to 1, then (1 + 255) % 16 = 0.
                int bit = 0xFF;
                for (int shift = 0; shift < 32; shift += 8)
                {
                    if ((_divisors & bit) != 0)
                    {
                        int divisor = ((_divisors >> shift) & 0xFF) + ((_increments >> shift) & 0xFF);
                        _divisors = (_divisors & ~bit) | ((divisor % 16) << shift);
                    }

                    bit <<= 8;
                }
            }
        }

        return 0;
    }
}
