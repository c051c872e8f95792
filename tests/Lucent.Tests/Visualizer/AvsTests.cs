using System.Text;
using Lucent.Visualizer;
using Lucent.Visualizer.Avs;
using Lucent.Visualizer.MilkDrop;
using Xunit;

namespace Lucent.Tests.Visualizer;

public class AvsTests
{
    /// <summary>Writes .avs presets as AVS saves them: the signature, the main list's mode byte, then each effect's id, size and config.</summary>
    private sealed class PresetWriter
    {
        private readonly MemoryStream _data = new();

        public PresetWriter(byte mode)
        {
            _data.Write(Encoding.ASCII.GetBytes("Nullsoft AVS Preset 0.2\x1A"));
            _data.WriteByte(mode);
        }

        public PresetWriter Effect(int id, byte[] config)
        {
            _data.Write(BitConverter.GetBytes(id));
            _data.Write(BitConverter.GetBytes(config.Length));
            _data.Write(config);
            return this;
        }

        /// <summary>A plugin effect: the plugin id, its 32-byte name, then the size and config.</summary>
        public PresetWriter Ape(string name, byte[] config)
        {
            _data.Write(BitConverter.GetBytes(AvsEffects.ApeId));
            _data.Write(Encoding.ASCII.GetBytes(name.PadRight(32, '\0')));
            _data.Write(BitConverter.GetBytes(config.Length));
            _data.Write(config);
            return this;
        }

        public byte[] Bytes => _data.ToArray();
    }

    private static byte[] Config(params object[] fields)
    {
        var data = new MemoryStream();
        foreach (var field in fields)
        {
            switch (field)
            {
                case int value: data.Write(BitConverter.GetBytes(value)); break;
                case byte value: data.WriteByte(value); break;
                // A length that counts the terminating zero, then the text.
                case string text:
                    data.Write(BitConverter.GetBytes(text.Length + 1));
                    data.Write(Encoding.Latin1.GetBytes(text + "\0"));
                    break;
                case byte[] raw: data.Write(raw); break;
            }
        }
        return data.ToArray();
    }

    // Simple spectrum (0): solid analyzer, both channels, centred; one colour, white.
    private static byte[] Spectrum => Config(40, 1, 0xFFFFFF);

    // Dynamic Shift (42): new-style config (1), init, frame and beat code, then blend and subpixel.
    private static byte[] Shift(string frame) => Config((byte)1, "", frame, "", 0, 0);

