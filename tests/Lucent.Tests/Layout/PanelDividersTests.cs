using Lucent.Layout;
using Xunit;

namespace Lucent.Tests.Layout;

public class PanelDividersTests
{
    [Fact]
    public void APanelSqueezedToNoWidthIsNoDividerWithItself()
    {
        // A window as narrow as the player: the equalizer, which sets no minimum size, is left
        // no width at the edge beside the player.
        var panels = new List<TileWindow>
        {
            new("Player", TileKind.Player, 520, 164, 520, 164),
            new("Equalizer", TileKind.Equalizer, 0, 0, 520, 379),
        };
        var layout = SingleWindowLayout.Arrange(520, 200, panels, TileStyle.Centred, []);
        Assert.Equal(0, layout.Places["Equalizer"].Width);

        Assert.Empty(PanelDividers.Lines(layout.Places, panels));
    }
}
