/*
 * Encodes a synthetic 440 Hz tone with Mp3Writer.Encode and reads the result back two ways:
 * NLayer's MpegFile for decoded samples and NAudio's Mp3Frame for raw frame headers. Each test
 * instance gets its own temp folder, which Dispose deletes with everything in it. The tests check
 * the frame total passed to the progress callback, the decoded length and level, the bitrate of
 * every frame, the "Info" or "Xing" header frame, and that an already cancelled token throws.
 */
using Lucent.Export;
using Lucent.Mac.Export;
using NAudio.Wave;
using NLayer;
using Xunit;

namespace Lucent.Tests.Visuals;

/// <summary>
/// MP3 export through LAME, as the app hands Mp3Writer.Encode to the core's encoder. The build
/// places Debian's libmp3lame beside the app where Mp3Writer looks for it.
/// </summary>
public class Mp3ExportTests : IDisposable
{
    private const int Rate = 44100;
    /// <summary>
    /// xUnit builds a new instance for each test, so no two tests share a folder or see each
    /// other's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-mp3").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A 440 Hz tone at half scale, the given length and channels.</summary>
    private static ISampleProvider Tone(double seconds, int channels)
    {
        // Frames per channel. For one second, that is 44100 frames, so stereo needs 88200
        // interleaved floats, with every channel holding the same value.
        int frames = (int)(seconds * Rate);
        var samples = new float[frames * channels];
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++)
                samples[i * channels + c] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / Rate);
        // BufferLength holds the whole tone at 4 bytes a float, so the single AddSamples fits.
        // ReadFully false lets reads come back short once the buffer is drained, so the encoder
        // reaches an end instead of reading zero padding forever.
        var provider = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, channels))
        {
            BufferLength = samples.Length * 4,
            ReadFully = false,
        };
        // Copies the floats' bytes unchanged, which is the layout the IEEE float wave format
        // expects.
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        provider.AddSamples(bytes, 0, bytes.Length);
        return provider.ToSampleProvider();
    }

    /// <summary>
    /// Reads frame after frame until LoadFromStream returns null at the end of the stream.
    /// </summary>
    private static List<Mp3Frame> Frames(string path)
    {
        using var stream = File.OpenRead(path);
        var frames = new List<Mp3Frame>();
        while (Mp3Frame.LoadFromStream(stream) is { } frame)
            frames.Add(frame);
        return frames;
    }

    [Fact]
    public void ASongExportsToMp3AndDecodesBack()
    {
        Assert.True(Mp3Writer.IsLameAvailable);
        string path = Path.Combine(_folder, "tone.mp3");
        long written = 0;

        // Encode returns null on success. The callback adds up the frames reported, and these must
        // total one second per channel.
        Assert.Null(Mp3Writer.Encode(Tone(1, 2), path, Mp3Quality.Cbr128, frames => written += frames, CancellationToken.None));

        Assert.Equal(Rate, written);
        using var decoded = new MpegFile(path);
        Assert.Equal(Rate, decoded.SampleRate);
        Assert.Equal(2, decoded.Channels);
        // The buffer holds two seconds of interleaved stereo, leaving room for the encoder's extra
        // frames. read / 2 turns interleaved samples into frames.
        var samples = new float[Rate * 4];
        int read = decoded.ReadSamples(samples, 0, samples.Length);
        // The encoder adds its delay and padding, at most a few frames of 1152.
        Assert.InRange(read / 2, Rate, Rate + 4 * 1152);
        // Skips the first 4 × 1152 interleaved samples to get past the encoder delay, then
        // averages the squares of 44100 samples of steady tone.
        double rms = Math.Sqrt(samples.Take(read).Skip(4 * 1152).Take(Rate).Average(s => (double)s * s));
        Assert.InRange(rms, 0.3, 0.42); // 0.5 / √2 ≈ 0.354
    }

    [Fact]
    public void ConstantBitrateFramesAllHaveTheBitrateAsked()
    {
        string path = Path.Combine(_folder, "cbr.mp3");
        Mp3Writer.Encode(Tone(1, 2), path, Mp3Quality.Cbr256, null, CancellationToken.None);

        var frames = Frames(path);
        // One second at 1152 samples a frame is about 38 frames.
        Assert.True(frames.Count > 30);
        // The bitrate check covers every frame, the header frame included.
        Assert.All(frames, frame => Assert.Equal(256000, frame.BitRate));
        // LAME's header frame, written back over the first frame: "Info" for a constant bitrate.
        Assert.Contains("Info", System.Text.Encoding.ASCII.GetString(frames[0].RawData));
    }

    [Fact]
    public void VariableBitrateGetsItsHeaderFrame()
    {
        string path = Path.Combine(_folder, "vbr.mp3");
        Mp3Writer.Encode(Tone(1, 1), path, Mp3Quality.VbrV0, null, CancellationToken.None);

        var frames = Frames(path);
        Assert.Equal(ChannelMode.Mono, frames[0].ChannelMode);
        Assert.Contains("Xing", System.Text.Encoding.ASCII.GetString(frames[0].RawData));
    }

    [Fact]
    public void CancellingStopsTheEncode()
    {
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        // The token is cancelled before Encode is called.
        Assert.Throws<OperationCanceledException>(() => Mp3Writer.Encode(
            Tone(1, 2), Path.Combine(_folder, "cancelled.mp3"), Mp3Quality.Cbr128, null, cancel.Token));
    }
}
