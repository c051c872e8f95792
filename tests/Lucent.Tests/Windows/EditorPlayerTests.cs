using Lucent.Mac.Editor;
using Lucent.Tests.App;
using Lucent.Tests.Editor;
using Xunit;

namespace Lucent.Tests.Windows;

public class EditorPlayerTests
{
    /// <summary>Playing from the cursor goes through the host's audio queue from there to the end, is measured on the way, and then says it stopped.</summary>
    [Fact]
    public void PlayingFromTheCursorRunsToTheEndThroughTheAudioQueue()
    {
        var audio = Made.Tone(441, 1);
        var (from, peak, stopped) = HeadlessApp.Session.Dispatch(async () =>
        {
            using var player = new EditorPlayer();
            var ended = new TaskCompletionSource<Exception?>();
            player.Stopped += (_, error) => ended.TrySetResult(error);
            player.Play(audio, audio.Frames / 2, audio.Frames);
            var from = player.PositionFrame;
            await Task.Delay(200);
            var peak = player.Meter!.Read().Peaks.Max();
            var done = await Task.WhenAny(ended.Task, Task.Delay(3000)) == ended.Task && ended.Task.Result is null;
            return (from, peak, done && !player.IsPlaying);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.InRange(from, audio.Frames / 2, audio.Frames / 2 + audio.SampleRate / 8);
        Assert.InRange(peak, 0.45, 0.55);
        Assert.True(stopped);
    }
}
