// Port of AVS r_vfx_framerate. A manipulator with no visual output:
// it only remembers the on/off toggle and the frame rate limit.

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Keeps only the toggle and the limit from presets; Render draws nothing and returns 0.
/// </summary>
[AvsEffect("VFX FRAMERATE LIMITER")]
public sealed class FramerateLimiter : AvsEffect
{
    public bool Enabled { get; private set; } = true;
    public int Limit { get; private set; } = 30;

    public FramerateLimiter(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        Enabled = config.ReadInt(1) != 0;
        Limit = config.ReadInt(30);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout) => 0;
}
