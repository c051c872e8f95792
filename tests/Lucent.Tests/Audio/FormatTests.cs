using Lucent.Audio;
using Lucent.Export;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace Lucent.Tests.Audio;

public class FormatTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-formats-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The half-second 440 Hz tone FormatSelfTest listens for, made in `extension`'s format; what
    /// libVLC encodes gets a little silence after it, as its encoders drop the last tenth of a second or so.
    /// </summary>
    private string Make(string extension)
    {
        var made = Directory.CreateDirectory(Path.Combine(_folder, "made")).FullName;
        var tone = new OffsetSampleProvider(new Tone(44100, 2, 0.5, 440)) { LeadOut = TimeSpan.FromSeconds(extension is ".wav" or ".ape" ? 0 : 0.08) };
        var wav = Path.Combine(made, "tone.wav");
        AudioEncoder.Encode(tone, wav, new ExportOptions { Format = ExportFormat.Wav, WavDepth = PcmDepth.Int16 }, 0, null, CancellationToken.None);
        var target = Path.Combine(_folder, "tone" + extension);
        switch (extension)
        {
            case ".wav": File.Copy(wav, target); break;
            case ".flac":
                var flac = new Tone(44100, 2, 0.5, 440);
                AudioEncoder.Encode(flac, target, new ExportOptions { Format = ExportFormat.Flac }, flac.Frames, null, CancellationToken.None);
                break;
            case ".mp3": VlcMaker.Encode(wav, target, "mpga", "raw"); break;
            case ".ogg": VlcMaker.Encode(wav, target, "vorb", "ogg"); break;
            case ".opus": VlcMaker.Encode(wav, target, "opus", "ogg"); break;
            case ".m4a": VlcMaker.Encode(wav, target, "mp4a", "mp4"); break;
            // Monkey's Audio, by the encoder in Debian's libjmac-java.
            case ".ape": System.Diagnostics.Process.Start("java", ["-jar", "/usr/share/java/jmac.jar", "c2", wav, target])!.WaitForExit(); break;
        }
        Directory.Delete(made, true);
        return target;
    }

    [Theory]
    [InlineData(".wav", "PcmFileReader")]
    [InlineData(".flac", "")]
    [InlineData(".mp3", "")]
    [InlineData(".ogg", "VorbisWaveReader")]
    [InlineData(".opus", "OpusWaveStream")]
    [InlineData(".m4a", "")]
    [InlineData(".ape", "ApeReader")]
    public void EachFormatDecodesToItsTone(string extension, string reader)
    {
        Make(extension);
        var log = SelfTestRun.Passes(write => FormatSelfTest.Run(write, _folder));
        Assert.Contains(log, line => line.StartsWith($"Format tone{extension}: {reader}"));
    }

    /// <summary>
    /// With gapless play on, the player pre-opens the next track, an MP3 after a playing WAV,
    /// through the system decoder as the app joins it (AudioToolbox, libsndfile behind the
    /// stand-in): it is accepted, so the switch comes without a gap.
    /// </summary>
    [Fact]
    public async Task AnMp3IsPreOpenedToFollowAWavGaplessly()
    {
        string wav = Make(".wav"), mp3 = Make(".mp3");
        var decoder = AudioReaderFactory.OpenWithSystemDecoder;
        AudioReaderFactory.OpenWithSystemDecoder = path => new Lucent.Mac.Audio.MacAudioFileReader(path);
        try
        {
            bool queued = await Lucent.Tests.App.HeadlessApp.Session.Dispatch(() =>
            {
                using var player = new Lucent.Mac.Audio.AudioPlayer { Gapless = true };
                player.Load(wav);
                player.Play();
                return player.QueueNext(mp3);
            }, CancellationToken.None);
            Assert.True(queued, "the MP3 was refused as the next track");
        }
        finally { AudioReaderFactory.OpenWithSystemDecoder = decoder; }
    }
}
