namespace Lucent.Editor;

/// <summary>
/// A point in the song with a name on it - where a verse begins, or a drop.
/// </summary>
public sealed record Marker(int Frame, string Name);
