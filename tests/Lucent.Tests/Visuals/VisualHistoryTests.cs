/*
 * VisualHistory records visual names as they are shown. Back walks to earlier names, skipping any
 * the predicate rejects, and returns null when none qualify.
 */
using Lucent.Visualizer;
using Xunit;

namespace Lucent.Tests.Visuals;

public class VisualHistoryTests
{
    [Fact]
    public void BackRetracesTheVisualsShown()
    {
        var history = new VisualHistory();
        history.Shown("Aurora");
        history.Shown("Lava Lamp");
        history.Shown("Lava Lamp");
        history.Shown("Neural Bloom");

        // From Neural Bloom, Back gives Lava Lamp, which was shown twice in a row but counts once.
        Assert.Equal("Lava Lamp", history.Back(_ => true));
        // The window shows it again, which doesn't add it twice.
        history.Shown("Lava Lamp");
        Assert.Equal("Aurora", history.Back(_ => true));
        Assert.Null(history.Back(_ => true));
    }

    [Fact]
    public void BackPassesOverVisualsThatAreGone()
    {
        var history = new VisualHistory();
        history.Shown("Aurora");
        history.Shown("Removed");
        history.Shown("Lava Lamp");

        // The predicate rejects "Removed", so Back passes over it to Aurora.
        Assert.Equal("Aurora", history.Back(name => name != "Removed"));
    }

    [Fact]
    public void WithNothingToGoBackToTheHistoryStays()
    {
        var history = new VisualHistory();
        history.Shown("Aurora");
        history.Shown("Lava Lamp");

        // Only the current Lava Lamp passes the predicate, so Back returns null. The following
        // Back still reaches Aurora, showing the history was left as it was.
        Assert.Null(history.Back(name => name == "Lava Lamp"));
        Assert.Equal("Aurora", history.Back(_ => true));
    }
}
