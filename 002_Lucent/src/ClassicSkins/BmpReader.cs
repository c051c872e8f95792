/*
 * Decodes BMP bytes into a SkinImage whose pixels are 0xAARRGGBB values, one per pixel, stored top
 * row first. Read turns the exceptions listed there into null, so a truncated or inconsistent file
 * yields null rather than throwing. Decode reads the 14-byte file header and either a 12-byte OS/2
 * header or a header of 40 bytes or more, and builds a palette for depths up to 8 bits. It then
 * hands the pixel bytes to ReadRows for uncompressed or bit-field data, or to ReadRunLength for
 * RLE8 and RLE4, and finally flips bottom-up rows. FromFields and Channel turn masked bit fields
 * into 8-bit channels.
 */
using System;
using System.Buffers.Binary;

namespace Lucent.ClassicSkins;

/// <summary>
/// Reads a Windows bitmap (.bmp) just far enough to put pixels into a
/// <see cref="SkinImage"/>: uncompressed images at 1, 4, 8, 16, 24 and 32
/// bits per pixel, and run-length encoded images at 4 and 8 bits per pixel.
///
/// Reference links:
/// - https://learn.microsoft.com/en-us/windows/win32/api/wingdi/ns-wingdi-bitmapinfoheader
/// - https://learn.microsoft.com/en-us/windows/win32/api/wingdi/ns-wingdi-bitmapv4header
/// - https://www.fileformat.info/format/bmp/spec/
/// </summary>
public static class BmpReader
{
    /// <summary>
    /// Sets the alpha byte to 0xFF in the top byte of the pixel values built below.
    /// </summary>
    private const uint Opaque = 0xFF000000;

    /// <summary>Returns null when the data is not a readable BMP.</summary>
    public static SkinImage? Read(ReadOnlySpan<byte> data)
    {
        // Slicing or reading past the end of a span throws ArgumentOutOfRangeException, which is
        // an ArgumentException, so short headers and offsets beyond the data come back as null
        // here; any other exception type still propagates.
        try
        {
            return Decode(data);
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    private static SkinImage? Decode(ReadOnlySpan<byte> data)
    {
        // 26 bytes is the smallest size that holds the 14-byte file header plus the 12-byte OS/2
        // header read below.
        if (data.Length < 26 || data[0] != (byte)'B' || data[1] != (byte)'M')
        {
            return null;
        }

        // Both offsets are uint fields cast to int, so a value above int.MaxValue turns negative.
        var pixelsAt = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[10..]);
        var headerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[14..]);
        int width, height, bits, colorsUsed = 0, compression = 0, tableEntrySize;
        uint redMask = 0, greenMask = 0, blueMask = 0;

        if (headerSize == 12)
        {
            // OS/2 header: dimensions are 16-bit and the palette is three
            // bytes per entry.
            width = BinaryPrimitives.ReadUInt16LittleEndian(data[18..]);
            height = BinaryPrimitives.ReadInt16LittleEndian(data[20..]);
            bits = BinaryPrimitives.ReadUInt16LittleEndian(data[24..]);
            tableEntrySize = 3;
        }
        else if (headerSize >= 40) // BITMAPINFOHEADER and everything newer
        {
            width = BinaryPrimitives.ReadInt32LittleEndian(data[18..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(data[22..]);
            bits = BinaryPrimitives.ReadUInt16LittleEndian(data[28..]);
            compression = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[30..]);
            // Zero means the palette has the full 1 << bits entries, which is handled below.
            colorsUsed = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[46..]);
            tableEntrySize = 4;

            // BI_BITFIELDS masks follow a 40-byte header directly, and
            // V4/V5 headers carry them inside the header itself.
            if (compression == 3)
            {
                redMask = BinaryPrimitives.ReadUInt32LittleEndian(data[54..]);
                greenMask = BinaryPrimitives.ReadUInt32LittleEndian(data[58..]);
                blueMask = BinaryPrimitives.ReadUInt32LittleEndian(data[62..]);
            }
        }
        else
        {
            return null;
        }

        var topDown = height < 0;
        height = Math.Abs(height);
        // The 4096 cap keeps width * height at most 16,777,216, so the pixel array size cannot
        // overflow int.
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096)
        {
            return null;
        }

