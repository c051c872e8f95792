using Avalonia.Media;
using Lucent.Mac.Themes;
using Xunit;

namespace Lucent.Tests.App;

public class SkinFontTests
{
    /// <summary>The Linework skin's typeface is found in the core's resources, in both weights its text uses.</summary>
    [Fact]
    public void TheLineworkFontLoadsFromTheCore()
    {
        var skin = SkinManager.Find("Linework");
        var weights = HeadlessApp.Session.Dispatch(() =>
            new[] { FontWeight.Medium, FontWeight.DemiBold }.Select(weight =>
                FontManager.Current.TryGetGlyphTypeface(new Typeface(new FontFamily(skin.DisplayFont), FontStyle.Normal, weight),
                    out var glyphs) && glyphs.FamilyName.StartsWith("Jost") ? glyphs.Weight : (FontWeight?)null).ToList(),
            CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal([FontWeight.Medium, FontWeight.DemiBold], weights);
    }
}
