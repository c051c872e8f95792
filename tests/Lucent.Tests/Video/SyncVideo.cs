using System.Buffers.Binary;

namespace Lucent.Tests.Video;

/// <summary>
/// A video like the one VideoSelfTest plays: 4 s of dark 320 × 180 pictures at 30 a second, with a flash (a
/// white, a yellow and a cyan picture) at 1, 2 and 3 s and a beep at half scale at each, as
/// uncompressed pictures ("2vuy") and sound in an MP4 with a keyframe every half second.
/// </summary>
internal static class SyncVideo
{
    public static string Write(string folder)
    {
        var path = Path.Combine(folder, "sync.mp4");
        Mp4Maker.Write(path, picture: Picture, pictureFormat: "2vuy", packet: Packet);
        return path;
    }

    /// <summary>Picture `i` as 4:2:2 YUV, each two pixels U, Y, V, Y.</summary>
    private static byte[] Picture(int i)
    {
        var (y, u, v) = (i % 30, i / 30) switch
        {
            (0, > 0) => (235, 128, 128),
            (1, > 0) => (210, 16, 146),
            (2, > 0) => (170, 166, 16),
            _ => (40, 128, 128),
        };
        var pixels = new byte[320 * 180 * 2];
        for (var at = 0; at < pixels.Length; at += 4)
            (pixels[at], pixels[at + 1], pixels[at + 2], pixels[at + 3]) = ((byte)u, (byte)y, (byte)v, (byte)y);
        return pixels;
    }

    /// <summary>Sound packet `i`: the first tenth of each second from 1 s on is a 1 kHz beep.</summary>
    private static byte[] Packet(int i)
    {
        var pcm = new byte[Mp4Maker.PacketFrames * 2];
        if (i % 10 == 0 && i > 0)
            for (var f = 0; f < Mp4Maker.PacketFrames; f++)
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(f * 2), (short)(16384 * Math.Sin(2 * Math.PI * 1000 * f / Mp4Maker.Rate)));
        return pcm;
    }
}
