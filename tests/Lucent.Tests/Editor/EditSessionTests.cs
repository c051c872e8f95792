/*
 * Drives EditSession through edits on made audio and checks samples, frame counts, markers and the
 * undo history after each step. It also checks how AudioFileLoader opens a WAV and how the
 * FadeShapes gains run.
 */
using Lucent.Editor;
using Lucent.Editor.Effects;
using Lucent.Tests.Audio;
using Xunit;

namespace Lucent.Tests.Editor;

public class EditSessionTests
{
    /// <summary>
    /// A Progress with no handler, so effect reports go nowhere.
    /// </summary>
    private static readonly IProgress<double> Quiet = new Progress<double>();

    [Fact]
    public void CutPasteUndoAndRedoMoveTheSamples()
    {
        // The asserts read frame i of this ramp as i/1000 on both channels.
        var session = new EditSession(Made.Ramp(1000));

        // Cut is a copy, then a delete.
        var clip = session.Copy(new FrameRange(100, 50));
        // Deleting 50 frames at 100 leaves 950, with old frame 150 now at 100.
        session.Delete(new FrameRange(100, 50), "Cut");
        Assert.Equal(950, session.Audio.Frames);
        Assert.Equal(150 / 1000f, session.Audio.Channels[0][100]);

        // An empty range pastes without replacing anything; the clip's first sample, old frame
        // 100, lands at frame 0.
        var pasted = session.Paste(new FrameRange(0, 0), clip);
        Assert.Equal(new FrameRange(0, 50), pasted);
        Assert.Equal(1000, session.Audio.Frames);
        Assert.Equal(100 / 1000f, session.Audio.Channels[1][0]);

        session.Undo();
        Assert.Equal(950, session.Audio.Frames);
        session.Undo();
        Assert.Equal(1000, session.Audio.Frames);
        Assert.Equal(100 / 1000f, session.Audio.Channels[0][100]);
        // After two undos only the opening step remains, and it cannot be undone.
        Assert.False(session.CanUndo);

        // Redo restores the cut; the paste stays in History, marked undone.
        session.Redo();
        Assert.Equal(950, session.Audio.Frames);
        Assert.Equal(["Opened", "Cut", "Paste"], session.History.Select(h => h.Description));
        Assert.Equal([false, false, true], session.History.Select(h => h.IsUndone));
    }

    [Fact]
    public void AFileIsOpenedIntoASessionAtItsOwnRate()
    {
        var folder = Directory.CreateTempSubdirectory("lucent-open-").FullName;
        var path = VlcMaker.Wav(folder, 1, 48_000);

        var (audio, source, downmixed) = AudioFileLoader.Load(path, null, CancellationToken.None);
        Directory.Delete(folder, true);

        Assert.Equal((48_000, 2, 16, false), (source.SampleRate, source.Channels, source.BitsPerSample, downmixed));
        var session = new EditSession(audio);
        Assert.Equal(48_000, session.Audio.Frames);
        // Three decimals allow for the 16-bit rounding of the file.
        Assert.Equal(Tone.Sample(1000, 1, 48_000, 441, 0.5f), session.Audio.Channels[1][1000], 3);
    }

    [Fact]
    public void PasteOverASelectionReplacesIt()
    {
        var session = new EditSession(Made.Ramp(1000));
        var clip = session.Copy(new FrameRange(0, 10));

        // 100 selected frames give way to 10 pasted: 1000 - 100 + 10 = 910, and old frame 600
        // follows at 510.
        var range = session.Paste(new FrameRange(500, 100), clip);

        Assert.Equal(new FrameRange(500, 10), range);
        Assert.Equal(910, session.Audio.Frames);
        Assert.Equal(0f, session.Audio.Channels[0][500]);
        Assert.Equal(600 / 1000f, session.Audio.Channels[0][510]);
        Assert.Equal("Paste over selection", session.UndoDescription);
    }

    [Fact]
    public void AnEffectOnOneChannelLeavesTheOtherAndIsOneUndoableStep()
    {
        var session = new EditSession(Made.Ramp(1000));

        // An empty range with a channel covers the whole length, here 0 to 1000, on that channel
        // only.
        var (range, _) = session.Apply(new InvertEffect(), new FrameRange(0, 0), Quiet, CancellationToken.None, channel: 1);

        Assert.Equal(new FrameRange(0, 1000), range);
        Assert.Equal(0.5f, session.Audio.Channels[0][500]);
        Assert.Equal(-0.5f, session.Audio.Channels[1][500]);
        Assert.Equal("Invert polarity (right)", session.UndoDescription);
        session.Undo();
        Assert.Equal(0.5f, session.Audio.Channels[1][500]);
    }