        var palette = Array.Empty<uint>();
        if (bits <= 8)
        {
            // For example, at 4 bits a colorsUsed of 0 or 300 becomes 16.
            if (colorsUsed <= 0 || colorsUsed > 1 << bits)
            {
                colorsUsed = 1 << bits;
            }

            // BITMAPFILEHEADER is 14 bytes immediately before the header.
            var tableAt = 14 + headerSize + (compression == 3 && headerSize == 40 ? 12 : 0);
            palette = new uint[1 << bits];
            // The loop stops when an entry would run past the data, and entries that are not read
            // stay 0.
            for (var index = 0; index < colorsUsed && tableAt + index * tableEntrySize + 2 < data.Length; index++)
            {
                var entry = data.Slice(tableAt + index * tableEntrySize, 3); // BGR, regardless of entry size.
                // Entry bytes 0x10, 0x20, 0x30 (blue, green, red) give 0xFF302010.
                palette[index] = Opaque | (uint)entry[2] << 16 | (uint)entry[1] << 8 | entry[0];
            }
        }

        var pixels = new uint[width * height];
        // If the pixel offset is past the end, source is empty and ReadRows fills every row with
        // opaque black.
        var source = data[Math.Min(pixelsAt, data.Length)..];

        switch (compression)
        {
            // The when clause covers both 0 and 3, but the masks are passed only for 3; ReadRows
            // otherwise picks default masks.
            case 0 or 3 when bits is 1 or 4 or 8 or 16 or 24 or 32:
                ReadRows(
                    source,
                    pixels,
                    width,
                    height,
                    bits,
                    palette,
                    compression == 3 ? (redMask, greenMask, blueMask) : null);
                break;
            // RLE8 is accepted only at 8 bits and RLE4 only at 4; any other pairing falls to
            // default and returns null.
            case 1 when bits == 8:
                ReadRunLength(source, pixels, width, height, bits, palette);
                break;
            case 2 when bits == 4:
                ReadRunLength(source, pixels, width, height, bits, palette);
                break;
            default:
                return null;
        }

        // BMP rows run bottom-up unless the header height was negative.
        if (!topDown)
        {
            // Swaps rows in place through one spare row; with a height of 3, rows 0 and 2 trade
            // places and row 1 stays.
            var row = new uint[width];
            for (var y = 0; y < height / 2; y++)
            {
                var top = pixels.AsSpan(y * width, width);
                var bottom = pixels.AsSpan((height - 1 - y) * width, width);
                top.CopyTo(row);
                bottom.CopyTo(top);
                row.CopyTo(bottom);
            }
        }

