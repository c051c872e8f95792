using Lucent.Visualizer;
using Lucent.Visualizer.MilkDrop;
using Xunit;

namespace Lucent.Tests.Visualizer;

public class MilkDropTests
{
    private const string Preset =
        "[preset00]\n" +
        "MILKDROP_PRESET_VERSION=201\n" +
        "fDecay=0.98\n" +
        "zoom=1.0\n" +
        "per_frame_init_1=q2 = 5;\n" +
        "per_frame_1=q1 = bass;\n" +
        "per_frame_2=q3 = q2 + frame;\n" +
        "per_pixel_1=dx = 0.02 * q1 * x;\n" +
        "per_pixel_2=zoom = 1 + 0.05 * q1 * rad;\n";

    private static MilkFrameInput Input(int frame) => new(frame / 60.0, 1 / 60.0, 0, 320, 240, 32, 24);

    /// <summary>Reads a .milk preset and runs its equations over frames of quiet, then loud, audio.</summary>
    [Fact]
    public void PresetEquationsMoveWithTheAudio()
    {
        var preset = MilkPreset.Parse(Preset, "Test preset");
        var runner = new MilkPresetRunner(preset, new EelGlobals());
        var analyzer = new AudioAnalyzer();
        var audio = new MilkAudio();
        Assert.Empty(runner.Warnings);

        float quietQ1 = 0, quietX = 0;
        // Long enough quiet for the bands' baseline to settle, then a few frames of music.
        for (int frame = 0; frame < 130; frame++)
        {
            bool loud = frame >= 120;
            TestAudio.Feed(analyzer, frame, loud);
            audio.Update(analyzer, 1 / 60.0);
            runner.Render(Input(frame), audio);

            // q2 set once by the init equations, and q3 counting the frames, reach the shader constants.
            Assert.Equal(5f, runner.Constants[44 + 1]);
            Assert.Equal(5f + frame, runner.Constants[44 + 2]);
            if (frame == 119)
            {
                quietQ1 = runner.Constants[44];
                quietX = runner.Mesh[2];
            }
        }

        float loudQ1 = runner.Constants[44];
        // Bass rises many times over its quiet level, and the per-pixel equations move the mesh with it.
        Assert.True(loudQ1 > quietQ1 * 10, $"q1 went from {quietQ1} to {loudQ1}");
        Assert.NotEqual(quietX, runner.Mesh[2]);
        Assert.All(runner.Mesh, value => Assert.True(float.IsFinite(value)));
    }

    [Fact]
    public void EquationsThatDoNotCompileAreWarnedAboutAndLeftOut()
    {
        var preset = MilkPreset.Parse(
            "per_frame_init_1=q2 = 4;\n" +
            "per_frame_1=q1 = (bass + ;\n", "Broken");
        var runner = new MilkPresetRunner(preset, new EelGlobals());

        Assert.Contains(runner.Warnings, warning => warning.StartsWith("Per-frame equations were left out"));
        runner.Render(Input(0), new MilkAudio());
        // The block that compiled still runs.
        Assert.Equal(4f, runner.Constants[44 + 1]);
    }

    [Fact]
    public void TextWithNoSettingsIsNotAPreset()
        => Assert.Throws<FormatException>(() => MilkPreset.Parse("[preset00]\n// nothing here\n", "Empty"));

    [Fact]
    public void EquationLinesRunInTheirNumberedOrder()
    {
        var preset = MilkPreset.Parse("per_frame_10=q1 = q1 * 2;\nper_frame_2=q1 = 3;\n", "Order");
        var runner = new MilkPresetRunner(preset, new EelGlobals());
        runner.Render(Input(0), new MilkAudio());
        Assert.Equal(6f, runner.Constants[44]);
    }
}
