using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace Lucent.ClassicSkins;

/// <summary>
/// A Winamp 2.x skin.
///
/// A skin is a ZIP (renamed .wsz) full of bitmaps, and it does two jobs:
///
///   - the ZIP says what the pieces look like (the player window itself,
///     the playlist, the EQ, the transport), and
///   - viscolor.txt and pledit.txt say what the colours are (the spectrum
///     analyser, the playlist).
///
/// Only the Winamp 2 pieces are read.
/// </summary>
public sealed partial class ClassicSkin
{
    /// <summary>The sheets we read; a skin that lacks one is skipped over,
    /// not an error.</summary>
    public readonly static string[] SheetNames =
    [
        "main", "titlebar", "cbuttons", "numbers", "nums_ex", "playpaus",
        "monoster", "posbar", "volume", "balance", "shufrep",
        "text", "eqmain", "pledit", "gen",
    ];

    /// <summary>The spectrum palette we draw with when a skin has no
    /// viscolor.txt and there is no fallback skin to take one from.</summary>
    public static uint[] DefaultVisColors { get; } =
    [
        0xFF_07070Cu, 0xFF_1C1C28u, 0xFF_F0ABFCu, 0xFF_E38CF7u, 0xFF_D371F4u,
        0xFF_C05CF0u, 0xFF_AB4EEAu, 0xFF_9447E3u, 0xFF_7C45DDu, 0xFF_6650D9u,
        0xFF_5560D8u, 0xFF_4573D8u, 0xFF_3787D9u, 0xFF_2B9BDBu, 0xFF_22AFDDu,
        0xFF_1EC2E0u, 0xFF_1FD3E6u, 0xFF_22E0ECu, 0xFF_F5F5FFu, 0xFF_D6CCFFu,
        0xFF_B4A4FFu, 0xFF_8F7CF0u, 0xFF_6C5AD0u, 0xFF_FFFFFFu,
    ];

    /// <summary>Above this it is not a skin, it is a mistake or a bomb.</summary>
    private const long MaxFileSize = 8 * 1024 * 1024;

    private readonly Dictionary<string, SkinImage> _images;

    private ClassicSkin(string name, Dictionary<string, SkinImage> images,
        uint[] visColors, ClassicPlaylistStyle playlist)
    {
        Name = name;
        _images = images;
        VisColors = visColors;
        Playlist = playlist;
        UsesExtendedNumbers = images.ContainsKey("nums_ex");
    }

    /// <summary>Human-readable name for the skins view, e.g.:
    /// Lucent Classic.</summary>
    public string Name { get; }

    /// <summary>The analyser colours, ARGB.</summary>
    public uint[] VisColors { get; }

    public ClassicPlaylistStyle Playlist { get; }

    /// <summary>Whether this skin packs its own <c>nums_ex</c> sheet, so the
    /// classic window's time readouts should use it, not the 0-9-only
    /// <c>numbers</c>.</summary>
    public bool UsesExtendedNumbers { get; }

    /// <summary>The sheet by name (<c>main</c>, <c>cbuttons</c>, <c>text</c>,
    /// <c>pledit</c>, <c>gen</c>, ...), or <c>null</c> if the skin does not
    /// supply it.</summary>
    public SkinImage? Sheet(string name)
        => _images.TryGetValue(name, out SkinImage? image) ? image : null;

