/*
 * Immutable value that pairs an integer index with a double time.
 */
namespace Lucent.Video;

public readonly record struct Mp4CutPoint(int Index, double Time);
