/*
 * Checks window layouts: a named layout is saved with the settings, found again by a name in other
 * case and spacing, moved onto a smaller screen, renamed and deleted. The full-screen arranger is
 * checked too: it places windows around a player that has a current place, keeps them all inside
 * the screen and lets none overlap.
 */
using Lucent.Layout;
using Lucent.Settings;
using Xunit;

namespace Lucent.Tests.Library;

[Collection("App data")]
public class LayoutTests
{
    [Fact]
    public void AWindowLayoutIsSavedWithTheSettingsAndRestored()
    {
        var settings = AppSettings.Load();
        settings.Layouts.Clear();
        var places = new Dictionary<string, WindowBounds>
        {
            ["Player"] = new() { Left = 100, Top = 80, Width = 400, Height = 200 },
            ["Library"] = new() { Left = 500, Top = 80, Width = 600, Height = 700, Docked = true },
        };
        // Save tidies the spaced name to "Work desk", and Find matches it without regard to case.
        SavedLayouts.Save(settings.Layouts, new SavedLayout
        {
            Name = "  Work   desk ", Windows = places, Locked = ["Library"],
            FullScreenStyle = TileStyle.Mirrored, PlayerScale = 1.5,
        });
        settings.Save();

        var again = AppSettings.Load();
        var layout = SavedLayouts.Find(again.Layouts, "work desk");
        Assert.NotNull(layout);
        Assert.Equal("Work desk", layout.Name);
        // Clearing the list first makes this the only layout, and it has key "1".
        Assert.Equal("1", SavedLayouts.KeyOf(again.Layouts, layout));
        Assert.Equal(TileStyle.Mirrored, layout.FullScreenStyle);
        Assert.Equal(1.5, layout.PlayerScale);
        Assert.True(layout.Windows["Library"].Docked);
        Assert.Equal(600, layout.Windows["Library"].Width);
        Assert.Equal(["Library"], layout.Locked);
        // Enums are stored by name.
        Assert.Contains("\"Mirrored\"", File.ReadAllText(Path.Combine(AppDataFolder.Path, "settings.json")));

        // Restored onto a smaller screen, the arrangement moves as one onto it.
        var moved = SavedLayouts.MovedOnto(layout.Windows, new TileRect(0, 0, 800, 600));
        // Both windows shift by the same amount: Player goes from 100 to 0, so Library goes from
        // 500 to 400, keeping the gap of 400.
        Assert.Equal(400, moved["Library"].Left - moved["Player"].Left);
        Assert.Equal(0, moved["Player"].Left);

        // Rename and Delete find layouts by name in any case, as "work desk" and "EVENING" show.
        Assert.True(SavedLayouts.Rename(again.Layouts, "work desk", "Evening"));
        Assert.True(SavedLayouts.Delete(again.Layouts, "EVENING"));
        Assert.Empty(again.Layouts);
    }

    [Fact]
    public void ArrangingAroundThePlayerLeavesThePlayerWhereItIs()
    {
        var screen = new TileRect(0, 0, 1920, 1080);
        var windows = new List<TileWindow>
        {
            new("Player", TileKind.Player, 300, 150, 400, 200),
            new("Queue", TileKind.Queue, 300, 200, 400, 400),
            new("Library", TileKind.Library, 300, 300, 500, 600),
            new("Visuals", TileKind.Visuals, 320, 240, 640, 480),
        };
        // Only the player has a current place, so the arranger places the other three.
        var now = new Dictionary<string, TileRect> { ["Player"] = new(700, 300, 400, 200) };

        var result = FullScreenLayout.ArrangeAround(screen, windows, now, TileStyle.Classic);

        Assert.Equal(new TileRect(700, 300, 400, 200), result.Places["Player"]);
        // The visuals are one of the windows placed beside the player, not dropped.
        Assert.Equal(4, result.Places.Count);
        Assert.Empty(result.LeftOut);
        var placed = result.Places.Values.ToList();
        Assert.All(placed, place => Assert.True(place.IsInside(screen)));
        // j starts after i, so each pair is checked once.
        for (int i = 0; i < placed.Count; i++)
            for (int j = i + 1; j < placed.Count; j++)
                Assert.False(placed[i].Overlaps(placed[j]));

        // A player near the edge keeps its place only when the block still fits; else the block moves.
        now["Player"] = new(1800, 900, 400, 200);
        result = FullScreenLayout.ArrangeAround(screen, windows, now, TileStyle.Classic);
        Assert.All(result.Places.Values, place => Assert.True(place.IsInside(screen)));
    }
}
