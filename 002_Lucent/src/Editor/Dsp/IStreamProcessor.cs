namespace Lucent.Editor.Dsp;

/// <summary>
/// A processor that works where the audio is - in the planes a block is assembled
/// in - rather than on the track's own clock.
/// </summary>
public interface IStreamProcessor
{
    /// <summary>
    /// Works on count frames from offset in each plane, one plane per channel, in place.
    /// </summary>
    void Process(float[][] planes, int offset, int count);

    /// <summary>
    /// Starts over from silence, for when audio is heard again after a gap: what a
    /// filter held from before the gap would otherwise ring through it, and a
    /// compressor that never forgot would keep its last gain.
    /// </summary>
    void Reset();

    /// <summary>
    /// How late the output comes out of this processor, in frames. Zero means everything
    /// at a frame leaves it at that frame.
    /// </summary>
    int Latency { get; }

}