    /// <summary>Loads a skin from an unpacked folder or a .wsz file.
    ///
    /// <paramref name="fallback"/> is whatever fills sheets the skin does not
    /// have.</summary>
    public static ClassicSkin Load(string path, ClassicSkin? fallback)
    {
        // Trimming first keeps "skins/Foo/" from giving an empty name.
        string name = Path.GetFileNameWithoutExtension(
            path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        if (Directory.Exists(path))
        {
            // Reads are deferred, so only files matching a sheet or colour file are ever opened.
            IEnumerable<(string Name, Func<byte[]?> Read)> files = Directory
                .EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Select(file => (Path.GetRelativePath(path, file),
                    (Func<byte[]?>)(() => ReadSmall(file))));

            return Build(name, files, fallback);
        }
        else
        {
            using FileStream stream = File.OpenRead(path);
            return Load(stream, name, fallback);
        }
    }

    /// <summary>Reads a .wsz (or any ZIP that happens to be a skin).</summary>
    public static ClassicSkin Load(Stream wsz, string name, ClassicSkin? fallback)
    {
        using ZipArchive zip = new ZipArchive(wsz, ZipArchiveMode.Read, leaveOpen: true);

        // Oversized and empty entries are dropped here by their declared length, before any bytes
        // are unpacked.
        var files = zip.Entries
            .Where(entry => entry.Length > 0 && entry.Length < MaxFileSize)
            .Select(entry => (entry.FullName, (Func<byte[]?>)(() => ReadEntry(entry))))
            .ToList();

        return Build(name, files, fallback);
    }

    private static ClassicSkin Build(string name,
        IEnumerable<(string Name, Func<byte[]?> Read)> files, ClassicSkin? fallback)
    {
        //  Shallowest first, so a skin's own top-level file wins over a copy
        //  of the same name inside some folder of its own.
        Dictionary<string, Func<byte[]?>> byLeaf = new(StringComparer.OrdinalIgnoreCase);
        // Depth counts both separators, so "a/main.bmp" (1) goes before "a/b/main.bmp" (2); TryAdd
        // then keeps the first one found.
        foreach ((string file, Func<byte[]?> read) in files.OrderBy(
                     entry => entry.Name.Count(c => c == '/' || c == '\\')))
        {
            // Lookups go by bare file name, so a skin packed inside one extra folder still loads.
            string leaf = Path.GetFileName(file.Replace('\\', '/'));
            byLeaf.TryAdd(leaf, read);
        }

        Dictionary<string, SkinImage> images = new();
        foreach (string sheet in SheetNames)
        {
            if (!byLeaf.TryGetValue(sheet + ".bmp", out Func<byte[]?>? read))
                continue;

            byte[]? bytes = read();
            // A read that fails or hits the size limit leaves the sheet missing instead of failing
            // the whole skin.
            if (bytes is null)
                continue;

            if (BmpReader.Read(bytes) is { } image)
                images[sheet] = image;
        }

        if (!images.ContainsKey("main"))
            //  Everything else is optional, but this is the one piece with
            //  no sensible fallback: it *is* the window.
            throw new InvalidDataException("This isn't a classic .wsz skin: it has no main.bmp.");

        // Some skins ship no balance.bmp; the volume sheet is used for the balance slider in that
        // case.
        if (!images.ContainsKey("balance") && images.TryGetValue("volume", out SkinImage? volume))
            images["balance"] = volume;

        // nums_ex is never taken from the fallback, so UsesExtendedNumbers only reflects the
        // skin's own files.
        if (fallback is not null)
            foreach (string sheet in SheetNames.Where(sheet => sheet != "nums_ex"))
                if (!images.ContainsKey(sheet) && fallback.Sheet(sheet) is { } image)
                    images[sheet] = image;

        // A viscolor.txt with fewer lines keeps the remaining colours from the fallback, or from
        // the defaults.
        uint[] visColors = byLeaf.TryGetValue("viscolor.txt", out Func<byte[]?>? visRead) &&
            visRead() is { } visBytes
                ? ParseVisColors(Encoding.Latin1.GetString(visBytes), fallback?.VisColors)
                : fallback?.VisColors ?? DefaultVisColors;

        ClassicPlaylistStyle playlist =
            byLeaf.TryGetValue("pledit.txt", out Func<byte[]?>? playlistRead) &&
                playlistRead() is { } playlistBytes
                    ? ClassicPlaylistStyle.Parse(Encoding.Latin1.GetString(playlistBytes),
                        fallback?.Playlist)
                    : fallback?.Playlist ?? ClassicPlaylistStyle.Default;

        return new ClassicSkin(name, images, visColors, playlist);
    }

    /// <summary>viscolor.txt: lines of three numbers each, 0-255, one per
    /// analyser element. Trailing comments are allowed, e.g.
    /// "37, 53, 140 // darkest blue". Values out of range are clamped.</summary>
    public static uint[] ParseVisColors(string text, uint[]? defaults)
    {
        // Copied, so parsing never writes into the fallback skin's array or the shared defaults.
        uint[] colors = (defaults ?? DefaultVisColors).ToArray();

        int index = 0;
        foreach (string line in text.Split('\n'))
        {
            // Extra lines past the palette length are ignored.
            if (index >= colors.Length)
                break;

            // Numbers too long for int become 255, or 0 when negative; for example "999999999999"
            // counts as 255.
            int[] numbers = Number().Matches(line).Take(3)
                .Select(match => int.TryParse(match.Value, NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out int value) ? value
                    : match.Value.StartsWith('-') ? 0 : 255)
                .ToArray();

            if (numbers.Length < 3) //  comments, blank lines
                continue;

            // Opaque ARGB: 37, 53, 140 becomes 0xFF25358C.
            colors[index++] = 0xFF000000u |
                (uint)(Math.Clamp(numbers[0], 0, 255) << 16 |
                       Math.Clamp(numbers[1], 0, 255) << 8 |
                       Math.Clamp(numbers[2], 0, 255));
        }

        return colors;
    }

    private static byte[]? ReadSmall(string file)
    {
        FileInfo info = new FileInfo(file);
        long length = info.Length;
        // Same bounds as zip entries, checked here on the real length because folder files are not
        // filtered when listed.
        return length is > 0 and < MaxFileSize ? File.ReadAllBytes(file) : null;
    }

    /// <summary>
    /// Returns null only for corrupt data; other stream errors still reach the caller of Load.
    /// </summary>
    private static byte[]? ReadEntry(ZipArchiveEntry entry)
    {
        try
        {
            using Stream stream = entry.Open();
            using MemoryStream buffer = new MemoryStream((int)entry.Length);

            stream.CopyTo(buffer);

            return buffer.ToArray();
        }
        catch (InvalidDataException)
        {
            return null; //  a corrupt entry in an otherwise good skin
        }
    }

    [GeneratedRegex(@"-?\d+")]
    private static partial Regex Number();
}
