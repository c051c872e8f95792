/*
 * Runs the stem splitter end to end with the tiny generated ONNX model, which it finds through an
 * environment variable. It runs the self test, keeps one stem inside an edit session, and saves a
 * split as WAV files with set names and titles.
 */
using Lucent.Editor;
using Lucent.Editor.Stems;
using Lucent.Export;
using Xunit;

namespace Lucent.Tests.Editor;

public class StemTests
{
    [Fact]
    public void StemsAreSplitThroughTheModelKeptInTheEditorAndSaved()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-stems-").FullName;
        // The model path is passed through LUCENT_STEM_MODEL, which is set before anything here
        // loads the model.
        Environment.SetEnvironmentVariable("LUCENT_STEM_MODEL", TinyStemModel.Write(Path.Combine(folder, "tiny.onnx")));
        SelfTestRun.Passes(StemSelfTest.Run);

        // Longer than a segment, so the pieces are laid back over each other.
        var music = Made.Tone(440, 0.5);
        foreach (var keep in new[] { "other", "vocals" })
        {
            var session = new EditSession(music);
            session.Apply(new StemsEffect([keep]), new FrameRange(0, 0), new Progress<double>(), CancellationToken.None);
            // Either stem kept alone should rebuild the tone, so every 97th sample of the right
            // channel is compared to three decimal places.
            for (var i = 0; i < music.Frames; i += 97)
                Assert.Equal(music.Channels[1][i], session.Audio.Channels[1][i], 3);
        }

        var files = StemFiles.Save(StemModel.Splitter.Split(music), "/music/Song.flac", folder, new ExportOptions { Format = ExportFormat.Wav }, null, CancellationToken.None);
        Assert.Equal(["Song - Vocals.wav", "Song - Instruments.wav"], files.Select(Path.GetFileName));
        using (var vocals = TagLib.File.Create(files[0])) Assert.Equal("Song - Vocals", vocals.Tag.Title);
        Directory.Delete(folder, true);
    }
}
