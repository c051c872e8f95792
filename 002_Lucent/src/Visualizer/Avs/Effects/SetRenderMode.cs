namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Set render mode. Changes how every subsequent line and dot blends with what is already there, from
/// replacing the pixel outright to the per-dot variations; the mode persists until the next such effect.
/// </summary>
[AvsEffect(40)]
public sealed class SetRenderMode(AvsShared shared) : AvsEffect(shared)
{
    /// <summary>
    /// The default has the enable bit set, giving mode 0x10000.
    /// </summary>
    private int _newMode = unchecked((int)0x80010000);

    public override void Load(AvsConfigReader config)
    {
        _newMode = config.ReadInt(_newMode);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        // The high bit enables the mode; the remaining bits become the blend mode shared by later effects.
        if ((_newMode & unchecked((int)0x80000000)) != 0)
        {
            Shared.LineBlendMode = _newMode & 0x7FFFFFFF;
        }

        return 0;
    }
}
