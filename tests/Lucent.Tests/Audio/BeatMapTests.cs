using Lucent.Audio;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Audio;

public class BeatMapTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-beats-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ATracksBeatIsFoundFromItsFile()
    {
        // 40 s of a kick every beat at 128 BPM, louder on the first of each four, starting 0.3 s in,
        // at a rate that is no whole number of samples a hundredth of a second.
        const int rate = 22050;
        var samples = new float[rate * 40];
        for (var beat = 0; 0.3 + beat * 60 / 128.0 < 39.5; beat++)
        {
            var at = (int)((0.3 + beat * 60 / 128.0) * rate);
            for (var i = 0; i < rate / 8; i++)
                samples[at + i] = (beat % 4 == 0 ? 0.8f : 0.5f) * MathF.Exp(-i / (rate / 30f)) * MathF.Sin(2 * MathF.PI * 60 * i / rate);
        }
        var path = Path.Combine(_folder, "kicks.wav");
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 1)))
            writer.WriteSamples(samples, 0, samples.Length);

        var map = BeatMap.Analyze(path, CancellationToken.None);

        Assert.NotNull(map);
        Assert.Equal(128, map.Tempo, 0);
        Assert.All(map.Beats.Zip(map.Beats.Skip(1)), pair => Assert.InRange(pair.Second - pair.First, 0.455, 0.485));
        // The loud kicks start the bars.
        Assert.All(map.Downbeats, time => Assert.InRange(Math.Abs(Math.IEEERemainder(time - 0.3, 240 / 128.0)), 0, 0.015));
    }
}