        return new SkinImage(width, height, pixels);
    }

    private static void ReadRows(ReadOnlySpan<byte> source, uint[] pixels, int width, int height, int bits, uint[] palette, (uint Red, uint Green, uint Blue)? masks)
    {
        // Rows are padded to a multiple of four bytes.
        var rowBytes = (width * bits + 31) / 32 * 4;
        // These defaults are 5-5-5 for 16 bits and 8-8-8 for 32 bits.
        var (red, green, blue) = masks ?? (bits == 16 ? (0x7C00u, 0x03E0u, 0x001Fu) : (0x00FF0000u, 0x0000FF00u, 0x000000FFu));

        for (var y = 0; y < height; y++)
        {
            var rowAt = y * rowBytes;
            var row = pixels.AsSpan(y * width, width);

            // A row that the data cannot fully supply becomes opaque black instead of throwing.
            if (rowAt + rowBytes > source.Length)
            {
                row.Fill(Opaque);
                continue;
            }

            var bytes = source.Slice(rowAt, rowBytes);
            for (var x = 0; x < width; x++)
            {
                // At 1 bit the most significant bit is the leftmost pixel: x = 9 reads byte 1
                // shifted right by 6.
                row[x] = bits switch
                {
                    1 => palette[bytes[x >> 3] >> (7 - (x & 7)) & 1],
                    4 => palette[bytes[x >> 1] >> ((x & 1) == 0 ? 4 : 0) & 15],
                    8 => palette[bytes[x]],
                    16 => FromFields(BinaryPrimitives.ReadUInt16LittleEndian(bytes[(x * 2)..]), (red, green, blue)),
                    24 => Opaque | (uint)bytes[x * 3 + 2] << 16 | (uint)bytes[x * 3 + 1] << 8 | bytes[x * 3],
                    _ => masks is null
                        ? Opaque | BinaryPrimitives.ReadUInt32LittleEndian(bytes[(x * 4)..]) & 0x00FFFFFF
                        : FromFields(BinaryPrimitives.ReadUInt32LittleEndian(bytes[(x * 4)..]), (red, green, blue)),
                };
            }
        }
    }

    private static void ReadRunLength(ReadOnlySpan<byte> source, uint[] pixels, int width, int height, int bits, uint[] palette)
    {
        // Pixels skipped by a delta or never written keep the first palette
        // colour.
        pixels.AsSpan().Fill(Opaque | palette[0]);

        int x = 0, y = 0;
        // Writes outside the image are dropped, but x still advances, so a run past the right edge
        // does not wrap onto the next row.
        void Put(int index)
        {
            if (x < width && y < height)
            {
                pixels[y * width + x] = palette[index];
            }

            x++;
        }

        var cursor = 0;
        // Each command needs two bytes, so a trailing odd byte is ignored.
        while (cursor + 1 < source.Length && y < height)
        {
            var first = source[cursor++];
            var second = source[cursor++];

            if (first > 0) // Encoded run.
            {
                for (var index = 0; index < first; index++)
                {
                    // RLE4 alternates the high and low nibble of second: first = 5 with second =
                    // 0x12 gives indices 1, 2, 1, 2, 1.
                    Put(bits == 8 ? second : index % 2 == 0 ? second >> 4 : second & 15);
                }

                continue;
            }

            switch (second)
            {
                case 0: // End of line.
                    x = 0;
                    y++;
                    break;
                case 1: // End of bitmap.
                    return;
                case 2: // Delta: skip.
                    // A delta needs two more bytes for the x and y offsets, so a truncated delta
                    // ends decoding.
                    if (cursor + 1 >= source.Length)
                    {
                        return;
                    }

                    x += source[cursor++];
                    y += source[cursor++];
                    break;
                default: // Absolute (unencoded) run.
                    // This is the number of bytes the literal pixels occupy: for example, RLE4
                    // with 5 pixels packs into 3 bytes.
                    var packedLength = bits == 8 ? second : (second + 1) / 2;
                    for (var index = 0; index < second && cursor + (bits == 8 ? index : index / 2) < source.Length; index++)
                    {
                        var packed = source[cursor + (bits == 8 ? index : index / 2)];
                        Put(bits == 8 ? packed : index % 2 == 0 ? packed >> 4 : packed & 15);
                    }

                    // Addition binds tighter than &, so this rounds up to an even count: 3 becomes
                    // 4, and 4 stays 4.
                    cursor += packedLength + 1 & ~1; // Runs are word-aligned.
                    break;
            }
        }
    }

    private static uint FromFields(uint value, (uint Red, uint Green, uint Blue) masks) =>
        Opaque
        | (uint)Channel(value, masks.Red) << 16
        | (uint)Channel(value, masks.Green) << 8
        | Channel(value, masks.Blue);

    private static byte Channel(uint value, uint mask)
    {
        if (mask == 0)
        {
            return 0;
        }

        var shift = System.Numerics.BitOperations.TrailingZeroCount(mask);
        var width = mask >> shift;
        // With mask 0x7C00, shift is 10 and width is 31, so a field of 31 becomes 255 and a field
        // of 16 becomes 16 * 255 / 31 = 131; an 8-bit mask passes the value through unchanged.
        return (byte)(((value & mask) >> shift) * 255 / width);
    }
}
