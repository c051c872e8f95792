/*
 * Plays a made stem set through the stems window on the UI thread, then mutes one stem and presses
 * Keep, checking that the play label goes to PAUSE and back to PLAY and that the keep callback
 * gets only the unmuted names.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Lucent.Editor.Stems;
using Lucent.Mac;
using Lucent.Tests.App;
using Lucent.Tests.Editor;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class StemsWindowTests
{
    /// <summary>The stems play through the host's audio queue to their end; a muted one is left out of what is kept.</summary>
    [Fact]
    public void StemsPlayAndTheHeardOnesAreKept()
    {
        // One tone per stem name, its first argument 220 times one more than the stem's position,
        // so no two stems share a tone.
        var stems = new StemSet(StemNames.All, StemNames.All.Select((_, i) => Made.Tone(220 * (i + 1), 0.5)).ToList());
        IReadOnlyList<string>? kept = null;

        var (played, offer) = HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new StemsWindow(stems, "Song", "", audible => { kept = audible; return Task.CompletedTask; }, () => Task.CompletedTask);
            window.Show();
            var play = window.FindControl<Button>("PlayButton")!;
            MessageWindowTests.Click(window, b => b == play);
            // Read straight after the click, before playback can end; the wait below then needs
            // the label to return to PLAY.
            var played = (string?)play.Content == "PAUSE";
            await Waiting.Until(() => (string?)play.Content == "PLAY", 300, 10);
            played &= (string?)play.Content == "PLAY";

            // The second mute toggle, which the assertion on kept expects to be drums.
            var drums = window.GetLogicalDescendants().OfType<ToggleButton>().Where(b => (string?)b.Content == "M").ElementAt(1);
            drums.IsChecked = true;
            MessageWindowTests.Click(window, b => b == drums);
            var keep = window.FindControl<Button>("KeepButton")!;
            var offer = (string?)keep.Content;
            MessageWindowTests.Click(window, b => b == keep);
            window.Close();
            return (played, offer);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(played);
        Assert.Equal(["vocals", "bass", "other"], kept);
        Assert.EndsWith(" IN THE EDITOR", offer);
    }
}
