namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Scales each pixel's value up (or down, for the three /N modes), or reduces the
/// image to white where it is non-black, or to only its pure white pixels.
/// </summary>
[AvsEffect("Multiplier")]
public sealed class Multiplier : AvsEffect
{
    // Mode values; anything outside 0-7 renders nothing.
    private const int InfiniteRoot = 0;
    private const int Times8 = 1;
    private const int Times4 = 2;
    private const int Times2 = 3;
    private const int Half = 4;
    private const int Quarter = 5;
    private const int Eighth = 6;
    private const int InfiniteSquare = 7;

    private int _mode = Times2;

    public Multiplier(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        // A config shorter than four bytes keeps the default mode.
        _mode = config.Length >= 4 ? config.ReadInt(0) : Times2;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_mode is < 0 or > InfiniteSquare)
        {
            return 0;
        }

        int shift = _mode switch
        {
            Times8 => 3,
            Times4 => 2,
            Times2 => 1,
            Half => 1,
            Quarter => 2,
            Eighth => 3,
            _ => 0,
        };

        // The (255 >> shift) mask re-applied per channel after the right shift
        // keeps bits from spilling into the next channel under the /n modes.
        int darkMask = (255 >> shift) * 0x00_01_01_01;
        int w = context.Width;

        context.ForEachRow(y =>
        {
            int offset = y * w;

            for (int offsetEnd = offset + w; offset < offsetEnd; offset++)
            {
                int sample = framebuffer[offset] & 0xFFFFFF;
                int result;

                switch (_mode)
                {
                    // Any non-black pixel becomes white.
                    case InfiniteRoot:
                        result = (sample != 0) ? 0xFFFFFF : 0;
                        break;

                    // Keep only pixels where all three channels are equal to max.
                    case InfiniteSquare:
                        result = (sample == 0xFFFFFF) ? sample : 0;
                        break;

                    case Times8:
                    case Times4:
                    case Times2:
                        // Saturating multiply, never wrapping.
                        result = Math.Min((sample & 0x0000FF) << shift, 0x0000FF) |
                            Math.Min((sample & 0x00FF00) << shift, 0x00FF00) |
                            Math.Min((sample & 0xFF0000) << shift, 0xFF0000);
                        break;

                    default:
                        result = (sample >> shift) & darkMask;
                        break;
                }

                framebuffer[offset] = result;
            }
        });

        return 0;
    }
}
