/*
 * Writes a 92 BPM track and tells TempoKeyFiller it was played. The test then waits for the Filled
 * event and checks the BPM and key tags written into the file.
 */
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Library;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Library;

[Collection("App data")]
public class TempoKeyFillerTests
{
    [Fact]
    public void APlayedSongGetsItsTempoAndKeyWrittenInTheBackground()
    {
        string path = Path.Combine(TestFiles.Folder("tempo"), "song.wav");
        WaveFileWriter.CreateWaveFile16(path, new AudioBufferSampleProvider(MusicSelfTest.MakeMusic(92, 0.05, 32, 2, minor: false)));
        var gate = new object();
        using var filled = new ManualResetEventSlim();
        // The first delegate answers false for every path, the second runs the write at once, and
        // the third runs each action under a lock on gate.
        using (var filler = new TempoKeyFiller(_ => false, (_, write) => write(), action => { lock (gate) action(); }))
        {
            filler.Filled += (_, _) => filled.Set();
            filler.OnPlay = true;
            filler.Played(path);
            // The sixty-second bound makes a stalled fill fail the test instead of hanging it.
            Assert.True(filled.Wait(TimeSpan.FromSeconds(60)));
            Assert.StartsWith("Filled in 1 song.", filler.Status);
        }

        var tags = TrackTags.Read(path).Values;
        Assert.Equal("92", tags[TagField.Bpm]);
        Assert.Equal("D", tags[TagField.Key]);
    }
}
