/*
 * Checks the recently used order of visuals, with and without grouping by family.
 */
using Lucent.Visualizer;
using Xunit;

namespace Lucent.Tests.Windows;

public class VisualizerSortTests
{
    private static VisualChoice Choice(string name, string family, int index) => new(name, index, family, [], null);

    /// <summary>Recently used goes newest first, the never used after by name, and grouping keeps each family together.</summary>
    [Fact]
    public void RecentlyUsedKeepsFamiliesTogetherWhenGrouped()
    {
        var choices = new[] { Choice("Comet", "MilkDrop", 0), Choice("Blaze", "AVS", 1), Choice("Aurora", "MilkDrop", 2), Choice("Dune", "MilkDrop", 3) };
        var recent = new List<string>();
        VisualSorts.Remember(recent, "Dune");
        VisualSorts.Remember(recent, "Comet");
        // Remembered again in other casing; the order expected below still puts Dune first, ahead
        // of Comet.
        VisualSorts.Remember(recent, "dune");

        var flat = VisualSorts.Order(choices, VisualSort.RecentlyUsed, groupByFamily: false, recent);
        Assert.Equal(new[] { "Dune", "Comet", "Aurora", "Blaze" }, flat.Select(choice => choice.Name));

        var grouped = VisualSorts.Order(choices, VisualSort.RecentlyUsed, groupByFamily: true, recent);
        // Grouped, the single AVS choice comes before the MilkDrop ones, which keep their
        // recent-then-name order inside the group.
        Assert.Equal(new[] { "Blaze", "Dune", "Comet", "Aurora" }, grouped.Select(choice => choice.Name));
    }
}
