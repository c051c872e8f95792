/*
 * Drives AddStationWindow.AskAsync through MessageWindowTests.Answer. An ftp address is refused
 * and the dialog stays open. The http address's surrounding spaces are trimmed in the answer, and
 * the "Add to favorites" button sets favorite to true.
 */
using Avalonia.Controls;
using Lucent.Mac;
using Xunit;

namespace Lucent.Tests.Windows;

public class AddStationWindowTests
{
    [Fact]
    public void RefusesABadAddressThenAddsTheStation()
    {
        var answer = MessageWindowTests.Answer(
            AddStationWindow.AskAsync,
            dialog =>
            {
                var address = dialog.FindControl<TextBox>("Address")!;
                address.Text = "ftp://127.0.0.1/radio";
                MessageWindowTests.Click(dialog, b => Equals(b.Content, "Add to favorites"));
                // Still visible means the first click was refused rather than accepted.
                Assert.True(dialog.IsVisible);
                address.Text = " http://127.0.0.1:8000/live ";
                dialog.FindControl<TextBox>("StationName")!.Text = "Test FM";
                MessageWindowTests.Click(dialog, b => Equals(b.Content, "Add to favorites"));
            });
        Assert.NotNull(answer);
        Assert.Equal("http://127.0.0.1:8000/live", answer.Value.station.StreamUrl);
        Assert.Equal("Test FM", answer.Value.station.Name);
        Assert.True(answer.Value.favorite);
    }
}
