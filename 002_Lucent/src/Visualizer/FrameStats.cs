namespace Lucent.Visualizer;

/// <summary>
/// What the current preset is actually delivering: how fast it is rendering,
/// at what size, and whether in HDR.
/// </summary>
public readonly record struct FrameStats(double FramesPerSecond, int Width, int Height, bool Hdr);
