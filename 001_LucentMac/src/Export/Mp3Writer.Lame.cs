using System.Runtime.InteropServices;
using Lucent.Export;
using NAudio.Wave;

namespace Lucent.Mac.Export;

public static partial class Mp3Writer
{
    /// <summary>
    /// LAME's C interface, bound by hand from the loaded library: the encoder is set up for the
    /// source's rate and channels and the quality asked for, fed the samples as floats, flushed,
    /// and its VBR header frame written back over the first frame of the file.
    /// </summary>
    private sealed unsafe partial class Lame
    {
        /// <summary>Samples per channel handed to the encoder at a time.</summary>
        private const int ChunkFrames = 8192;

        /// <summary>
        /// Each field is a pointer into the loaded LAME library, filled once by the constructor and
        /// called directly with no marshalling layer, so every signature must match LAME's C
        /// prototype exactly.
        /// </summary>
        private readonly delegate* unmanaged<IntPtr> _init;
        private readonly delegate* unmanaged<IntPtr, int, int> _setInSampleRate;
        private readonly delegate* unmanaged<IntPtr, int, int> _setNumChannels;
        private readonly delegate* unmanaged<IntPtr, int, int> _setBitrate;
        private readonly delegate* unmanaged<IntPtr, int, int> _setVbr;
        private readonly delegate* unmanaged<IntPtr, int, int> _setPreset;
        private readonly delegate* unmanaged<IntPtr, int> _initParams;
        private readonly delegate* unmanaged<IntPtr, float*, float*, int, byte*, int, int> _encode;
        private readonly delegate* unmanaged<IntPtr, byte*, int, int> _flush;
        private readonly delegate* unmanaged<IntPtr, byte*, nuint, nuint> _lameTagFrame;
        private readonly delegate* unmanaged<IntPtr, int> _close;

        /// <summary>
        /// Every export is resolved here, so a library that lacks any one symbol fails when the
        /// object is built rather than partway through writing a file.
        /// </summary>
        private Lame(IntPtr library)
        {
            // GetExport throws EntryPointNotFoundException for a symbol the library lacks.
            _init = (delegate* unmanaged<IntPtr>)NativeLibrary.GetExport(library, "lame_init");
            _setInSampleRate = (delegate* unmanaged<IntPtr, int, int>)NativeLibrary.GetExport(library, "lame_set_in_samplerate");
            _setNumChannels = (delegate* unmanaged<IntPtr, int, int>)NativeLibrary.GetExport(library, "lame_set_num_channels");
            _setBitrate = (delegate* unmanaged<IntPtr, int, int>)NativeLibrary.GetExport(library, "lame_set_brate");
            _setVbr = (delegate* unmanaged<IntPtr, int, int>)NativeLibrary.GetExport(library, "lame_set_VBR");
            _setPreset = (delegate* unmanaged<IntPtr, int, int>)NativeLibrary.GetExport(library, "lame_set_preset");
            _initParams = (delegate* unmanaged<IntPtr, int>)NativeLibrary.GetExport(library, "lame_init_params");
            _encode = (delegate* unmanaged<IntPtr, float*, float*, int, byte*, int, int>)NativeLibrary.GetExport(library, "lame_encode_buffer_ieee_float");
            _flush = (delegate* unmanaged<IntPtr, byte*, int, int>)NativeLibrary.GetExport(library, "lame_encode_flush");
            _lameTagFrame = (delegate* unmanaged<IntPtr, byte*, nuint, nuint>)NativeLibrary.GetExport(library, "lame_get_lametag_frame");
            _close = (delegate* unmanaged<IntPtr, int>)NativeLibrary.GetExport(library, "lame_close");
        }

