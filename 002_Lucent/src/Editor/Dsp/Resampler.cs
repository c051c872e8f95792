/*
 * Resamples each channel of an AudioBuffer offline by evaluating SincKernel at source position
 * frame × step, where step is the number of source frames per output frame. Channels run one after
 * another in 65536-frame chunks, and each chunk is split into 4096-frame blocks that run in
 * parallel. Cancellation is checked and progress is reported between chunks.
 */
namespace Lucent.Editor.Dsp;

/// <summary>
/// Polyphase sinc resampling.
/// </summary>
public static class Resampler
{
    private const int OperationBlock = 65536;
    private const int DispatchBlock = 4096;

    public static AudioBuffer Resample(
        AudioBuffer input,
        double step,
        int outputSampleRate,
        int? outputFrames = null,
        Action<double>? progress = null,
        CancellationToken cancellation = default)
    {
        // Example: 44100 input frames at step 0.91875 (44.1 kHz to 48 kHz) gives ceil(48000) =
        // 48000 output frames.
        int frames = outputFrames ?? (int)Math.Ceiling(input.Frames / step);
        // One kernel is shared by all blocks, and Sample only reads its table.
        var kernel = new SincKernel(step);
        var channels = new float[input.ChannelCount][];
        double total = (double)input.ChannelCount * frames;
        long finished = 0;

        for (int c = 0; c < input.ChannelCount; c++)
        {
            float[] source = input.Channels[c];
            var result = new float[frames];

            for (int start = 0; start < frames;)
            {
                // Cancellation is only observed between chunks, so up to 65536 frames per channel
                // finish after a request.
                cancellation.ThrowIfCancellationRequested();
                int end = Math.Min(frames, start + OperationBlock);
                // Block indices cover [start, end) and are clipped at both ends. For example,
                // start 65536 and end 131072 give blocks 16 to 31. Each frame belongs to one
                // block, so writes never overlap.
                Parallel.For(start / DispatchBlock, (end + DispatchBlock - 1) / DispatchBlock, block =>
                {
                    int first = Math.Max(start, block * DispatchBlock);
                    int last = Math.Min(end, block * DispatchBlock + DispatchBlock);
                    for (int frame = first; frame < last; frame++)
                        result[frame] = kernel.Sample(source, 0, source.Length, frame * step);
                });

                // This runs on the calling thread after Parallel.For returns, so no interlocking
                // is needed. The fraction spans all channels.
                finished += end - start;
                progress?.Invoke(finished / total);
                start += OperationBlock;
            }

            channels[c] = result;
        }

        return new AudioBuffer(channels, outputSampleRate);
    }
}
