/*
 * Writes a one-second mono tone at 22.05 kHz as a float WAV and reads it back through
 * RecordingAudio, which delivers 48 kHz stereo as 16-bit PCM and gives silence past the end of the
 * track.
 */
using Lucent.Export;
using Lucent.Tests.Audio;
using Xunit;

namespace Lucent.Tests.Export;

public class RecordingAudioTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-recording-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AMonoTrackAtAnOddRateIsReadAsStereoAt48k()
    {
        var path = Path.Combine(_folder, "mono.wav");
        var tone = new Tone(22050, 1, 1);
        AudioEncoder.Encode(tone, path, new ExportOptions { Format = ExportFormat.Wav, WavDepth = PcmDepth.Float32 }, tone.Frames, null, CancellationToken.None);

        using var audio = new RecordingAudio(path);
        Assert.Equal(48000, audio.SampleRate);
        Assert.Equal(1, audio.Duration.TotalSeconds, 2);
        var pcm = Array.Empty<byte>();
        // 60000 frames × 2 channels × 2 bytes makes 240000 bytes, and the request runs well past
        // the 48000 frames of the track.
        Assert.Equal(4 * 60000, audio.Read(60000, ref pcm));

        // The interleaved 16-bit samples are scaled to the range ±1.
        var samples = Enumerable.Range(0, 120000).Select(i => BitConverter.ToInt16(pcm, i * 2) / 32767f).ToArray();
        Assert.InRange(Listen.Pitch(samples, 2, 0, 48000), 436, 446);
        Assert.InRange(Listen.Pitch(samples, 2, 1, 48000), 436, 446);
        // Past the end of the track it is silence.
        Assert.All(samples[(48100 * 2)..], sample => Assert.Equal(0, sample));
        Assert.Equal(0, audio.Latest[^1]);
    }
}
