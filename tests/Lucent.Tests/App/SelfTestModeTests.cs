using Xunit;

namespace Lucent.Tests.App;

public class SelfTestModeTests
{
    /// <summary>
    /// The --self-test mode: every core self test, and the decoding of a made file given on the
    /// command line, run against the macOS stand-in. The one thing it reports is that macOS's Now
    /// Playing center can't be joined, which is how the stand-in answers (a Mac with nothing to
    /// show it on); nothing else fails.
    /// </summary>
    [Fact]
    public void SelfTestModeFindsNothingWrongButTheAbsentNowPlayingCenter()
    {
        string folder = Directory.CreateTempSubdirectory("lucent-selftest").FullName;
        string wav = Path.Combine(folder, "tone.wav");
        NAudio.Wave.WaveFileWriter.CreateWaveFile16(wav, new Lucent.Tests.Audio.Tone(44100, 2, 1.0));
        var said = new StringWriter();
        var console = Console.Out;
        Console.SetOut(said);
        int result;
        try { result = Lucent.Mac.SelfTest.Run([wav]); }
        finally { Console.SetOut(console); }

        var errors = said.ToString().Split('\n').Where(line => line.StartsWith("::error::")).ToList();
        Assert.Equal(["::error::Lucent couldn't join macOS's Now Playing controls (MediaPlayer.framework)."], errors);
        Assert.Contains("Self-test failed: 1 problem(s).", said.ToString());
        Assert.Equal(1, result);
    }
}
