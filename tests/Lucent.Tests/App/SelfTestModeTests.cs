using Xunit;

namespace Lucent.Tests.App;

public class SelfTestModeTests
{
    /// <summary>
    /// The --self-test mode: every core self test, and the decoding of a made file given on the
    /// command line, run against the macOS stand-in. Nothing fails, macOS's Now Playing controls
    /// included: the track, its cover and the remote commands are read back from the stand-in.
    /// </summary>
    [Fact]
    public void SelfTestModeFindsNothingWrong()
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
        Assert.Empty(errors);
        Assert.Contains("Now Playing controls work: the track, its cover, and the remote commands.", said.ToString());
        Assert.Contains("Self-test passed.", said.ToString());
        Assert.Equal(0, result);
    }
}
