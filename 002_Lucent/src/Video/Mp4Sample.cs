/*
 * Immutable value holding one sample's byte range, timing fields, sync flag and description
 * number.
 */
namespace Lucent.Video;

public readonly record struct Mp4Sample(long Offset, long Size, long Dts, uint Duration, int CompositionOffset, bool Sync, uint Description);
