using Lucent.Audio;
using Lucent.Settings;
using Xunit;

namespace Lucent.Tests.Audio;

public class EqualizerTests
{
    /// <summary>The level, in dB, of a mono tone once it has played through the equalizer.</summary>
    private static double Heard(EqualizerSettings settings, double hertz)
    {
        var equalizer = new Equalizer();
        equalizer.Apply(settings);
        var output = equalizer.Attach(new Tone(48000, 1, 1, hertz, 0.1f));
        var samples = new float[48000];
        output.Read(samples, 0, samples.Length);
        double sum = samples.Skip(24000).Sum(sample => (double)sample * sample);
        return 10 * Math.Log10(sum / 24000);
    }

    [Fact]
    public void APresetLoadsAndShapesTheSound()
    {
        // Gains saved for no layout: the preset's curve is what the sliders take.
        var boost = new EqualizerSettings { PresetName = "Bass Boost", Gains = [] };
        var flat = new EqualizerSettings();
        var gains = Equalizer.SliderGains(boost, EqualizerBands.Classic);
        Assert.InRange(gains[1], 6, 7.5);
        Assert.Equal(0, gains[^1]);

        double bass = Heard(boost, 62) - Heard(flat, 62);
        double treble = Heard(boost, 4000) - Heard(flat, 4000);
        Assert.InRange(bass - treble, 4.5, 8.5);
    }

    [Fact]
    public void EqualizerSelfTestPasses()
    {
        SelfTestRun.Passes(EqualizerSelfTest.Run);
    }
}
