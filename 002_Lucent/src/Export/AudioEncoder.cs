/*
 * Encodes a float sample chain into an MP3, FLAC, WAV or AIFF file at the given path. Encode first
 * narrows the channel count through ChannelLimiter when the format caps it, then resamples if the
 * options ask for another rate, and finally hands the chain to the host's MP3 delegate, WriteFlac
 * or WritePcm. Each writer pulls from the source until Read returns zero, checks cancellation
 * before every block, and reports frames through the shared advance callback.
 */
using NAudio.Wave;
using Lucent.Editor.Dsp;
using System.Threading;

namespace Lucent.Export;

/// <summary>Turns a sample chain into a finished file, quantised to the chosen width.</summary>
public static class AudioEncoder
{
    /// <summary>
    /// Supplied by the host where MP3 export is available; while it is null, MP3 export throws
    /// clearly rather than pretending.
    /// </summary>
    public static Func<ISampleProvider, string, Mp3Quality, Action<long>, CancellationToken, string?>? Mp3Encoder { get; set; }

    /// <param name="expectedFrames">how much this will write, in source frames, for the progress bar</param>
    public static string? Encode(ISampleProvider source, string path, ExportOptions options, long expectedFrames,
                                 Action<double>? progress, CancellationToken cancellation)
    {
        // Counts output frames across all writer calls; advance is the only thing that changes it.
        long written = 0;
        void advance(long frames)
        {
            written += frames;
            // With no expected length the bar gets no intermediate updates, only the final 1, and
            // Math.Min keeps an overshoot from reporting more than complete.
            if (expectedFrames > 0)
            {
                progress?.Invoke(Math.Min(1, written / (double)expectedFrames));
            }
        }

        string? note = null;
        int maxChannels = options.Format switch
        {
            ExportFormat.Mp3 => 2,
            ExportFormat.Flac => 8,
            _ => 32,
        };
        // Limits are 2 for MP3, 8 for FLAC and 32 otherwise, so a 6-channel source going to MP3
        // keeps channels 0 and 1 and returns a note.
        if (source.WaveFormat.Channels > maxChannels)
        {
            note = $"{options.Format.ToString().ToUpperInvariant()} holds at most {maxChannels} channels, " +
                   $"so only the first {maxChannels} were kept.";
            source = new ChannelLimiter(source, maxChannels);
        }

        int rate = options.OutputSampleRate(source.WaveFormat.SampleRate);
        if (rate != source.WaveFormat.SampleRate)
        {
            // Rescales the expected count so progress stays a true fraction after resampling:
            // 960000 frames at 96000 Hz going to 48000 Hz become 480000.
            expectedFrames = (long)(expectedFrames * (double)rate / source.WaveFormat.SampleRate);
            source = new ResamplingSampleProvider(source, rate);
        }

        switch (options.Format)
        {
            case ExportFormat.Mp3:
                // A non-null note from the MP3 delegate replaces the channel note, while a null
                // one keeps it.
                note = (Mp3Encoder
                     ?? throw new NotSupportedException(
                            "MP3 export isn't available on this platform."))(
                        source, path, options.Mp3Quality, advance, cancellation) ?? note;
                break;
            case ExportFormat.Flac:
                WriteFlac(source, path, options, advance, cancellation);
                break;
            default:
                WritePcm(source, path, options, advance, cancellation);
                break;
        }

        // Sent once writing completes, however many frames were counted.
        progress?.Invoke(1);
        return note;
    }

    /// <summary>Caps what reaches an encoder that holds fewer channels than the source.</summary>
    private sealed class ChannelLimiter : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _sourceChannels;
        private float[] _buffer = [];

