using Lucent.Editor;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Export;

/// <summary>
/// Wraps <see cref="Mp4Writer"/> to the interface the shared render takes, and wraps each member in its
/// own autorelease pool so the video encoder's temporary buffers come back as the export goes rather than
/// all at the end.
/// </summary>
public sealed class VideoCopyWriter : IVideoCopyWriter
{
    readonly Mp4Writer _writer;
    readonly int _width, _height;
    readonly bool _hevc;

    VideoCopyWriter(Mp4Writer writer, int width, int height, bool hevc)
    {
        _writer = writer;
        _width = width;
        _height = height;
        _hevc = hevc;
    }

    /// <summary>
    /// Opens the writer the way <see cref="VideoCopy.CreateWriter"/> asks: path, size, frame rate,
    /// video bitrate, sample rate, sound bitrate, whether it is HEVC and whether hardware encoding
    /// may be used.
    /// </summary>
    public static IVideoCopyWriter Create(string path, int width, int height, int frameRate, int videoBitrate,
        int sampleRate, int soundBitrate, bool hevc, bool allowHardware) =>
        new VideoCopyWriter(Mp4Writer.Create(path, width, height, frameRate, videoBitrate, sampleRate, soundBitrate, allowHardware, hevc),
            width, height, hevc);

    /// <summary>
    /// Reports whether the hardware or the software encoder was used, because Create can fall back
    /// without telling the caller.
    /// </summary>
    public string EncoderNote =>
        _writer.HardwareEncoder
            ? "Encoded by the Mac's video encoder hardware."
            : $"Encoded by macOS's own {(_hevc ? "HEVC" : "H.264")} encoder.";

    public unsafe void WriteVideo(nint pixels, int stride, long frame)
    {
        using var pool = AutoreleasePool.Begin();
        _writer.WriteVideo((target, bytesPerRow) =>
        {
            // Only width × 4 bytes of each row are copied, so any padding at the end of the
            // writer's row is left as it is.
            int rowBytes = _width * 4;
            for (int row = 0; row < _height; row++)
                Buffer.MemoryCopy((byte*)pixels + row * stride, (byte*)target + row * bytesPerRow, bytesPerRow, rowBytes);
        }, frame);
    }

    public void WriteAudio(byte[] samples, int length, long firstSample)
    {
        using var pool = AutoreleasePool.Begin();
        _writer.WriteAudio(samples, length, firstSample);
    }

    public void Finish()
    {
        using var pool = AutoreleasePool.Begin();
        _writer.Finish();
    }

    public void Dispose()
    {
        using var pool = AutoreleasePool.Begin();
        _writer.Dispose();
    }
}
