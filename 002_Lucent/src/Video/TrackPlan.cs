/*
 * Bundles a sample list with shift, delay and length values; record equality compares the list by
 * reference, not by its contents.
 */
namespace Lucent.Video;

internal sealed record TrackPlan(System.Collections.Generic.List<Mp4Sample> Samples, long Shift, double Delay, double Length);
