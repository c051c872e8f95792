namespace Lucent.Layout;

/// <summary>The outcome of a tiling: where each window was placed (keyed as the windows were),
/// plus the keys of any windows that were left out.</summary>
public sealed class TileResult
{
    /// <summary>
    /// Starts empty; keys follow the windows' own keys, so duplicate keys share one entry.
    /// </summary>
    public Dictionary<string, TileRect> Places { get; } = new();
    public List<string> LeftOut { get; } = new();
}
