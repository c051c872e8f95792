using Lucent.Audio;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Visualizer;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Visualizer;

public class AutoLandingTests
{
    /// <summary>On a mapped song the next preset lands on a downbeat, and the follower flashes on its beats.</summary>
    [Fact]
    public void CutsLandOnTheSongsBeats()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("lucent-landing").FullName, "92.wav");
        WaveFileWriter.CreateWaveFile16(path, new AudioBufferSampleProvider(MusicSelfTest.MakeMusic(92, 0.05, 32, 2, minor: false)));
        var map = BeatMap.Analyze(path, CancellationToken.None);
        Assert.NotNull(map);

        // The made song is quiet, so the interval runs half as long again before a cut is planned;
        // then it lands on a downbeat after the lead.
        Assert.Null(AutoLanding.Plan(map, 10, waited: 20, interval: 20, lead: 1));
        var (at, drop) = AutoLanding.Plan(map, 10, waited: 29, interval: 20, lead: 1)!.Value;
        Assert.False(drop);
        Assert.True(at >= 11);
        Assert.Contains(at, map.Downbeats);

        var follower = new SongFollower();
        var analyzer = new AudioAnalyzer();
        int beats = 0;
        for (int tick = 0; tick < 240; tick++)
        {
            follower.Update((map, 10 + tick / 60.0), 1 / 60f, analyzer);
            if (follower.BeatNow) beats++;
        }
        // Four seconds at 92 beats a minute.
        Assert.InRange(beats, 5, 7);
        Assert.True(follower.Mapped);
    }
}
