/*
 * Builds classic skin archives in memory and loads them, checking the skin's name, sheets and
 * visualizer colours, drawing sprites and the whole player from the sheets, refusing an archive
 * with no main window bitmap, and filling missing sheets from the built-in skin. Every test loads
 * from a fresh stream over bytes from Wsz.
 */
using System.IO.Compression;
using Lucent.Audio;
using Lucent.ClassicSkins;
using Xunit;

namespace Lucent.Tests.Library;

public class ClassicSkinTests
{
    /// <summary>
    /// Zips a main bitmap whose colour changes at x=100, a one-colour button sheet and a two-line
    /// visualizer colour file; withMain false leaves the main bitmap out.
    /// </summary>
    static byte[] Wsz(bool withMain = true)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable once the archive is disposed, and disposing the
        // archive before ToArray writes out the zip's closing records, so the returned bytes are a
        // complete archive.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string name, byte[] data)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(data);
            }
            // Packed one folder down, as many skins are.
            if (withMain) Add("MySkin/Main.bmp", TestFiles.Bmp(275, 116, (x, y) => x < 100 ? 0x102030u : 0x405060u));
            Add("MySkin/cbuttons.bmp", TestFiles.Bmp(136, 36, (x, y) => 0xAA0000u));
            Add("MySkin/viscolor.txt", "255,0,0 // red\n0, 255, 0\n"u8.ToArray());
        }
        return stream.ToArray();
    }

    [Fact]
    public void ASkinLoadsAndItsSpritesDraw()
    {
        using var file = new MemoryStream(Wsz());
        var skin = ClassicSkin.Load(file, "MySkin", null);

        Assert.Equal("MySkin", skin.Name);
        Assert.NotNull(skin.Sheet("main"));
        Assert.Equal(0xFFFF0000u, skin.VisColors[0]);
        Assert.Equal(0xFF00FF00u, skin.VisColors[1]);

        var canvas = new SkinCanvas(300, 120);
        canvas.Draw(skin, ClassicSprites.Main, 10, 2);
        // Main drawn at (10, 2) puts its pixel (0,0) at index 2 * 300 + 10 of the 300-wide canvas,
        // and the 0x102030 source colour comes back with 0xFF alpha. The second check lands at
        // sheet x=150, past the change at 100, so it gets the other colour.
        Assert.Equal(0xFF102030u, canvas.Pixels[2 * 300 + 10]);
        Assert.Equal(0xFF405060u, canvas.Pixels[50 * 300 + 10 + 150]);
        Assert.Equal(0u, canvas.Pixels[0]);

        // The whole player window draws from the skin's sheets.
        var player = new ClassicPlayer(skin, new AudioCapture());
        player.Render();
        Assert.Equal(0xFF405060u, player.Pixels[60 * 275 + 200]);
    }

    [Fact]
    public void AZipWithoutAMainWindowIsNoSkin()
    {
        using var file = new MemoryStream(Wsz(withMain: false));
        Assert.Throws<InvalidDataException>(() => ClassicSkin.Load(file, "Broken", null));
    }

    [Fact]
    public void TheBuiltInSkinFillsWhatASkinLacks()
    {
        var builtIn = ClassicSkinLibrary.Default;
        Assert.Equal(ClassicSkinLibrary.DefaultName, builtIn.Name);
        Assert.All(ClassicSkin.SheetNames.Where(name => name != "nums_ex"), name => Assert.NotNull(builtIn.Sheet(name)));

        using var file = new MemoryStream(Wsz());
        var skin = ClassicSkin.Load(file, "MySkin", builtIn);
        // The skin's own buttons, and the built-in numbers and text it has none of.
        Assert.Equal(0xFFAA0000u, skin.Sheet("cbuttons")![0, 0]);
        Assert.Same(builtIn.Sheet("text"), skin.Sheet("text"));
        var canvas = new SkinCanvas(40, 10);
        canvas.Text(skin, "ab", 0, 0, 40);
        var font = builtIn.Sheet("text")!;
        // The two font columns differ, so these checks would fail if the text were drawn shifted
        // by a column.
        Assert.Equal(font[1, 0], canvas.Pixels[1]);
        Assert.NotEqual(font[0, 0], font[1, 0]);
        // "b" starts one glyph further on, at the font's second column.
        Assert.Equal(font[5, 0], canvas.Pixels[5]);
    }
}
