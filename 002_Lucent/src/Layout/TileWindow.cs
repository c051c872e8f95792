namespace Lucent.Layout;

/// <summary>
/// A window to be tiled: its key and kind, its minimum and preferred size, whether it keeps that
/// size, and an optional position it is locked at.
/// </summary>
public sealed record TileWindow(string Key, TileKind Kind, double MinWidth, double MinHeight,
        double Width, double Height, bool FixedSize = false, TileRect? LockedAt = null);
