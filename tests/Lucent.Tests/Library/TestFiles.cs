using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace Lucent.Tests.Library;

/// <summary>
/// Small files the library tests make for themselves, and a data folder of their own: the app
/// keeps its data under the user's application data folder, which on Linux follows
/// XDG_CONFIG_HOME, so that is pointed at a fresh folder before any test runs.
/// </summary>
internal static class TestFiles
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "lucent-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string Folder(string name)
    {
        string folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A 16-bit stereo WAV of a quiet tone, <paramref name="seconds"/> long.</summary>
    public static string Wav(string path, double seconds = 1, int rate = 8000)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        int frames = (int)(seconds * rate);
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        int data = frames * 4;
        writer.Write("RIFF"u8); writer.Write(36 + data); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)2);
        writer.Write(rate); writer.Write(rate * 4); writer.Write((short)4); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(data);
        for (int i = 0; i < frames; i++)
        {
            short sample = (short)(3000 * Math.Sin(2 * Math.PI * 440 * i / rate));
            writer.Write(sample); writer.Write(sample);
        }
        return path;
    }

    /// <summary>A <see cref="Wav"/> with its tags set by <paramref name="tag"/> and saved into it.</summary>
    public static string Tagged(string path, Action<TagLib.Tag> tag, double seconds = 1, int rate = 8000)
    {
        Wav(path, seconds, rate);
        using var file = TagLib.File.Create(path);
        tag(file.Tag);
        file.Save();
        return path;
    }

    /// <summary>A 24-bit bottom-up BMP filled by <paramref name="colour"/>(x, y), as 0xRRGGBB.</summary>
    public static byte[] Bmp(int width, int height, Func<int, int, uint> colour)
    {
        int row = (width * 3 + 3) & ~3;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("BM"u8); writer.Write(54 + row * height); writer.Write(0); writer.Write(54);
        writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
        writer.Write(0); writer.Write(row * height); writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
        for (int y = height - 1; y >= 0; y--)
        {
            for (int x = 0; x < width; x++)
            {
                uint rgb = colour(x, y);
                writer.Write((byte)rgb); writer.Write((byte)(rgb >> 8)); writer.Write((byte)(rgb >> 16));
            }
            for (int pad = width * 3; pad < row; pad++) writer.Write((byte)0);
        }
        return stream.ToArray();
    }

    /// <summary>An album zip holding one short track, "01 Opening.wav", tagged by <paramref name="tag"/>.</summary>
    public static byte[] AlbumZip(string folder, Action<TagLib.Tag> tag)
    {
        var track = Tagged(Path.Combine(folder, "01 Opening.wav"), tag);
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(track, "01 Opening.wav");
        File.Delete(track);
        return zip.ToArray();
    }
}