        public void Encode(ISampleProvider source, string path, Mp3Quality quality,
            Action<long>? framesWritten, CancellationToken cancellation)
        {
            int channels = source.WaveFormat.Channels;
            // Any count other than one or two is refused before an encoder handle exists, so
            // nothing needs closing.
            if (channels is < 1 or > 2)
                throw new IOException($"MP3 holds one or two channels, not {channels}.");

            IntPtr encoder = _init();
            if (encoder == IntPtr.Zero)
                throw new IOException("The MP3 encoder couldn't start.");
            // From here on the handle is owned by this method; the finally releases it on success,
            // failure or cancellation alike.
            try
            {
                Check(_setInSampleRate(encoder, source.WaveFormat.SampleRate));
                Check(_setNumChannels(encoder, channels));
                // A non-null bitrate means constant bitrate with VBR off; otherwise VBR is used,
                // with the V0 preset for VbrV0 and V2 for any other quality.
                if (ConstantBitrate(quality) is { } bitrate)
                {
                    Check(_setVbr(encoder, VbrOff));
                    Check(_setBitrate(encoder, bitrate));
                }
                else
                {
                    Check(_setVbr(encoder, VbrDefault));
                    Check(_setPreset(encoder, quality == Mp3Quality.VbrV0 ? PresetV0 : PresetV2));
                }
                // LAME only applies the settings above when this is called, and it has to come
                // after all of them and before the first encode call.
                Check(_initParams(encoder));

                // The interleaved buffer holds ChunkFrames frames, so stereo reads up to 16384
                // floats at a time.
                var samples = new float[ChunkFrames * channels];
                var left = new float[ChunkFrames];
                var right = new float[ChunkFrames];
                // LAME's own bound for one call's output: 1.25 × samples + 7200 bytes.
                var output = new byte[ChunkFrames * 5 / 4 + 7200];

                using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                int read;
                while ((read = source.Read(samples, 0, samples.Length)) > 0)
                {
                    // Cancellation is checked once per chunk, so a cancel lands within one chunk
                    // of work and leaves a partial file behind.
                    cancellation.ThrowIfCancellationRequested();
                    // For example, 16384 stereo floats read give 8192 frames.
                    int frames = read / channels;
                    for (int i = 0; i < frames; i++)
                    {
                        left[i] = samples[i * channels];
                        // For stereo this takes the second sample of each frame; for mono,
                        // channels - 1 is 0, so the right buffer gets the same sample as the left.
                        right[i] = samples[i * channels + channels - 1];
                    }

                    int bytes;
                    // The arrays are pinned only for the duration of the native call, so the
                    // runtime cannot move them while LAME writes through the pointers.
                    fixed (float* l = left, r = right)
                    fixed (byte* o = output)
                        bytes = _encode(encoder, l, r, frames, o, output.Length);
                    Check(bytes);
                    // A chunk can yield zero bytes while LAME holds samples back, and writing zero
                    // bytes is harmless.
                    file.Write(output, 0, bytes);
                    // Progress is reported per chunk in frames, not bytes.
                    framesWritten?.Invoke(frames);
                }

                // Flush writes out the samples LAME still holds, and it has to follow the last
                // encode call and come before the tag frame is asked for.
                int tail;
                fixed (byte* o = output)
                    tail = _flush(encoder, o, output.Length);
                Check(tail);
                file.Write(output, 0, tail);

                // The first frame was left for the VBR header, which is only known now.
                nuint tagSize;
                fixed (byte* o = output)
                    tagSize = _lameTagFrame(encoder, o, (nuint)output.Length);
                // A size of zero means there is no tag to write, and a size larger than the buffer
                // is skipped rather than written partly.
                if (tagSize > 0 && tagSize <= (nuint)output.Length)
                {
                    // The tag frame replaces the placeholder frame at the very start of the file,
                    // so the write starts at position zero.
                    file.Position = 0;
                    file.Write(output, 0, (int)tagSize);
                }
            }
            finally
            {
                // The file, declared inside the try block, is closed before this runs; the encoder
                // handle is released last.
                _close(encoder);
            }
        }
    }
}