    private static string Save(byte[] data, string name = "Test.avs")
    {
        string folder = Directory.CreateTempSubdirectory("lucent-avs").FullName;
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static AvsVisual LoadVisual(string path) => AvsVisual.Load(PresetSource.Load(path, PresetSource.ReadCode(path)));

    private static int Lit(uint[] pixels) => pixels.Count(pixel => (pixel & 0xFFFFFF) != 0);

    /// <summary>Reads a made .avs preset and renders frames in software, under quiet and then loud audio.</summary>
    [Fact]
    public void PresetRendersPixelsThatMoveWithTheAudio()
    {
        string path = Save(new PresetWriter(1)
            .Effect(0, Spectrum)
            .Effect(42, Shift("x = getspec(0.05, 0.1, 0) * 20; y = 0;"))
            .Bytes);
        AvsVisual visual = LoadVisual(path);
        Assert.Empty(visual.Notes);

        var analyzer = new AudioAnalyzer();
        uint[] quiet = [];
        int quietLit = 0;
        for (int frame = 0; frame < 20; frame++)
        {
            TestAudio.Feed(analyzer, frame, loud: frame >= 10);
            uint[] pixels = visual.Draw(analyzer, frame, 96, 64, frame / 60.0, 0f, modern: true);
            Assert.Equal(96 * 64, pixels.Length);
            if (frame == 9)
            {
                quiet = (uint[])pixels.Clone();
                quietLit = Lit(quiet);
            }
        }

        uint[] loud = visual.Draw(analyzer, 20, 96, 64, 20 / 60.0, 0f, modern: true);
        Assert.True(Lit(loud) > quietLit + 100, $"{quietLit} pixels lit when quiet, {Lit(loud)} when loud");
        Assert.NotEqual(quiet, loud);
        Assert.All(loud, pixel => Assert.Equal(0xFF000000u, pixel & 0xFF000000u));
    }

    [Fact]
    public void MissingEffectsAndBadCodeAreNotedAndLeftOut()
    {
        var preset = AvsPreset.Parse(new PresetWriter(1)
            .Effect(10, Config(0))                       // SVP Loader: not in Lucent
            .Effect(42, Shift("x = (1 + ;"))
            .Effect(0, Spectrum)
            .Bytes, "Notes");
        var runner = new AvsPresetRunner(preset, new EelGlobals());

        Assert.Contains(runner.Warnings, warning => warning.Contains("Render / SVP Loader isn't available"));

        float[] loud = TestAudio.Window(0, loud: true);
        runner.Audio.Update(loud, loud, _ => 1f);
        Assert.True(runner.Render(64, 48, 0));
        // The shift's code compiles on its first frame; it is left out and the spectrum still draws.
        Assert.Contains(runner.Warnings, warning => warning.Contains("didn't compile"));
        Assert.Contains(runner.Picture, pixel => pixel != 0);
    }

    [Fact]
    public void FileWithoutTheSignatureIsRefused()
        => Assert.Throws<FormatException>(() => AvsPreset.Parse(Encoding.ASCII.GetBytes("Not an AVS preset at all, no."), "Bad"));

    [Fact]
    public void PictureEffectShowsTheBitmapBesideThePreset()
    {
        // A 2x2, 24-bit bitmap: rows are stored bottom first, each pixel blue, green, red, rows padded to 4 bytes.
        byte[] bitmap = Config(
            (byte)'B', (byte)'M', 70, 0, 54, 40, 2, 2, (byte)1, (byte)0, (byte)24, (byte)0, 0, 16, 0, 0, 0, 0,
            new byte[] { 0x00, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0, 0,     // bottom row: red, green
                         0xFF, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0, 0 });  // top row: blue, white
        string path = Save(new PresetWriter(1)
            // Picture (34): enabled, no blend, no average, no adapt, persist, file name, ratio, axis.
            .Effect(34, Config(1, 0, 0, 0, 6, Encoding.Latin1.GetBytes("pics\\Tiles.BMP\0"), 0, 0))
            .Bytes);
        string pictures = Path.Combine(Path.GetDirectoryName(path)!, "pics");
        Directory.CreateDirectory(pictures);
        File.WriteAllBytes(Path.Combine(pictures, "tiles.bmp"), bitmap);

        AvsVisual visual = LoadVisual(path);
        Assert.Empty(visual.Notes);
        uint[] pixels = visual.Draw(new AudioAnalyzer(), 0, 32, 32, 0, 0f, modern: false);

        Assert.Equal(0x0000FFu, pixels[0]);                 // top left: blue
        Assert.Equal(0xFFFFFFu, pixels[31]);                // top right: white
        Assert.Equal(0xFF0000u, pixels[31 * 32]);           // bottom left: red
        Assert.Equal(0x00FF00u, pixels[32 * 32 - 1]);       // bottom right: green
    }

    [Fact]
    public void ColorReductionWithAShortConfigKeepsSevenLevels()
    {
        var preset = AvsPreset.Parse(new PresetWriter(1)
            .Effect(25, Config(1, 0xFFFFFF))                  // Clear Screen: enabled, white
            .Ape("Color Reduction", Config())                 // no settings at all
            .Bytes, "Reduced");
        var runner = new AvsPresetRunner(preset, new EelGlobals());

        Assert.True(runner.Render(32, 32, 0));
        Assert.All(runner.Picture, pixel => Assert.Equal(0xFEFEFE, pixel));
    }

    /// <summary>Text running off the bottom right corner is clipped there, not left out.</summary>
    [Fact]
    public void TextOverTheBottomRightCornerIsClipped()
    {
        // Text (28): enabled, white, no blends, not on beat, no blanks, fixed place, top left aligned, the two
        // speeds, empty font records, the word, no outline, outline colour, then shifted 90% right and down.
        var preset = AvsPreset.Parse(new PresetWriter(1)
            .Effect(28, Config(1, 0xFFFFFF, 0, 0, 0, 0, 0, 0, 0, 15, 15, new byte[120], "M", 0, 0, 90, 90))
            .Bytes, "Corner");
        var runner = new AvsPresetRunner(preset, new EelGlobals());

        Assert.True(runner.Render(64, 48, 0));
        Assert.DoesNotContain(runner.Warnings, warning => warning.Contains("went wrong"));
        // The M's left stroke starts at x 57 and runs down past the last row.
        Assert.Equal(0xFFFFFF, runner.Picture[47 * 64 + 57]);
    }

    [Fact]
    public void VideoDelayHoldsBackTheFramesItIsSetTo()
    {
        var preset = AvsPreset.Parse(new PresetWriter(1)
            .Effect(25, Config(1, 0xFFFFFF))                  // Clear Screen: enabled, white
            .Ape("Plugin04: Video Delay", Config(1, 0, 2))    // enabled, counted in frames, two of them
            .Bytes, "Delayed");
        var runner = new AvsPresetRunner(preset, new EelGlobals());

        for (int frame = 0; frame < 2; frame++)
        {
            Assert.True(runner.Render(32, 32, frame));
            Assert.All(runner.Picture, pixel => Assert.Equal(0, pixel));
        }

        Assert.True(runner.Render(32, 32, 2));
        Assert.All(runner.Picture, pixel => Assert.Equal(0xFFFFFF, pixel));
    }
}
