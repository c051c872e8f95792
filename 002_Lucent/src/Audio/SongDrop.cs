namespace Lucent.Audio;

/// <summary>A drop and the build leading into it, in song seconds — which
/// don't match the editor's ruler for tempo-changing speeds.</summary>
/// <param name="BuildStart">Where the build-up begins.</param>
/// <param name="At">Where the drop lands.</param>
public readonly record struct SongDrop(double BuildStart, double At);
