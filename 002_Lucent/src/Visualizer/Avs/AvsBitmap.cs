using System.Buffers.Binary;

namespace Lucent.Visualizer.Avs;

/// <summary>
/// A picture an effect wants to show: a Windows bitmap decoded to 32-bit pixels, <c>0xRRGGBB</c>, one
/// <see cref="int"/> a pixel, the top row first.
/// </summary>
/// <remarks>
/// <para>
/// Only .bmp files are read; PNG and JPEG are left out.
/// </para>
/// <para>
/// Decoding is defensive, because the file comes from whatever preset the author bundled. A file that won't decode is
/// reported back (<see cref="Load"/>) for the shell's notes, instead of taking the preset down with it.
/// </para>
/// </remarks>
internal sealed class AvsBitmap
{
    private AvsBitmap(int width, int height, int[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Row major, top row first, <c>0xRRGGBB</c>.</summary>
    public int[] Pixels { get; }

    /// <summary>
    /// The file a preset's name points at: as written (backslashes taken as separators), then each part of the path
    /// matched no matter what case, and, when a folder on the way is missing, any file in the preset's folder whose
    /// name matches no matter what case. Null when the preset has no file to its name, or the file isn't there.
    /// Windows presets name these paths constantly, so a case the Windows file system forgave can't turn into a
    /// picture that's missing.
    /// </summary>
    public static string? Find(string? folder, string name)
    {
        // Null or blank inputs and a missing preset folder are treated as no file, with no
        // file-system access.
        if (string.IsNullOrEmpty(folder) || string.IsNullOrWhiteSpace(name) || !Directory.Exists(folder)) { return null; }
        // Backslashes become separators and a leading one is dropped, so a rooted Windows path
        // stays under the preset's folder.
        string relative = name.Replace('\\', '/').TrimStart('/');

        try
        {
            string asWritten = Path.Combine(folder, relative);
            if (File.Exists(asWritten)) { return asWritten; }

            // The literal says where it's expected; match each part alone, so the case is the only thing ignored.
            string? at = folder;
            string[] parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && at is not null; i++)
            {
                bool file = i == parts.Length - 1;
                // The first entry whose name matches ignoring case wins when several differ only
                // by case.
                at = (file ? Directory.EnumerateFiles(at) : Directory.EnumerateDirectories(at))
                    .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), parts[i], StringComparison.OrdinalIgnoreCase));
                // Returns on the last part whether or not it matched, so a missing file never
                // falls through to the name-only search.
                if (file) { return at; }
            }

            // Reached only when a folder on the path is missing; then the bare file name is looked
            // for in the preset's own folder.
            string onlyName = Path.GetFileName(relative);
            return Directory.EnumerateFiles(folder).FirstOrDefault(
                entry => string.Equals(Path.GetFileName(entry), onlyName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A drive that went away since the preset loaded is this effect's problem, not the visualizer's.
            return null;
        }
    }

    /// <summary>
    /// Reads the bitmap a preset names, found beside the preset's own file. Null when the preset has no file to its name,
    /// the file isn't there, or it isn't a bmp, and <paramref name="problem"/> says which of those it was.
    /// </summary>
    public static AvsBitmap? Load(string? folder, string name, out string? problem)
    {
        string? found = Find(folder, name);
        if (found is null)
        {
            // A null folder and a file that isn't there get different notes, since only one can be
            // solved by moving the picture.
            problem = folder is null
                ? $"The picture \"{name}\" couldn't be looked for, as the preset isn't in a folder, so it's left out."
                : $"The picture \"{name}\" isn't next to the preset, so it's left out.";
            return null;
        }

        try
        {
            AvsBitmap? bitmap = Decode(File.ReadAllBytes(found));
            problem = bitmap is null ? $"The picture \"{name}\" isn't a kind of .bmp file Lucent can read, so it's left out." : null;
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = $"The picture \"{name}\" couldn't be read ({ex.Message}), so it's left out.";
            return null;
        }
    }

