using System.Buffers.Binary;
using System.Text;

namespace Lucent.Audio;

/// <summary>
/// Raw Dolby Digital (AC-3 and E-AC-3) streams, which have no container to tell a decoder their
/// timing: found by their sync word and put, frame by frame, into a Matroska file that does.
/// </summary>
public static class Ac3Matroska
{
    private static readonly int[] Kilobits = [32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 448, 512, 576, 640];
    private static readonly int[] Channels = [2, 1, 2, 3, 3, 4, 4, 5];

    /// <summary>Whether the file starts with an AC-3 or E-AC-3 frame.</summary>
    public static bool IsRawAc3(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            var head = new byte[8];
            return file.Read(head, 0, head.Length) == head.Length && Frame(head) is not null;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Writes the stream's frames into a Matroska file of one audio track.</summary>
    public static void Wrap(string path, string target)
    {
        var data = File.ReadAllBytes(path);
        var frames = new List<(int Start, int Length)>();
        (int Length, int Rate, int Samples, int Channels, bool Enhanced)? first = null;
        for (var at = 0; at + 8 <= data.Length;)
        {
            if (Frame(data.AsSpan(at)) is not { } frame || at + frame.Length > data.Length) break;
            first ??= frame;
            frames.Add((at, frame.Length));
            at += frame.Length;
        }
        if (first is not { } format) throw new InvalidDataException("This isn't an AC-3 stream.");

        var audio = Element(0xB5, BitConverter.GetBytes(BitConverter.DoubleToInt64Bits(format.Rate)).Reverse().ToArray())
            .Concat(Element(0x9F, Unsigned(format.Channels)));
        var entry = Element(0xD7, Unsigned(1)).Concat(Element(0x73C5, Unsigned(1))).Concat(Element(0x83, Unsigned(2)))
            .Concat(Element(0x86, Encoding.ASCII.GetBytes(format.Enhanced ? "A_EAC3" : "A_AC3")))
            .Concat(Element(0xE1, audio.ToArray()));
        var segment = new List<byte>();
        segment.AddRange(Element(0x1549A966, Element(0x2AD7B1, Unsigned(1_000_000)).Concat(Element(0x4D80, "Lucent"u8.ToArray()))
            .Concat(Element(0x5741, "Lucent"u8.ToArray())).ToArray()));
        segment.AddRange(Element(0x1654AE6B, Element(0xAE, entry.ToArray())));
        // A cluster a second, so each block's time fits the 16 bits it is given within one.
        long samples = 0;
        for (var i = 0; i < frames.Count;)
        {
            long clusterMs = samples * 1000 / format.Rate;
            var cluster = new List<byte>(Element(0xE7, Unsigned(clusterMs)));
            for (; i < frames.Count && samples * 1000 / format.Rate - clusterMs < 1000; i++)
            {
                var block = new byte[4 + frames[i].Length];
                block[0] = 0x81;
                BinaryPrimitives.WriteInt16BigEndian(block.AsSpan(1), (short)(samples * 1000 / format.Rate - clusterMs));
                block[3] = 0x80;
                data.AsSpan(frames[i].Start, frames[i].Length).CopyTo(block.AsSpan(4));
                cluster.AddRange(Element(0xA3, block));
                samples += Frame(data.AsSpan(frames[i].Start))!.Value.Samples;
            }
            segment.AddRange(Element(0x1F43B675, cluster.ToArray()));
        }
        var header = Element(0x4286, Unsigned(1)).Concat(Element(0x42F7, Unsigned(1))).Concat(Element(0x42F2, Unsigned(4)))
            .Concat(Element(0x42F3, Unsigned(8))).Concat(Element(0x4282, "matroska"u8.ToArray()))
            .Concat(Element(0x4287, Unsigned(2))).Concat(Element(0x4285, Unsigned(2)));
        using var output = File.Create(target);
        output.Write(Element(0x1A45DFA3, header.ToArray()));
        output.Write(Element(0x18538067, segment.ToArray()));
    }

    /// <summary>The frame that starts here: its length in bytes, its rate, samples and channels.</summary>
    private static (int Length, int Rate, int Samples, int Channels, bool Enhanced)? Frame(ReadOnlySpan<byte> head)
    {
        if (head.Length < 8 || head[0] != 0x0B || head[1] != 0x77) return null;
        int bsid = head[5] >> 3;
        if (bsid <= 10)
        {
            int fscod = head[4] >> 6, code = head[4] & 0x3F;
            if (fscod == 3 || code >= 38) return null;
            int kilobits = Kilobits[code / 2];
            int words = fscod switch { 0 => kilobits * 2, 1 => kilobits * 320 / 147 + (code & 1), _ => kilobits * 3 };
            return (words * 2, new[] { 48000, 44100, 32000 }[fscod], 1536, Channels[head[6] >> 5], false);
        }
        if (bsid > 16) return null;
        int length = (((head[2] & 0x07) << 8) | head[3]) + 1;
        int code2 = head[4] >> 6;
        int rate = code2 == 3 ? new[] { 24000, 22050, 16000, 0 }[(head[4] >> 4) & 3] : new[] { 48000, 44100, 32000 }[code2];
        int blocks = code2 == 3 ? 6 : new[] { 1, 2, 3, 6 }[(head[4] >> 4) & 3];
        return rate == 0 ? null : (length * 2, rate, blocks * 256, Channels[(head[4] >> 1) & 7], true);
    }

    private static byte[] Unsigned(long value)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>An EBML element: its id, its size as an eight-byte number, and its body.</summary>
    private static byte[] Element(uint id, byte[] body)
    {
        var element = new List<byte>();
        for (var shift = 24; shift >= 0; shift -= 8)
            if ((id >> shift) != 0) element.Add((byte)(id >> shift));
        var size = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(size, body.Length);
        size[0] = 0x01;
        element.AddRange(size);
        element.AddRange(body);
        return element.ToArray();
    }
}
