using Lucent.Editor;
using Lucent.Editor.Stems;
using Xunit;

namespace Lucent.Tests.Editor;

public class StemTests
{
    [Fact]
    public void StemsAreSplitThroughTheModelAndKeptOrRemovedInTheEditor()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-stems-").FullName;
        Environment.SetEnvironmentVariable("LUCENT_STEM_MODEL", TinyStemModel.Write(Path.Combine(folder, "tiny.onnx")));
        var log = new List<string>();
        Assert.True(StemSelfTest.Run(log.Add) == 0, string.Join("\n", log));

        // Longer than a segment, so the pieces are laid back over each other.
        var music = Made.Tone(440, 0.5);
        foreach (var keep in new[] { "other", "vocals" })
        {
            var session = new EditSession(music);
            session.Apply(new StemsEffect([keep]), new FrameRange(0, 0), new Progress<double>(), CancellationToken.None);
            for (var i = 0; i < music.Frames; i += 97)
                Assert.Equal(music.Channels[1][i], session.Audio.Channels[1][i], 3);
        }
        Directory.Delete(folder, true);
    }
}
