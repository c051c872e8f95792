using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Lucent.Export;

/// <summary>
/// Writes a 32-bit BGRA picture to a PNG as 8-bit truecolour without alpha: the
/// signature, IHDR, one IDAT with the compressed rows, and IEND, each chunk with its
/// CRC-32. Every row uses the Up filter. The pixel buffer is only read; the
/// compression level trades file size against time.
/// </summary>
public static class PngWriter
{
    private static readonly uint[] CrcTable = MakeCrcTable();

    public static unsafe void Write(Stream target, nint bgra, int width, int height, int stride,
        CompressionLevel level = CompressionLevel.Fastest)
    {
        // This is the fixed eight-byte PNG signature that every file starts with.
        Span<byte> signature = stackalloc byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        target.Write(signature);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;   // Bits per channel
        header[9] = 2;   // Truecolour, no alpha
        WriteChunk(target, "IHDR", header);

        using var pixels = new MemoryStream();
        using var compressed = new ZLibStream(pixels, level, leaveOpen: true);

        var filtered = new byte[1 + width * 3];
        // It starts as zeros, which PNG defines as the row above the first row, so row 0 stores
        // its raw bytes.
        var previous = new byte[width * 3];
        var current = new byte[width * 3];

        for (var y = 0; y < height; y++)
        {
            var row = new ReadOnlySpan<byte>((void*)(bgra + (nint)((long)y * stride)), width * 4);

            for (var x = 0; x < width; x++)
            {
                current[x * 3] = row[x * 4 + 2];
                current[x * 3 + 1] = row[x * 4 + 1];
                current[x * 3 + 2] = row[x * 4];
            }

            // The Up filter: each byte is stored as its difference from the byte
            // above it, which turns a flat area or a vertical gradient into runs of
            // small numbers the compressor collapses.
            filtered[0] = 2;

            for (var channel = 0; channel < current.Length; channel++)
            {
                // The subtraction wraps modulo 256, which the Up filter expects when decoding.
                filtered[1 + channel] = (byte)(current[channel] - previous[channel]);
            }

            compressed.Write(filtered);

            (previous, current) = (current, previous);
        }

        // The stream is disposed before the buffer is read, so the zlib trailer has been written.
        // The later dispose by `using` has nothing left to do.
        compressed.Dispose();
        // GetBuffer avoids a copy. The slice is taken at Length because the buffer can be larger
        // than its contents.
        WriteChunk(target, "IDAT", pixels.GetBuffer().AsSpan(0, (int)pixels.Length));

        WriteChunk(target, "IEND", ReadOnlySpan<byte>.Empty);
    }

    private static void WriteChunk(Stream target, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        target.Write(length);

        var name = Encoding.ASCII.GetBytes(type);
        target.Write(name);
        target.Write(data);

        // The CRC covers the chunk type and the data but not the length, starting from all ones
        // and inverted at the end.
        var crc = Crc(Crc(0xFFFFFFFF, name), data) ^ 0xFFFFFFFF;
        BinaryPrimitives.WriteUInt32BigEndian(length, crc);
        target.Write(length);
    }

    // --- CRC-32, the PNG chunk's own checksum ----------------------------------------------

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var byte_ in data)
        {
            crc = CrcTable[(int)((crc ^ byte_) & 0xFF)] ^ (crc >> 8);
        }

        return crc;
    }

    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];

        for (uint n = 0; n < 256; n++)
        {
            var c = n;

            for (var bit = 0; bit < 8; bit++)
            {
                // This is the reflected CRC-32 polynomial, processed one bit at a time for each
                // table entry.
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }
}
