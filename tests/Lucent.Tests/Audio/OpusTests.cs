/*
 * Encodes a made 2 s tone to Opus and to Vorbis with libVLC, checking that OpusWaveStream decodes
 * and seeks the first and refuses the second.
 */
using Lucent.Audio;
using Xunit;

namespace Lucent.Tests.Audio;

public class OpusTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-opus-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void OpusDecodesToTheToneAndSeeks()
    {
        var opus = VlcMaker.Encode(VlcMaker.Wav(_folder), Path.Combine(_folder, "tone.opus"), "opus", "ogg");
        using var stream = new OpusWaveStream(opus);
        Assert.Equal(48000, stream.WaveFormat.SampleRate);
        // 0.25 s of shortness is allowed, as the encoder can lose the tail.
        Listen.AssertTone(stream, 2, 0.25);

        // Half way in, the next sample is where the tone is then.
        stream.Position = stream.WaveFormat.AverageBytesPerSecond / 2;
        Assert.Equal(stream.WaveFormat.AverageBytesPerSecond / 2, stream.Position);
        var rest = Tone.ReadAll(stream);
        // The frames left, stereo at 48 kHz, must run about half a second short of the whole: for
        // a 2 s stream, 1.45 to 1.55 s.
        Assert.InRange(rest.Length / 2 / 48000.0, stream.Length / (double)stream.WaveFormat.AverageBytesPerSecond - 0.55, stream.Length / (double)stream.WaveFormat.AverageBytesPerSecond - 0.45);
        Assert.InRange(Listen.Pitch(rest, 2, 0, 48000), 436, 446);
    }

    [Fact]
    public void OggThatIsNotOpusIsRefused()
    {
        var vorbis = VlcMaker.Encode(VlcMaker.Wav(_folder), Path.Combine(_folder, "tone.ogg"), "vorb", "ogg");
        Assert.Throws<InvalidDataException>(() => new OpusWaveStream(vorbis));
    }
}
