namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Multiplies lit pixels by random luminosity, either fresh each frame or from a frozen pattern.
/// </summary>
[AvsEffect(24)]
public sealed class Grain : AvsEffect
{
    private int _enabled = 1;
    private int _blend;
    private int _blendAverage;
    private int _amount = 100;
    private int _static;
    private byte[] _pattern = Array.Empty<byte>();
    private int _patternWidth;
    private int _patternHeight;

    public Grain(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _amount = config.ReadInt(_amount);
        _static = config.ReadInt(_static);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;

        // The pattern records every pixel's luminosity together with a threshold, so a frozen grain
        // dims exactly the same pixels on each pass; new noise is drawn when the size changes.
        if (width != _patternWidth || height != _patternHeight)
        {
            // Two bytes per pixel: luminosity in 0..254 and a selection value in 0..99.
            _pattern = new byte[width * height * 2];
            System.Random random = Shared.Random;
            for (int i = 0; i < _pattern.Length; i += 2)
            {
                _pattern[i] = (byte)random.Next(255);
                _pattern[i + 1] = (byte)random.Next(100);
            }

            _patternWidth = width;
            _patternHeight = height;
        }

        // Amount is a percentage mapped onto 0..255; at 100 the threshold is 255, above any
        // selection value.
        int threshold = (_amount * 255) / 100;
        int mode = _blend != 0 ? AvsBlendModes.Add : (_blendAverage != 0 ? AvsBlendModes.Average : 0);
        byte[] pattern = _pattern;
        bool isStatic = _static != 0;
        // One seed per frame, so rows can run in parallel yet draw different noise each frame.
        uint seed = (uint)Shared.Random.Next();

        context.ForEachRow(y =>
        {
            // Every row begins from its own well-mixed state.
            uint state = Mix(seed ^ (uint)(y * 2654435761L));
            int offset = y * width;
            for (int end = offset + width; offset < end; offset++)
            {
                int pixel = framebuffer[offset];
                // Black pixels are skipped entirely, so they stay black in every blend mode.
                if (pixel == 0)
                {
                    continue;
                }

                // A pixel left out of the grain is black, and the blend mode decides whether the
                // grain overwrites the picture or merges with it.
                int noise = 0;
                int luminosity = -1;
                if (isStatic)
                {
                    if (pattern[offset * 2 + 1] < threshold)
                    {
                        luminosity = pattern[offset * 2];
                    }
                }
                else if (NextByte(ref state) < threshold)
                {
                    luminosity = NextByte(ref state);
                }

                if (luminosity >= 0)
                {
                    // Red is widened to long because the shifted red mask times up to 255
                    // overflows int.
                    int value = (int)(((long)(pixel & 0x00FF0000) * luminosity) >> 8);
                    noise |= (value > 0x00FF0000 ? 0x00FF0000 : value) & 0x00FF0000;
                    value = ((pixel & 0x0000FF00) * luminosity) >> 8;
                    noise |= (value > 0x0000FF00 ? 0x0000FF00 : value) & 0x0000FF00;
                    value = ((pixel & 0x000000FF) * luminosity) >> 8;
                    noise |= (value > 0x000000FF ? 0x000000FF : value) & 0x000000FF;
                }

                framebuffer[offset] = mode switch
                {
                    AvsBlendModes.Add => AvsBlend.Add(pixel, noise),
                    AvsBlendModes.Average => AvsBlend.Average(pixel, noise),
                    _ => noise,
                };
            }
        });

        return 0;
    }

    private static uint Mix(uint x)
    {
        x ^= x >> 16;
        x *= 0x7FEB352Du;
        x ^= x >> 15;
        x *= 0x846CA68Bu;
        x ^= x >> 16;
        // Zero would lock the xorshift generator at zero forever, so it is replaced by a nonzero
        // constant.
        return x == 0 ? 0x6D2B79F5u : x;
    }

    private static int NextByte(ref uint state)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;

        // Shifting in unsigned form keeps a set sign bit from spreading its ones into the result.
        return (int)(state >> 24);
    }
}