    [Fact]
    public void ALengthChangingEffectIsRefusedOnOneChannel()
    {
        var session = new EditSession(Made.Tone(440, 0.5));

        Assert.Throws<EditException>(() =>
            session.Apply(new TempoEffect(2, keepPitch: false), new FrameRange(0, 0), Quiet, CancellationToken.None, channel: 0));
        // The refused effect leaves nothing to undo.
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void MarkersMoveWithTheAudioAroundThemAndUndo()
    {
        var session = new EditSession(Made.Ramp(1000));
        session.AddMarker(800, "Drop");
        session.AddMarker(200, "Verse");
        Assert.Equal(["Verse", "Drop"], session.Markers.Select(m => m.Name));

        // Frames 300 to 399 go, so Drop moves from 800 to 700, while Verse, before the cut, stays.
        session.Delete(new FrameRange(300, 100));
        Assert.Equal([200, 700], session.Markers.Select(m => m.Frame));

        session.RenameMarker(1, "Chorus");
        // Moved to frame 100, the renamed marker now sorts ahead of Verse.
        session.MoveMarker(1, 100);
        Assert.Equal(["Chorus", "Verse"], session.Markers.Select(m => m.Name));

        session.Undo();
        // The two undos revert the move and the rename, not the earlier delete.
        session.Undo();
        Assert.Equal(["Verse", "Drop"], session.Markers.Select(m => m.Name));
        session.RemoveMarker(0);
        Assert.Equal(["Drop"], session.Markers.Select(m => m.Name));
    }

    [Fact]
    public void ClipFadesFollowEachShape()
    {
        foreach (var shape in FadeShapes.All)
        {
            var audio = new AudioBuffer([Enumerable.Repeat(0.5f, 2000).ToArray()], Made.Rate);
            var session = new EditSession(audio);
            // Splitting at 1000 makes clip 1 start at frame 1000, where its fade-in begins.
            Assert.True(session.Split([1000]));

            Assert.Equal(500, session.SetClipFade(1, fadeIn: true, 500));
            Assert.True(session.SetFadeShape(1, fadeIn: true, shape));

            var samples = session.Audio.Channels[0];
            // Every 50 frames the sample must be 0.5 times the fade gain, to four decimals.
            for (var i = 0; i < 500; i += 50)
                Assert.Equal(0.5 * EditSession.FadeGain(i, 500, rising: true, shape), samples[1000 + i], 4);
            // Frame 999 lies before the clip and frame 1600 past the 500-frame fade, so both keep
            // 0.5.
            Assert.Equal(0.5f, samples[999]);
            Assert.Equal(0.5f, samples[1600]);
            Assert.Equal(shape, session.ClipEdgeDetails[1].FadeInShape);

            // Taking the fade off brings the audio it was laid over back.
            Assert.Equal(0, session.SetClipFade(1, fadeIn: true, 0));
            Assert.Equal(0.5f, session.Audio.Channels[0][1000]);
        }
    }

    [Fact]
    public void FadeShapesRunFromSilenceToFullAndFastStartLeadsSlowStart()
    {
        foreach (var shape in FadeShapes.All)
        {
            // Every shape starts silent and ends at full gain when rising, and starts at full gain
            // when falling.
            Assert.Equal(0, FadeShapes.Gain(0, rising: true, shape), 9);
            Assert.Equal(1, FadeShapes.Gain(1, rising: true, shape), 9);
            Assert.Equal(1, FadeShapes.Gain(0, rising: false, shape), 9);
        }
        Assert.True(FadeShapes.Gain(0.1, true, FadeShape.FastStart) > FadeShapes.Gain(0.1, true, FadeShape.Linear));
        Assert.True(FadeShapes.Gain(0.1, true, FadeShape.SlowStart) < FadeShapes.Gain(0.1, true, FadeShape.Linear));
        // Going out, a fast start still drops quickly at the start of the fade as heard.
        Assert.Equal(0.81, FadeShapes.Gain(0.1, false, FadeShape.FastStart), 9);
        // Equal power is about 0.707 half way.
        Assert.Equal(Math.Sqrt(0.5), FadeShapes.Gain(0.5, true, FadeShape.EqualPower), 9);
    }
}
