/*
 * Decodes an audio file through ExtAudioFile into interleaved 32-bit floats at the file's own rate
 * and channel count, and exposes the result as an NAudio WaveStream. WaveFormat, Length and
 * Position are in bytes of that float layout, while ExtAudioFile counts frames. One lock
 * serialises reads, seeks, position queries and disposal around the single native handle; once
 * that handle is zero, Read and Position return 0.
 */
using System;
using System.IO;
using Lucent.Mac.Interop;
using NAudio.Wave;
using static Lucent.Mac.Interop.CoreAudio;

namespace Lucent.Mac.Audio;

/// <summary>
/// An audio file as floating point audio, on the far side of CoreAudio's decoder. This is what
/// NAudio's own <c>AudioFileReader</c> does on Windows, over extended audio file services —
/// library formats and containers included, with no managed dependency underneath.
/// </summary>
public sealed class MacAudioFileReader : WaveStream
{
    private readonly long _lengthFrames;
    private nint _file;
    private readonly object _lock = new();

    public MacAudioFileReader(string path)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path));
        nint url;
        unsafe
        {
            fixed (byte* buffer = bytes)
            {
                url = CoreAudio.CFURLCreateFromFileSystemRepresentation(nint.Zero, buffer, bytes.Length, 0);
            }
        }
        if (url == nint.Zero)
        {
            throw new IOException("Couldn't open " + path + ".");
        }
        // The URL is only needed to open the file, so it is released whether or not the open
        // succeeds.
        try
        {
            CoreAudio.Check(CoreAudio.ExtAudioFileOpenURL(url, out _file), "open " + Path.GetFileName(path));
        }
        finally
        {
            CoreAudio.CFRelease(url);
        }

        unsafe
        {
            try
            {
                // What the file is actually written in
                AudioStreamBasicDescription format;
                uint size = (uint)sizeof(AudioStreamBasicDescription);
                CoreAudio.Check(CoreAudio.ExtAudioFileGetProperty(_file, CoreAudio.FileDataFormatProperty, ref size, &format),
                    "read the file's format");

                // A format that reports zero channels is treated as mono, and a zero rate as
                // 44100, so WaveFormat is never built from zero.
                int channels = (int)Math.Max(1u, format.ChannelsPerFrame);
                double rate = format.SampleRate > 0 ? format.SampleRate : 44100;

                // Decoded for playback as 32-bit floats at the file's own rate and channels. The
                // supplied format keeps the interleaving and channel count, so every sample rate,
                // channel layout and library format CoreAudio reads comes back the same shape.
                AudioStreamBasicDescription wanted = AudioStreamBasicDescription.Float(rate, channels);
                CoreAudio.Check(CoreAudio.ExtAudioFileSetProperty(_file, CoreAudio.ClientDataFormatProperty,
                    (uint)sizeof(AudioStreamBasicDescription), &wanted), "choose the decoded format");

                size = sizeof(long);
                long length;
                // A failed length query or a negative length leaves Length at 0 rather than
                // failing the open.
                _lengthFrames = CoreAudio.ExtAudioFileGetProperty(_file, CoreAudio.FileLengthFramesProperty,
                    ref size, &length) == CoreAudio.NoError ? Math.Max(0, length) : 0;

                // The rate is rounded for WaveFormat, so 44100.0 becomes 44100, while decoding
                // keeps the double rate set above.
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)Math.Round(rate), channels);
            }
            catch
            {
                // A failure after the file opened closes the native handle before the exception
                // goes on, since a throwing constructor leaves the caller nothing to dispose.
                CoreAudio.ExtAudioFileDispose(_file);
                _file = nint.Zero;
                throw;
            }
        }
    }

    public override WaveFormat WaveFormat { get; }
    public override long Length => _lengthFrames * WaveFormat.BlockAlign;

    public override long Position
    {
        get
        {
            lock (_lock)
            {
                return _file != nint.Zero && CoreAudio.ExtAudioFileTell(_file, out long frame) == CoreAudio.NoError
                    ? frame * WaveFormat.BlockAlign : 0;
            }
        }
        set
        {
            lock (_lock)
            {
                if (_file != nint.Zero)
                {
                    // The byte position becomes a frame through BlockAlign: stereo floats take 8
                    // bytes a frame, so 8004 becomes frame 1000, and the frame is clamped to 0
                    // through the file length.
                    long frame = Math.Clamp(value / WaveFormat.BlockAlign, 0, Math.Max(0, _lengthFrames));
                    CoreAudio.Check(CoreAudio.ExtAudioFileSeek(_file, frame), "seek");
                }
            }
        }
    }

    public override unsafe int Read(byte[] buffer, int offset, int count)
    {
        int frameSize = WaveFormat.BlockAlign;
        // Count is cut to whole frames: 1001 bytes of stereo float gives 125 frames, 1000 bytes,
        // and less than one frame returns 0 without touching the file.
        uint frames = (uint)(count / frameSize);
        if (frames == 0)
        {
            return 0;
        }
        lock (_lock)
        {
            if (_file == nint.Zero)
            {
                return 0;
            }
            fixed (byte* data = &buffer[offset])
            {
                AudioBufferList list = new()
                {
                    NumberBuffers = 1,
                    Buffer = new AudioBuffer
                    {
                        NumberChannels = (uint)WaveFormat.Channels,
                        DataByteSize = frames * (uint)frameSize,
                        Data = data,
                    },
                };
                // ExtAudioFileRead lowers frames to what it actually decoded, 0 at the end of the
                // file, and the byte count returned follows that.
                CoreAudio.Check(CoreAudio.ExtAudioFileRead(_file, ref frames, &list), "decode");
            }
            return (int)frames * frameSize;
        }
    }

    protected override void Dispose(bool disposing)
    {
        lock (_lock)
        {
            if (_file != nint.Zero)
            {
                // Zeroing the handle under the lock turns a second Dispose, and any later Read or
                // Position call, into a no-op on the native side.
                CoreAudio.ExtAudioFileDispose(_file);
                _file = nint.Zero;
            }
        }
        base.Dispose(disposing);
    }
}
