/*
 * Identifies an image from its first bytes and reads its pixel width straight from the header,
 * without decoding any pixels. MimeTypeOf picks the type; WidthOf switches on that type, reads
 * width fields at fixed offsets and hands JPEG to JpegWidth, which walks marker segments.
 * ExtensionFor and Name map a MIME type to a file extension and a display name, and Name is built
 * on ExtensionFor.
 */
namespace Lucent.Library;

/// Picture width and type sniffing without managed image decoding.
/// (Unrecognised data falls back to JPEG.)
public static class ImageFormats
{
    /// <summary>
    /// Signatures are tested in order and the first match wins. Each test checks the length first,
    /// so short input falls through to the next test. Unmatched or empty data reports JPEG.
    /// </summary>
    public static string MimeTypeOf(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return "image/jpeg";
        }
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
        {
            return "image/png";
        }
        if (data.Length >= 4 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
        {
            return "image/gif";
        }
        if (data.Length >= 2 && data[0] == 0x42 && data[1] == 0x4D)
        {
            return "image/bmp";
        }
        if (data.Length >= 4 && (data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2A || data[0] == 0x4D && data[1] == 0x4D && data[3] == 0x2A))
        {
            return "image/tiff";
        }
        if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46
            && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
        {
            return "image/webp";
        }
        return "image/jpeg";
    }

    /// <summary>
    /// Returns 0 when the width can't be read: a type without an arm here (TIFF), data below that
    /// arm's minimum length, or a read past the end. PNG width is big-endian at bytes 16–19, so 00
    /// 00 01 F4 gives 500. GIF width is little-endian at bytes 6–7, so 20 03 gives 800.
    /// </summary>
    public static int WidthOf(ReadOnlySpan<byte> data)
    {
        try
        {
            // The JPEG arm checks the start bytes again because MimeTypeOf also reports JPEG for
            // unrecognised data, and such data gets 0. For WebP, the byte at 15 picks one of three
            // layouts, and two of them store the width minus one.
            return MimeTypeOf(data) switch
            {
                "image/png" when data.Length >= 24
                    => (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19],
                "image/gif" when data.Length >= 10
                    => data[6] | (data[7] << 8),
                "image/bmp" when data.Length >= 22
                    => Math.Abs(data[18] | (data[19] << 8) | (data[20] << 16) | (data[21] << 24)),
                "image/webp" when data.Length >= 30 => data[15] switch
                {
                    0x20 => (data[26] | (data[27] << 8)) & 0x3FFF,
                    0x4C => 1 + (data[21] | ((data[22] & 0x3F) << 8)),
                    0x58 => 1 + (data[24] | (data[25] << 8) | (data[26] << 16)),
                    _ => 0,
                },
                "image/jpeg" when data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8
                    => JpegWidth(data),
                _ => 0,
            };
        }
        catch (IndexOutOfRangeException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The loop needs at least ten bytes left from offset, so reads up to offset+8 stay in range.
    /// </summary>
    static int JpegWidth(ReadOnlySpan<byte> data)
    {
        var offset = 2;
        while (offset + 9 < data.Length)
        {
            if (data[offset] != 0xFF)
            {
                offset++;
                continue;
            }
            var marker = data[offset + 1];
            // 0xFF is a fill byte and is skipped on its own. The other markers here carry no
            // length field, so only the two marker bytes are skipped.
            if ((marker >= 0xD0 && marker <= 0xD8) || marker == 0xFF || marker == 0x01)
            {
                offset += marker == 0xFF ? 1 : 2;
                continue;
            }
            if (marker >= 0xC0 && marker <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
            {
                // The width comes after the marker, length, precision and height, as two
                // big-endian bytes.
                return (data[offset + 7] << 8) | data[offset + 8];
            }
            // The segment length counts its own two bytes but not the marker, so a length of
            // 0x0010 advances 18 bytes.
            offset += 2 + ((data[offset + 2] << 8) | data[offset + 3]);
        }
        return 0;
    }

    public static string ExtensionFor(string mimeType) => mimeType.ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/gif" => ".gif",
        "image/bmp" => ".bmp",
        "image/tiff" => ".tif",
        "image/webp" => ".webp",
        _ => ".jpg",
    };

    /// <summary>
    /// Unknown types are named JPEG, and "image/webp" gives "WEBP".
    /// </summary>
    public static string Name(string mimeType) => ExtensionFor(mimeType).TrimStart('.').ToUpperInvariant() switch
    {
        "JPG" => "JPEG",
        "TIF" => "TIFF",
        var name => name,
    };
}
