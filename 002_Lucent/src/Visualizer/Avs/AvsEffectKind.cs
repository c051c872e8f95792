namespace Lucent.Visualizer.Avs;

/// <summary>The numbers built-in effects are saved under (their place in the built-in name list of <see cref="AvsEffects"/>).</summary>
public static class AvsEffectKind
{
    public const int Fadeout = 3;
    public const int DynamicShift = 42;
    public const int DynamicMovement = 43;
    public const int FastBrightness = 44;
}

/// <summary>The numbers of the built-in render effects, as <see cref="AvsEffectKind"/> gives those of the others.</summary>
public static class AvsEffectId
{
    public const int OscilloscopeStar = 2;
    public const int Picture = 34;
}
