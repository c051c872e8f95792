/*
 * Converts a one-second WAV made for the test to FLAC through FileConverter with a single volume
 * step, then checks the destination path and the decoded level, pitch and length.
 */
using Lucent.Audio;
using Lucent.Export;
using Lucent.Tests.Audio;
using Xunit;

namespace Lucent.Tests.Export;

public class ConvertTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-convert-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task AWavConvertsToFlacThroughItsSteps()
    {
        var source = VlcMaker.Wav(_folder, 1, 44100);
        var options = new ExportOptions { Format = ExportFormat.Flac };
        // The destination is derived from the source and the options: the same folder and base
        // name, with the .flac extension, as asserted below.
        var job = new ConvertJob(source, FileConverter.DestinationFor(source, options), false);
        // -6 dB is close to halving the amplitude, which is why the peak must fall between 0.22
        // and 0.28.
        var steps = new List<ProcessingStep> { new() { Kind = ProcessingKind.Volume, Value = -6 } };

        var results = await FileConverter.ConvertAsync([job], options, null, CancellationToken.None, steps);

        Assert.Null(results[0].Error);
        Assert.Equal(Path.Combine(_folder, "tone-44100.flac"), job.Destination);
        using var decoded = AudioReaderFactory.Open(job.Destination);
        var samples = Tone.ReadAll(decoded);
        // Half the level of the made tone, still at its pitch.
        Assert.InRange(Listen.Peak(samples), 0.22, 0.28);
        Assert.InRange(Listen.Pitch(samples, 2, 0, 44100), 436, 446);
        // Dividing the sample count by two channels and then by the rate gives the duration, which
        // must fall between 0.95 and 1.01 s.
        Assert.InRange(samples.Length / 2 / 44100.0, 0.95, 1.01);
    }
}
