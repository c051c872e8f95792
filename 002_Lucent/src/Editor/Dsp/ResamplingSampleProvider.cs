/*
 * Resamples a streaming NAudio source on demand. Read maps each output frame to source time
 * outputIndex × step and evaluates SincKernel against a per-channel sliding history. Whenever the
 * kernel's right edge passes the buffered data, Fill drops frames left of the kernel,
 * deinterleaves the next source block and appends it. The stream ends after the source returns
 * nothing and output time passes the total number of source frames read.
 */
using NAudio.Wave;

namespace Lucent.Editor.Dsp;

public sealed class ResamplingSampleProvider : ISampleProvider
{
    private const int HistoryBlock = 16384;
    private const int ReadBlock = 4096;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly double _step;
    private readonly SincKernel _kernel;
    private readonly float[][] _history;
    private readonly float[] _readBuffer;
    private long _historyStart;
    private int _historyLength;
    private long _sourceFrames;
    private bool _sourceEnded;
    private long _outputIndex;

    public ResamplingSampleProvider(ISampleProvider source, int outputSampleRate)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        // Step is source frames per output frame; for example, 44100 to 48000 gives 0.91875.
        _step = (double)source.WaveFormat.SampleRate / outputSampleRate;
        _kernel = new SincKernel(_step);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(outputSampleRate, _channels);
        // The kernel spans 2 × HalfTaps frames. Sizing at 4 × HalfTaps plus HistoryBlock leaves
        // room to append new data after the retained window.
        int capacity = 4 * _kernel.HalfTaps + HistoryBlock;
        _history = Enumerable.Range(0, _channels).Select(_ => new float[capacity]).ToArray();
        _readBuffer = new float[ReadBlock * _channels];
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Counts work in whole frames, so a trailing partial frame in count is never written.
        int wanted = count / _channels;
        int written = 0;

        while (written < wanted)
        {
            double time = _outputIndex * _step;
            // Output stops once time reaches the last source frame read, so the output length
            // follows the source length.
            if (_sourceEnded && time >= _sourceFrames)
                break;

            // The kernel's last tap is floor(time) + HalfTaps, so the history must reach one past
            // it.
            long needed = (long)Math.Floor(time) + _kernel.HalfTaps + 1;
            if (!_sourceEnded && needed > _historyStart + _historyLength)
            {
                // Keeps frames from one before the kernel's first tap, floor(time) − HalfTaps + 1.
                // The loop then rechecks, because one fill may not be enough. After the source
                // ends, missing taps are zero-padded by Sample.
                Fill((long)Math.Floor(time) - _kernel.HalfTaps);
                continue;
            }

            for (int c = 0; c < _channels; c++)
                buffer[offset + written * _channels + c] = _kernel.Sample(_history[c], _historyStart, _historyLength, time);
            written++;
            _outputIndex++;
        }

        return written * _channels;
    }

    private void Fill(long keepFrom)
    {
        // Clamping means a keep point before the history removes nothing, and one past it removes
        // everything. Example: start 1000, length 5000, keepFrom 3000 shifts out 2000 frames.
        int discard = (int)Math.Clamp(keepFrom - _historyStart, 0, _historyLength);
        if (discard > 0)
        {
            foreach (var channel in _history)
                Array.Copy(channel, discard, channel, 0, _historyLength - discard);
            _historyStart += discard;
            _historyLength -= discard;
        }

        // The request is limited both by free history space and by the frames that fit in the read
        // buffer.
        int request = Math.Min(_history[0].Length - _historyLength, _readBuffer.Length / _channels);
        int read = _source.Read(_readBuffer, 0, request * _channels) / _channels;
        // A zero-frame read is taken as the end of the stream, and no further reads are attempted.
        if (read == 0)
        {
            _sourceEnded = true;
            return;
        }

        // Splits the interleaved samples into per-channel history arrays.
        for (int f = 0; f < read; f++)
            for (int c = 0; c < _channels; c++)
                _history[c][_historyLength + f] = _readBuffer[f * _channels + c];
        _historyLength += read;
        _sourceFrames += read;
    }
}
