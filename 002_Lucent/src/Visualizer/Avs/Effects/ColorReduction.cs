/*
 * Reduces colour depth by ANDing every pixel with a mask that keeps only the top bits of each
 * channel.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
///     Effect 19 — Color Reduction. Masks each channel down to a number of levels.
/// </summary>
[AvsEffect("Color Reduction")]
public sealed class ColorReduction : AvsEffect
{
    /// <summary>
    /// The level count is an int at offset 260, so the block needs at least 264 bytes.
    /// </summary>
    private const int SettingsSize = 260 + sizeof(int);
    private int _levels = 7;

    public ColorReduction(AvsShared shared) : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        if (config.Length >= SettingsSize)
        {
            config.Position = 260;
            _levels = config.ReadInt();
        }
        else
        {
            // A shorter block keeps the default level count.
            _levels = 7;
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        var levels = _levels;
        // Levels 0..8 keep that many high bits per channel: 7 gives 0xFF << 1 masked to 0xFE, and
        // 0 gives 0. Values outside the range also give 0, which clears the frame to black.
        var channel = levels is >= 0 and <= 8 ? 0xFF << (8 - _levels) & 0xFF : 0;
        // At 8 levels the mask keeps everything, so the pass is skipped.
        if (channel == 0xFF)
            return 0;
        // The mask has no bits above 23, so the top byte of each pixel is cleared too.
        var mask = channel | (channel << 8) | (channel << 16);

        var width = context.Width;
        context.ForEachRow(y =>
        {
            var i = y * width;
            var end = i + width;
            for (; i < end; i++)
                framebuffer[i] &= mask;
        });
        return 0;
    }
}
