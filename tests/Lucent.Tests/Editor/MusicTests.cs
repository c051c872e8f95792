/*
 * Tests music analysis and loop export. It runs the built-in self test, detects tempo and beats in
 * a synthesized click track, and saves loops as WAV files that are named by bar count, tempo and
 * key and tagged to match.
 */
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Export;
using Xunit;

namespace Lucent.Tests.Editor;

public class MusicTests
{
    [Fact]
    public void MusicSelfTestPasses()
    {
        SelfTestRun.Passes(MusicSelfTest.Run);
    }

    [Fact]
    public void AClickTrackGivesItsTempoAndABeatOnEachClick()
    {
        const double tempo = 120;
        var samples = new float[Made.Rate * 20];
        // At 120 BPM a beat lasts 0.5 s, which is 22050 frames.
        var perBeat = 60 / tempo * Made.Rate;
        // The loop stops 2000 frames short of the end so that each 1000-frame click fits in the
        // buffer. Each click is a decaying 1.5 kHz burst, and every fourth one is louder.
        for (var beat = 0; beat * perBeat < samples.Length - 2000; beat++)
            for (var i = 0; i < 1000; i++)
                samples[(int)(beat * perBeat) + i] = (float)((beat % 4 == 0 ? 0.9 : 0.5) * Math.Exp(-i / 150.0) * Math.Sin(2 * Math.PI * 1500 * i / Made.Rate));

        var analysis = MusicAnalysis.Analyze(new AudioBuffer([samples], Made.Rate));

        var grid = analysis.Grid!;
        Assert.Equal(tempo, grid.Tempo, 0);
        Assert.StartsWith("120 BPM", analysis.Summary);
        // Every detected beat must fall within 5 ms (220.5 frames) of the nearest whole multiple
        // of the beat length.
        Assert.All(grid.Beats, b => Assert.InRange(Math.Abs(b - Math.Round(b / perBeat) * perBeat), 0, 0.005 * Made.Rate));
    }

    [Fact]
    public void LoopsAreSavedOnePerFileNamedAndTaggedWithTempoAndKey()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-loops-").FullName;
        try
        {
            var audio = Made.Tone(440, 8);
            var grid = BeatGrid.Steady(120, 0, audio.Frames, Made.Rate);
            // The second value is a length. At 120 BPM, 2 s is four beats, one bar, and 4 s is
            // eight beats, two bars, which the file names and the 4-second duration check below
            // expect.
            var loops = new[] { new FrameRange(0, Made.Rate * 2), new FrameRange(Made.Rate * 2, Made.Rate * 4) };

            var written = LoopFiles.Save(audio, loops, "/music/Song.flac", folder, new ExportOptions { Format = ExportFormat.Wav },
                grid, new MusicalKey(9, true, 1), null, CancellationToken.None);

            Assert.Equal(["Song - loop 1 - 1 bar, 120 BPM, Am.wav", "Song - loop 2 - 2 bars, 120 BPM, Am.wav"], written.Select(Path.GetFileName));
            using var second = TagLib.File.Create(written[1]);
            Assert.Equal(120u, second.Tag.BeatsPerMinute);
            Assert.Equal("Am", second.Tag.InitialKey);
            Assert.Equal(4, second.Properties.Duration.TotalSeconds, 1);
        }
        finally { Directory.Delete(folder, true); }
    }
}
