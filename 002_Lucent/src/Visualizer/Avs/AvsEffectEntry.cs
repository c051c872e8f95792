namespace Lucent.Visualizer.Avs;

/// <summary>A <c>creg</c> entry: an id plus the slice of raw data left after it.</summary>
public readonly record struct AvsEffectEntry(int Id, string Ape, AvsConfigReader Config);
