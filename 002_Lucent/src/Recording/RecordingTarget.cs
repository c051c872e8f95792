namespace Lucent.Recording;

/// <summary>
/// Where and how a take is written.
/// </summary>
public sealed record RecordingTarget(string Path, string Title, string DryPath, bool CueSheet);
