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
        var frames = new List<(int Start, int Length, int Samples)>();
        (int Length, int Rate, int Samples, int Channels, bool Enhanced)? first = null;
        for (var at = 0; at + 8 <= data.Length;)
        {
            if (Frame(data.AsSpan(at)) is not { } frame || at + frame.Length > data.Length) break;
            first ??= frame;
            frames.Add((at, frame.Length, frame.Samples));
            at += frame.Length;
        }
        if (first is not { } format) throw new InvalidDataException("This isn't an AC-3 stream.");

        using var file = new MemoryStream();
        var header = Open(file, 0x1A45DFA3);
        Element(file, 0x4286, Unsigned(1));
        Element(file, 0x42F7, Unsigned(1));
        Element(file, 0x42F2, Unsigned(4));
        Element(file, 0x42F3, Unsigned(8));
        Element(file, 0x4282, "matroska"u8);
        Element(file, 0x4287, Unsigned(2));
        Element(file, 0x4285, Unsigned(2));
        Close(file, header);
        var segment = Open(file, 0x18538067);
        var info = Open(file, 0x1549A966);
        Element(file, 0x2AD7B1, Unsigned(1_000_000));
        Element(file, 0x4D80, "Lucent"u8);
        Element(file, 0x5741, "Lucent"u8);
        Close(file, info);
        var tracks = Open(file, 0x1654AE6B);
        var entry = Open(file, 0xAE);
        Element(file, 0xD7, Unsigned(1));
        Element(file, 0x73C5, Unsigned(1));
        Element(file, 0x83, Unsigned(2));
        Element(file, 0x86, Encoding.ASCII.GetBytes(format.Enhanced ? "A_EAC3" : "A_AC3"));
        var audio = Open(file, 0xE1);
        Element(file, 0xB5, BitConverter.GetBytes(BitConverter.DoubleToInt64Bits(format.Rate)).Reverse().ToArray());
        Element(file, 0x9F, Unsigned(format.Channels));
        Close(file, audio);
        Close(file, entry);
        Close(file, tracks);
        // A cluster a second, so each block's time fits the 16 bits it is given within one.
        long samples = 0;
        for (var i = 0; i < frames.Count;)
        {
            long clusterMs = samples * 1000 / format.Rate;
            var cluster = Open(file, 0x1F43B675);
            Element(file, 0xE7, Unsigned(clusterMs));
            for (; i < frames.Count && samples * 1000 / format.Rate - clusterMs < 1000; i++)
            {
                var block = Open(file, 0xA3);
                Span<byte> head = [0x81, 0, 0, 0x80];
                BinaryPrimitives.WriteInt16BigEndian(head[1..], (short)(samples * 1000 / format.Rate - clusterMs));
                file.Write(head);
                file.Write(data.AsSpan(frames[i].Start, frames[i].Length));
                Close(file, block);
                samples += frames[i].Samples;
            }
            Close(file, cluster);
        }
        Close(file, segment);
        using var output = File.Create(target);
        file.WriteTo(output);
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
        int rateCode = head[4] >> 6;
        int rate = rateCode == 3 ? new[] { 24000, 22050, 16000, 0 }[(head[4] >> 4) & 3] : new[] { 48000, 44100, 32000 }[rateCode];
        int blocks = rateCode == 3 ? 6 : new[] { 1, 2, 3, 6 }[(head[4] >> 4) & 3];
        return rate == 0 ? null : (length * 2, rate, blocks * 256, Channels[(head[4] >> 1) & 7], true);
    }

    private static byte[] Unsigned(long value)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>An EBML element: its id, its size as an eight-byte number, and its body.</summary>
    private static void Element(Stream output, uint id, ReadOnlySpan<byte> body)
    {
        var at = Open(output, id);
        output.Write(body);
        Close(output, at);
    }

    /// <summary>Writes an element's id and room for its size, and gives where the size goes.</summary>
    private static long Open(Stream output, uint id)
    {
        for (var shift = 24; shift >= 0; shift -= 8)
            if ((id >> shift) != 0) output.WriteByte((byte)(id >> shift));
        var at = output.Position;
        output.Write(new byte[8]);
        return at;
    }

    /// <summary>Fills in the size of the element opened at <paramref name="at"/>, its body being all written since.</summary>
    private static void Close(Stream output, long at)
    {
        var end = output.Position;
        Span<byte> size = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(size, end - at - 8);
        size[0] = 0x01;
        output.Position = at;
        output.Write(size);
        output.Position = end;
    }
}
