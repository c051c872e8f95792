namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Virtual effect: the AVI effect. Video files can't play in Lucent, so the block draws nothing and, when it is
/// switched on, leaves a note saying so.
/// </summary>
[AvsEffect(32)]
public sealed class Avi : AvsEffect
{
    public string FileName { get; private set; } = string.Empty;

    public Avi(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        bool enabled = config.ReadInt(1) != 0;
        // Two settings this block keeps are skipped so the file name read next lines up.
        config.ReadInt(0);
        config.ReadInt(0);
        // Older blocks can end before the file name, which then stays empty.
        FileName = config.Remaining > 0 ? config.ReadTerminatedString(255) : string.Empty;

        if (enabled)
        {
            Warn(FileName.Length > 0
                ? $"Video files (\"{FileName}\") can't play in Lucent, so the AVI effect is left blank."
                : "Video files can't play in Lucent, so the AVI effect is left blank.");
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout) => 0;
}
