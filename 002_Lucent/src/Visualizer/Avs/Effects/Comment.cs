namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
///     Effect 21 — Comment. Displays nothing and has no editor. One instance becomes a
///     watermark overlaid on the finished frame (<see cref="AvsPreset.Watermark" />).
/// </summary>
[AvsEffect(21)]
public sealed class Comment : AvsEffect
{
    public Comment(AvsShared shared) : base(shared)
    {
    }

    public string Text { get; private set; } = string.Empty;

    public override void Load(AvsConfigReader config)
    {
        // Only the text is kept; rendering never changes the frame and always returns 0.
        Text = config.ReadString();
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        return 0;
    }
}
