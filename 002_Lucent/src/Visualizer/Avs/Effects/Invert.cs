/*
 * Inverts each colour channel of every pixel in place: XOR with 0x00FFFFFF turns each channel
 * value v into 255 - v and leaves the top byte as it was.
 */
namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(37)]
public sealed class Invert : AvsEffect
{
    private int _enabled = 1;

    public Invert(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config) => _enabled = config.ReadInt(_enabled);

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        int width = context.Width;
        context.ForEachRow(y =>
        {
            int offset = y * width;
            for (int end = offset + width; offset < end; offset++)
            {
                framebuffer[offset] ^= 0x00FFFFFF;
            }
        });

        return 0;
    }
}
