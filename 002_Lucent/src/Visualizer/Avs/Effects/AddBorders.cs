namespace Lucent.Visualizer.Avs.Effects;

/// <summary>Virtual effect: a border of solid colour, a percentage of the picture's size on each side.</summary>
[AvsEffect("Virtual Effect: Addborders")]
public sealed class AddBorders : AvsEffect
{
    private bool _enabled;
    private int _colour;
    private int _size = 1;

    public AddBorders(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt() != 0;
        _colour = config.ReadInt();
        // Sizes outside 1..50 percent are clamped; a missing size reads as 1.
        _size = Math.Clamp(config.ReadInt(1), 1, 50);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (!_enabled) { return 0; }
        int width = context.Width, height = context.Height, colour = _colour & 0xFFFFFF;
        // At least one row and one column of border, even on a small picture where the percentage
        // rounds to zero.
        int top = Math.Min(Math.Max(height * _size / 100, 1), height);
        int side = Math.Min(Math.Max(width * _size / 100, 1), width);

        // Paints over the edges, so the picture inside never changes size.
        context.ForEachRow(y =>
        {
            int row = y * width;
            if (y < top || y >= height - top)
            {
                // Top and bottom bands fill whole rows, so their corners aren't painted twice.
                Array.Fill(framebuffer, colour, row, width);
                return;
            }

            Array.Fill(framebuffer, colour, row, side);
            Array.Fill(framebuffer, colour, row + width - side, side);
        });
        return 0;
    }
}