    /// <summary>
    /// Decodes a whole <c>.bmp</c> file (bitmap file header and all). Null when it isn't one, or is one this build can't
    /// read: JPEG- or PNG-carrying ones, and anything absurd enough to allocate. 16/32-bit without their own masks is
    /// fine, read as 5-5-5 or 8-8-8.
    /// </summary>
    public static AvsBitmap? Decode(byte[] file)
    {
        // Any out-of-range read or oversized allocation from a malformed file comes back as null
        // rather than an exception.
        try { return DecodeUnchecked(file); }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException or OutOfMemoryException)
        {
            return null;
        }
    }

    private static AvsBitmap? DecodeUnchecked(byte[] file)
    {
        // Twenty-six bytes covers the file header and the shortest (OS/2) info header fields read
        // below.
        if (file.Length < 26 || file[0] != 'B' || file[1] != 'M') { return null; }

        var bmp = file.AsSpan();
        int dataOffset = BinaryPrimitives.ReadInt32LittleEndian(bmp[10..]);
        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(bmp[14..]);

        // OS/2 palettes use three-byte entries; every other header uses four.
        int width, height, bits, compression = 0, colors = 0, entrySize = 4;
        uint redMask = 0, greenMask = 0, blueMask = 0;
        if (headerSize == 12)
        {
            // The OS/2 header: 16-bit size fields, no compression, no masks.
            width = BinaryPrimitives.ReadInt16LittleEndian(bmp[18..]);
            height = BinaryPrimitives.ReadInt16LittleEndian(bmp[20..]);
            bits = BinaryPrimitives.ReadInt16LittleEndian(bmp[24..]);
            entrySize = 3;
        }
        else if (headerSize >= 40)
        {
            width = BinaryPrimitives.ReadInt32LittleEndian(bmp[18..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(bmp[22..]);
            bits = BinaryPrimitives.ReadInt16LittleEndian(bmp[28..]);
            compression = BinaryPrimitives.ReadInt32LittleEndian(bmp[30..]);
            colors = BinaryPrimitives.ReadInt32LittleEndian(bmp[46..]);
            if (compression is 3 or 6)
            {
                // The masks follow a 40-byte header and sit in the same place in V4 and V5 headers; zeros mean the
                // 5-5-5 or 8-8-8 layout the bit count implies.
                var masks = bmp[54..];
                redMask = BinaryPrimitives.ReadUInt32LittleEndian(masks);
                greenMask = BinaryPrimitives.ReadUInt32LittleEndian(masks[4..]);
                blueMask = BinaryPrimitives.ReadUInt32LittleEndian(masks[8..]);
            }
        }
        else { return null; }

        // A positive height means rows are stored bottom row first; a negative one means top
        // first.
        bool bottomUp = height >= 0;
        height = Math.Abs(height);
        // At most 64 Mi pixels, and the product is taken in long so a huge width times height
        // can't overflow before the check.
        if (width <= 0 || height <= 0 || (long)width * height > 64 * 1024 * 1024) { return null; }

        // The colour table: after the header, and after the three masks a plain 40-byte header puts after itself.
        int[]? palette = null;
        if (bits <= 8)
        {
            // A colour count of zero, or past 256, falls back to the full table the bit depth
            // implies, e.g. 16 entries for 4-bit.
            int count = colors > 0 && colors <= 256 ? colors : 1 << bits;
            // Always 256 entries, so any byte index a pixel or run holds stays in range; unlisted
            // entries stay black.
            palette = new int[256];
            int entry = 14 + headerSize + (compression is 3 or 6 && headerSize == 40 ? 12 : 0);
            // Stops at the file's end, so a truncated table leaves the rest black instead of
            // throwing.
            for (int i = 0; i < count && entry + 2 < file.Length; i++)
            {
                palette[i] = file[entry] | file[entry + 1] << 8 | file[entry + 2] << 16;
                entry += entrySize;
            }
        }

        var pixels = new int[width * height];
        // Run-length data only ever uses a palette; a run-length file above 8 bits falls to the
        // null below.
        if (compression is 1 or 2 && palette is not null)
        {
            DecodeRunLength(file, dataOffset, width, height, compression == 2, palette, pixels);
        }
        else if (compression is 0 or 3 or 6)
        {
            if (!DecodePlain(file, dataOffset, width, height, bits, palette, redMask, greenMask, blueMask, pixels))
            {
                return null;
            }
        }
        else { return null; }

        // Flips in place, swapping row pairs from the outside in, so the result is top row first.
        if (bottomUp)
        {
            for (int a = 0, b = height - 1; a < b; a++, b--)
            {
                var top = pixels.AsSpan(a * width, width);
                var bottom = pixels.AsSpan(b * width, width);
                for (int x = 0; x < width; x++)
                {
                    (top[x], bottom[x]) = (bottom[x], top[x]);
                }
            }
        }

        return new AvsBitmap(width, height, pixels);
    }

    /// <summary>Uncompressed rows, <c>dataOffset</c> from the file's own header.</summary>
    private static bool DecodePlain(byte[] file, int start, int width, int height, int bits,
        int[]? palette, uint redMask, uint greenMask, uint blueMask, int[] pixels)
    {
        if (bits is not (1 or 4 or 8 or 16 or 24 or 32)) { return false; }
        // No masks means the default layout: 5-5-5 for 16-bit, 8-8-8 for 32-bit.
        if (redMask == 0 && greenMask == 0 && blueMask == 0)
        {
            redMask = bits == 16 ? 0x7C00u : 0xFF0000u;
            greenMask = bits == 16 ? 0x03E0u : 0x00FF00u;
            blueMask = bits == 16 ? 0x001Fu : 0x0000FFu;
        }

        // Rows are padded to whole four-byte words. A 3-pixel 24-bit row takes 9 bytes, stored as
        // 12.
        int stride = (int)(((long)width * bits + 31) / 32 * 4);
        for (int y = 0; y < height; y++)
        {
            int row = start + y * stride;
            int to = y * width;
            for (int x = 0; x < width; x++)
            {
                int colour = bits switch
                {
                    1 => palette![Byte(file, row + (x >> 3)) >> (7 - (x & 7)) & 1],
                    4 => palette![Byte(file, row + (x >> 1)) >> ((x & 1) == 0 ? 4 : 0) & 0xF],
                    8 => palette![Byte(file, row + x)],
                    24 => Colour(file, row + x * 3),
                    _ => Shifted(row + x * bits / 8),
                };
                pixels[to + x] = colour;
            }
        }
        return true;

        int Shifted(int at)
        {
            int byteCount = bits / 8, value = 0;
            for (int b = 0; b < byteCount; b++)
            {
                value |= Byte(file, at + b) << (8 * b);
            }
            return Channel(value, blueMask) | Channel(value, greenMask) << 8 | Channel(value, redMask) << 16;
        }
    }

    /// <summary>8-bit (<paramref name="four"/> false) or 4-bit (true) run-length encoding.</summary>
    private static void DecodeRunLength(byte[] file, int start, int width, int height, bool four, int[] palette, int[] pixels)
    {
        int x = 0, y = 0;
        void Put(int index)
        {
            // Pixels past the row's end or the last row are dropped, but x still moves on.
            if (x < width && y < height) { pixels[y * width + x] = palette[index & 0xFF]; }
            x++;
        }

        int at = start;
        while (at + 1 < file.Length && y < height)
        {
            // A nonzero first byte is a run repeating the second byte; zero starts an escape whose
            // code is the second byte.
            int count = file[at], value = file[at + 1];
            at += 2;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    // A 4-bit run alternates the byte's high and low nibbles.
                    Put(four ? (i & 1) == 0 ? value >> 4 : value & 0xF : value);
                }
                continue;
            }

            switch (value)
            {
                // 0 ends a row, 1 ends the picture, 2 moves by the two bytes that follow.
                case 0: x = 0; y++; continue;
                case 1: return;
                case 2: x += Byte(file, at); y += Byte(file, at + 1); at += 2; continue;
            }

            // Any other code is that many literal pixels.
            for (int i = 0; i < value; i++)
            {
                Put(four ? (i & 1) == 0 ? Byte(file, at + i / 2) >> 4 : Byte(file, at + i / 2) & 0xF : Byte(file, at + i));
            }
            int run = four ? ((value + 1) / 2) : value;
            // Literal runs are padded to an even byte count. Five 4-bit pixels take 3 bytes, read
            // as 4.
            at += (run + 1) & ~1;
        }
    }

    /// <summary>
    /// Out-of-range offsets read as zero, so a short pixel area decodes as black instead of
    /// throwing.
    /// </summary>
    private static int Byte(byte[] file, int at) => at >= 0 && at < file.Length ? file[at] : 0;

    /// <summary>A 24-bit pixel, stored blue, green, red.</summary>
    private static int Colour(byte[] file, int at) => Byte(file, at) | Byte(file, at + 1) << 8 | Byte(file, at + 2) << 16;

    /// <summary>Scales a channel the mask isolates onto 0..255 (an all-ones mask is already there).</summary>
    private static int Channel(int value, uint mask)
    {
        if (mask == 0) { return 0; }
        int shift = System.Numerics.BitOperations.TrailingZeroCount(mask);
        uint top = mask >> shift;
        uint part = ((uint)value & mask) >> shift;
        // A 5-bit channel of 31 maps to 255, and 16 to 131.
        return top == 0xFF ? (int)part : (int)(part * 255 / top);
    }
}