        public ChannelLimiter(ISampleProvider source, int channels)
        {
            _source = source;
            _sourceChannels = source.WaveFormat.Channels;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Count is in output samples, so it is turned into frames and that many whole source
            // frames are read: asking for 4096 samples at 2 of 6 channels reads 12288 source
            // samples.
            int frames = count / WaveFormat.Channels;
            // The scratch buffer only grows and is reused across reads.
            if (_buffer.Length < frames * _sourceChannels)
            {
                _buffer = new float[frames * _sourceChannels];
            }

            int read = _source.Read(_buffer, 0, frames * _sourceChannels) / _sourceChannels;
            for (int frame = 0; frame < read; frame++)
            {
                // Copies the lowest-numbered channels of each frame and drops the rest.
                for (int channel = 0; channel < WaveFormat.Channels; channel++)
                {
                    buffer[offset + frame * WaveFormat.Channels + channel] =
                        _buffer[frame * _sourceChannels + channel];
                }
            }
            return read * WaveFormat.Channels;
        }
    }

    private static void WriteFlac(ISampleProvider source, string path, ExportOptions options,
                                  Action<long> advance, CancellationToken cancellation)
    {
        var format = source.WaveFormat;
        // Any depth below 24 is written as 16 bits, so 20 becomes 16, and anything at or above 24
        // becomes 24.
        int bits = options.FlacBitDepth >= 24 ? 24 : 16;
        using var output = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        using var encoder = new FlacEncoder(output, format.SampleRate, format.Channels, bits,
                                            options.FlacCompression);
        var quantizer = new PcmQuantizer(bits);
        // Reads in blocks of 16384 frames, and ints matches floats in size so each block is
        // quantised without allocating.
        var floats = new float[16384 * format.Channels];
        var ints = new int[floats.Length];
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            int read = source.Read(floats, 0, floats.Length);
            if (read == 0)
            {
                break;
            }
            quantizer.Quantize(floats.AsSpan(0, read), ints);
            encoder.Write(ints.AsSpan(0, read));
            advance(read / format.Channels);
        }
        // Runs only after the source is drained; a cancellation throws out of the loop first, so
        // only the using disposals run.
        encoder.Finish();
    }

    private static void WritePcm(ISampleProvider source, string path, ExportOptions options,
                                 Action<long> advance, CancellationToken cancellation)
    {
        var format = source.WaveFormat;
        bool aiff = options.Format == ExportFormat.Aiff;
        // AIFF gets no float option here, so a Float32 choice is written as 24-bit integers.
        PcmDepth depth = aiff && options.WavDepth == PcmDepth.Float32 ? PcmDepth.Int24 : options.WavDepth;
        var writeFormat = depth switch
        {
            PcmDepth.Int16 => new WaveFormat(format.SampleRate, 16, format.Channels),
            PcmDepth.Int24 => new WaveFormat(format.SampleRate, 24, format.Channels),
            _ => WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels),
        };

        using var output = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        using Stream target = aiff ? new AiffFileWriter(output, writeFormat) : new WaveFileWriter(output, writeFormat);
        // Float output needs no quantizer because its bytes are copied straight from the float
        // array.
        var quantizer = depth == PcmDepth.Float32 ? null : new PcmQuantizer(writeFormat.BitsPerSample);
        int bytesPerSample = writeFormat.BitsPerSample / 8;
        var floats = new float[16384 * format.Channels];
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            int read = source.Read(floats, 0, floats.Length);
            if (read == 0)
            {
                break;
            }

            var bytes = new byte[read * bytesPerSample];
            if (quantizer is null)
            {
                Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            }
            else
            {
                for (int i = 0; i < read; i++)
                {
                    int sample = quantizer.Quantize(floats[i]);
                    for (int b = 0; b < bytesPerSample; b++)
                    {
                        // Stores each quantised sample lowest byte first: a 24-bit value 0x123456
                        // becomes the bytes 56, 34, 12.
                        bytes[i * bytesPerSample + b] = (byte)(sample >> (8 * b));
                    }
                }
            }
            target.Write(bytes, 0, bytes.Length);
            // read counts interleaved samples, so dividing by the channel count gives the frames
            // that advance expects.
            advance(read / format.Channels);
        }
    }
}
