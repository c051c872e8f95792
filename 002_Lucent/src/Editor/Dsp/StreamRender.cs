namespace Lucent.Editor.Dsp;

/// <summary>
/// Runs a stream processor offline over a whole buffer, block by block as playback would, and
/// gives back the result lined up with the input: the processor's latency is fed with silence
/// at the end and cut from the front.
/// </summary>
public static class StreamRender
{
    private const int Block = 4096;

    public static AudioBuffer Run(AudioBuffer input, IStreamProcessor processor,
        Action<double>? progress = null, CancellationToken cancellation = default)
    {
        processor.Reset();
        var channels = input.ChannelCount;
        var frames = input.Frames;
        var latency = Math.Max(0, processor.Latency);
        var output = new float[channels][];
        for (var c = 0; c < channels; c++) output[c] = new float[frames];
        var planes = new float[channels][];
        for (var c = 0; c < channels; c++) planes[c] = new float[Block];

        var total = frames + latency;
        for (var at = 0; at < total; at += Block)
        {
            cancellation.ThrowIfCancellationRequested();
            var count = Math.Min(Block, total - at);
            for (var c = 0; c < channels; c++)
            {
                var source = input.Channels[c];
                var inside = Math.Clamp(frames - at, 0, count);
                Array.Copy(source, at, planes[c], 0, inside);
                Array.Clear(planes[c], inside, count - inside);
            }
            processor.Process(planes, 0, count);
            for (var c = 0; c < channels; c++)
                for (var i = 0; i < count; i++)
                {
                    var to = at + i - latency;
                    if (to >= 0 && to < frames) output[c][to] = planes[c][i];
                }
            progress?.Invoke((double)Math.Min(total, at + count) / total);
        }
        return new AudioBuffer(output, input.SampleRate);
    }
}
