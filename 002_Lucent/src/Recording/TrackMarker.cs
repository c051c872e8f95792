namespace Lucent.Recording;

/// <summary>
/// A point in a recording, counted in audio frames, where a new track begins.
/// </summary>
public sealed record TrackMarker(long Frame, string Title, bool Automatic = false, SongMatch? Song = null);
