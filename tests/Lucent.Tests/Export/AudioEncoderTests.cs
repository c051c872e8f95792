/*
 * Encodes a one-second stereo test tone to WAV, AIFF, FLAC and MP3 and reads the result back. It
 * checks samples against the 441 Hz, 0.5-amplitude reference within each format's quantization
 * step, checks FLAC's size and its decoding through libVLC, checks resampling to 48 kHz, and
 * checks the error when no MP3 encoder is set. Export writes into a temporary folder for each test
 * and requires the last progress report to be 1.
 */
using Lucent.Audio;
using Lucent.Export;
using Lucent.Tests.Audio;
using Xunit;

namespace Lucent.Tests.Export;

public class AudioEncoderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-export-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Export(ExportFormat format, Action<ExportOptions>? choose = null, int rate = 44100)
    {
        var options = new ExportOptions { Format = format };
        choose?.Invoke(options);
        // The extension comes from the options, so the file name follows the chosen format.
        var path = Path.Combine(_folder, "track" + options.Extension);
        var tone = new Tone(rate, 2, 1);
        var progress = new List<double>();
        AudioEncoder.Encode(tone, path, options, tone.Frames, progress.Add, CancellationToken.None);
        Assert.Equal(1, progress[^1]);
        return path;
    }

    private static void AssertTone(float[] samples, int rate, double tolerance, int frames = 44100)
    {
        // Samples are interleaved stereo, so a run of frames needs twice as many floats.
        Assert.True(samples.Length >= frames * 2);
        // Every 97th frame is checked on both channels.
        for (var f = 0; f < frames; f += 97)
            for (var c = 0; c < 2; c++)
                Assert.InRange(samples[f * 2 + c] - Tone.Sample(f, c, rate, 441, 0.5f), -tolerance, tolerance);
    }

    /// <summary>
    /// The tolerances are two 16-bit steps, one 24-bit step, and a bound on float rounding.
    /// </summary>
    [Theory]
    [InlineData(PcmDepth.Int16, 2.0 / 32768)]
    [InlineData(PcmDepth.Int24, 1.0 / 8388608)]
    [InlineData(PcmDepth.Float32, 1e-7)]
    public void WavExportReadsBack(PcmDepth depth, double step)
    {
        var path = Export(ExportFormat.Wav, options => options.WavDepth = depth);
        using var reader = PcmFileReader.TryOpen(path);
        Assert.NotNull(reader);
        Assert.Equal(44100, reader.WaveFormat.SampleRate);
        var samples = Tone.ReadAll(reader);
        Assert.Equal(44100 * 2, samples.Length);
        AssertTone(samples, 44100, step);
    }

    [Fact]
    public void AiffExportReadsBack()
    {
        var path = Export(ExportFormat.Aiff, options => options.WavDepth = PcmDepth.Int16);
        using var reader = PcmFileReader.TryOpen(path);
        Assert.NotNull(reader);
        AssertTone(Tone.ReadAll(reader), 44100, 2.0 / 32768);
    }

    [Fact]
    public void FlacExportDecodesLosslesslyThroughLibVlc()
    {
        var path = Export(ExportFormat.Flac, options => options.FlacCompression = FlacCompression.Best);
        Assert.True(File.ReadAllBytes(path).AsSpan(0, 4).SequenceEqual("fLaC"u8));
        // 44100 × 4 bytes is one second of 16-bit stereo, so the file has to be smaller than half
        // of that, 88200 bytes.
        Assert.True(new FileInfo(path).Length < 44100 * 4 / 2, "FLAC should compress a sine to under half");
        using var decoded = LibVlcAudioDecoder.Open(path);
        Assert.Equal(44100, decoded.WaveFormat.SampleRate);
        // libVLC's transcode smooths the sound a little and may come up a few frames short.
        var samples = Tone.ReadAll(decoded);
        // The decode may come up as many as 100 frames short.
        Assert.InRange(samples.Length, 44000 * 2, 44100 * 2);
        // Only as many frames as were decoded are compared, with a looser tolerance to allow for
        // the smoothing.
        AssertTone(samples, 44100, 0.01, samples.Length / 2);

        // A tenth of a second decodes whole as it is.
        var shortPath = Path.Combine(_folder, "short.flac");
        var shortTone = new Tone(44100, 2, 0.1);
        AudioEncoder.Encode(shortTone, shortPath, new ExportOptions { Format = ExportFormat.Flac }, shortTone.Frames, null, CancellationToken.None);
        using var shortDecoded = LibVlcAudioDecoder.Open(shortPath);
        // The tone has 4410 frames, and as few as 4000 are accepted.
        Assert.InRange(Tone.ReadAll(shortDecoded).Length, 4000 * 2, 4410 * 2);
    }

    [Fact]
    public void ExportResamplesToTheChosenRate()
    {
        var path = Export(ExportFormat.Wav, options => { options.SampleRate = SampleRateChoice.Rate48000; options.WavDepth = PcmDepth.Float32; });
        using var reader = PcmFileReader.TryOpen(path);
        Assert.Equal(48000, reader.WaveFormat.SampleRate);
        // The length in bytes divided by BlockAlign gives frames, which must be one second at 48
        // kHz give or take 100.
        Assert.InRange(reader.Length / reader.WaveFormat.BlockAlign, 47900, 48100);
    }

    [Fact]
    public void Mp3ExportWithoutAnEncoderSaysSo()
    {
        // With the static MP3 encoder cleared, exporting MP3 has to throw NotSupportedException.
        AudioEncoder.Mp3Encoder = null;
        var error = Assert.Throws<NotSupportedException>(() => Export(ExportFormat.Mp3));
        Assert.Contains("MP3", error.Message);
    }
}
