namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Misc: AVSTrans Automation, the preset's own code. Translating AVSTrans code isn't supported; the code is kept, and
/// a note says so when the block asks for translation.
/// </summary>
[AvsEffect("Misc: AVSTrans Automation")]
public sealed class AvsTransAutomation : AvsEffect
{
    /// <summary>The block's AVSTrans code.</summary>
    public string Code { get; private set; } = string.Empty;

    public AvsTransAutomation(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        // Reads as on when the block ends before this setting.
        bool translated = config.ReadInt(1) != 0;
        // Three settings this block keeps are skipped so the code read next lines up.
        config.ReadInt();
        config.ReadInt();
        config.ReadInt();
        // Older blocks can end before the code, which then stays empty.
        Code = config.Remaining > 0 ? config.ReadTerminatedString(int.MaxValue) : string.Empty;

        if (translated)
        {
            Warn("AVSTrans code translation isn't supported, so this preset's code runs as written.");
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout) => 0;
}
