using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// What each graphics choice in the options means to the visualizer: the pixels it draws, its
/// detail, its glow and how long one visual takes to turn into the next.
/// </summary>
public static class GraphicsOptions
{
    /// <summary>The pixels to draw; 0 draws at the window's own size.</summary>
    public static int Pixels(RenderResolution resolution) => resolution switch
    {
        RenderResolution.FullHd => 1920 * 1080,
        RenderResolution.QuadHd => 2560 * 1440,
        RenderResolution.UltraHd => 3840 * 2160,
        _ => 0,
    };

    public static float Quality(DetailLevel detail) => detail switch
    {
        DetailLevel.Low => 0.5f,
        DetailLevel.High => 1.5f,
        DetailLevel.Ultra => 2f,
        _ => 1f,
    };

    public static float BloomStrength(GlowLevel glow) => glow switch
    {
        GlowLevel.Off => 0f,
        GlowLevel.Soft => 0.5f,
        GlowLevel.Strong => 1.6f,
        _ => 1f,
    };

    public static float Seconds(TransitionSpeed speed) => speed switch
    {
        TransitionSpeed.Quick => 1.5f,
        TransitionSpeed.Slow => 6f,
        _ => 3f,
    };
}
