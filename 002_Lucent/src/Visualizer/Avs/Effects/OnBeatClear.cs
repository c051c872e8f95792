/*
 * Counts beats and, on every chosen one, fills the framebuffer with a colour or averages the
 * colour in. A setting of 0 never clears.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Clears the framebuffer when a beat occurs (and every n beats, if chosen),
/// optionally blending in a chosen colour.
/// </summary>
[AvsEffect(5)]
public sealed class OnBeatClear : AvsEffect
{
    private int _colour = 0xFF_FF_FF;
    private int _blend;
    /// <summary>
    /// Clears on every nth beat; with 3, it clears on the third beat, the sixth, and so on.
    /// </summary>
    private int _everyBeats = 1;
    private int _beatCount;
    private int _otherCount;

    public OnBeatClear(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _colour = config.ReadInt(_colour);
        _blend = config.ReadInt(_blend);
        _everyBeats = config.ReadInt(_everyBeats);
    }

    public override void Restart()
    {
        _beatCount = 0;
        _otherCount = 0;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (context.IsBeat)
        {
            // Counting starts from 0 after Restart, so with 3 the first two beats pass without a
            // clear.
            if (_everyBeats != 0 && ++_beatCount >= _everyBeats)
            {
                _beatCount = 0;
                _otherCount = 0;
                int color = _colour;

                // 0 replaces every pixel; any other value averages each pixel with the colour.
                if (_blend == 0)
                {
                    Array.Fill(framebuffer, color, 0, context.Width * context.Height);
                }
                else
                {
                    int w = context.Width;

                    context.ForEachRow(y =>
                    {
                        int offset = y * w;

                        for (int offsetEnd = offset + w; offset < offsetEnd; offset++)
                        {
                            framebuffer[offset] = AvsBlend.Average(framebuffer[offset], color);
                        }
                    });
                }
            }
        }
        else if (++_otherCount >= _everyBeats)
        {
            _otherCount = 0;
        }

        return 0;
    }
}
