using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ImmutableSolidColorBrush = Avalonia.Media.Immutable.ImmutableSolidColorBrush;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lucent.Mac.Themes;

/// <summary>The outward shape of the interface.</summary>
/// <param name="Name">The skin's name, such as "Verdes".</param>
/// <param name="Description">The tooltip for its choice in the menu.</param>
/// <param name="DefaultTheme">The colour preset first applied with it.</param>
/// <param name="UiFont">The editorial typeface, ahead of the system one.</param>
/// <param name="DisplayFont">The instrumental typeface for the timer and rows.</param>
/// <param name="RoundShapes">Capsules rather than rounded rectangles.</param>
/// <param name="Rounding">A multiple of every corner radius below.</param>
public sealed record Skin(
    string Name,
    string Description,
    string DefaultTheme,
    string UiFont,
    string DisplayFont,
    FontWeight DisplayWeight,
    double Rounding,
    bool RoundShapes,
    SkinFinish Finish);

public enum SkinFinish
{
    /// <summary>Flat colour, with Lucent's light catching the window's corners.</summary>
    Flat,
    /// <summary>Raised rims: light from above, shadow below, around every controller.</summary>
    Bevel,
    /// <summary>Frosted panes, a bright crown, and colour bleeding up from the bottom.</summary>
    Glass,
    /// <summary>Hard edges that glow in the accent colour, over scan lines.</summary>
    Neon,
    /// <summary>Vertical hairlines and brushed highlights.</summary>
    Metal,
}

public static class SkinManager
{
    /// <summary>
    /// Find, Build and CreatePreview all read from this list. Names must stay unique, because Find
    /// returns the first case-insensitive match.
    /// </summary>
    public static IReadOnlyList<Skin> Skins { get; } =
    [
        new("Lucent", "Soft corners, hairlines, and calm, modern type.", "Midnight",
            "Helvetica Neue", "Helvetica Neue", FontWeight.SemiBold, 1, RoundShapes: true, SkinFinish.Flat),
        new("Verdes", "Square corners, raised buttons, and a black LCD, like the players of 1999.",
            "Emerald", "Tahoma, Verdana", "Monaco, Menlo", FontWeight.Normal, 0, RoundShapes: false,
            SkinFinish.Bevel),
        new("Glass", "Frosted panes, soft light, and big round buttons.", "Deep Ocean",
            "Avenir Next, Helvetica Neue", "Avenir Next, Helvetica Neue", FontWeight.Light, 1.6,
            RoundShapes: true, SkinFinish.Glass),
        new("Neon", "Hard edges that glow in the accent colour, over scan lines.", "Ultraviolet",
            "DIN Alternate, Avenir Next Condensed", "Menlo", FontWeight.SemiBold, 0.25,
            RoundShapes: false, SkinFinish.Neon),
        new("Studio", "Brushed metal and an inset display, like rack-mounted hi-fi gear.", "Graphite",
            "DIN Alternate, Avenir Next Condensed", "DIN Alternate, Avenir Next Condensed",
            FontWeight.Normal, 0.5, RoundShapes: true, SkinFinish.Metal),
        new("Linework", "Square corners, fine lines, and geometric type on true black.", "Ivory",
            "avares://Lucent/Assets/Fonts#Jost", "avares://Lucent/Assets/Fonts#Jost", FontWeight.Medium,
            0, RoundShapes: false, SkinFinish.Flat),
    ];

    /// <summary>The named skin, defaulting to Lucent. The legacy name "Classic" becomes Verdes, which succeeded it.</summary>
    public static Skin Find(string? name)
    {
        // Older saved names map to Verdes, so a saved setting still finds a skin. Any other
        // unknown name, including an empty or unset one, falls back to Skins[0].
        if (string.Equals(name, "Classic", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Retro", StringComparison.OrdinalIgnoreCase))
            name = "Verdes";

        // Matching ignores case. Skins[0] is the fallback, so the first entry in Skins must stay
        // the default skin.
        return Skins.FirstOrDefault(skin =>
            skin.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? Skins[0];
    }

    /// <summary>
    /// Base radii in pixels, each multiplied by the skin's Rounding. A Rounding of 0 squares every
    /// one of these corners. Glass's 1.6 turns CardCorner 12 into 19.2.
    /// </summary>
    private static readonly (string Key, double Base)[] Corners =
    [
        ("TinyCorner", 6), ("SegmentCorner", 7), ("ControlCorner", 8), ("BarCorner", 9),
        ("PanelCorner", 10), ("CardCorner", 12), ("TrackCorner", 3),
    ];

    /// <summary>
    /// Replaces the shape, surface, and type resources with a skin's, and applies its matching
    /// colour <see cref="Theme"/>. Finishes build their brushes from the colour, so one skin runs
    /// under every preset; the preset's accent still wins on the play buttons.
    /// </summary>
    public static void Apply(Skin skin, Theme theme)
    {
        // The colour preset is applied first. The skin's brushes are written afterwards over the
        // same resource dictionary, so they win wherever the keys overlap.
        ThemeManager.Apply(theme);

        var resources = Application.Current!.Resources;
        // Each key is overwritten one by one and never removed. That is why Build has to emit
        // every key for every finish, so a skin switch leaves no stale brush behind.
        foreach (var (key, value) in Build(skin, theme))
            resources[key] = value;
    }

    /// <summary>Every resource a skin contributes: shapes, fonts, and the finish's brushes.</summary>
    internal static Dictionary<string, object> Build(Skin skin, Theme theme)
    {
        var bgColor = Color.Parse(theme.Background);
        var surfaceColor = Color.Parse(theme.Surface);
        var raisedColor = Color.Parse(theme.SurfaceRaised);
        var hairlineColor = Color.Parse(theme.Hairline);
        var textColor = Color.Parse(theme.Text);
        var mutedColor = Color.Parse(theme.MutedText);
        var accentColor = Color.Parse(theme.Accent);
        // Every finish uses this to pick separate light and dark opacities, so the same skin reads
        // correctly under either kind of preset.
        var light = ThemeManager.IsLight(bgColor);

        var white = Colors.White;
        var black = Colors.Black;

        var resources = new Dictionary<string, object>
        {
            ["UiFont"] = new FontFamily(skin.UiFont),
            ["DisplayFont"] = new FontFamily(skin.DisplayFont),
            ["DisplayWeight"] = skin.DisplayWeight,
            ["RoundCorner"] = new CornerRadius(
                skin.RoundShapes ? 999 : Math.Max(1, 3 * skin.Rounding)),
        };

        foreach (var (key, value) in Corners)
            resources[key] = new CornerRadius(value * skin.Rounding);

        // Defaults first: the flat finish leaves the background colour showing.
        IBrush frame = Solid(hairlineColor);
        IBrush sheen = Brushes.Transparent;
        IBrush titleBar = Brushes.Transparent;

        IBrush displayFace = Solid(bgColor);
        IBrush displayEdge = Solid(hairlineColor);
        IBrush displayInset = Brushes.Transparent;
        IBrush displayLines = Brushes.Transparent;

        IBrush timeColor = Solid(textColor);
        IBrush titleColor = Solid(textColor);

        IBrush buttonFace = Brushes.Transparent;
        IBrush lightEdge = Brushes.Transparent;
        IBrush darkEdge = Brushes.Transparent;
        IBrush glyphColor = Solid(mutedColor);

        IBrush gloss = Brushes.Transparent;
        // Only Neon sets this above 0. Other finishes keep a resting glow of 0.
        double glowRest = 0;
        // The flat finish still needs an Effect value so the resource key always exists.
        // Transparent colour at zero opacity makes it invisible.
        Effect displayGlow = new DropShadowEffect
        {
            BlurRadius = 22, OffsetX = 0, OffsetY = 0,
            Color = Colors.Transparent, Opacity = 0,
        };

        // Flat has no case. It keeps every default above, leaving the frame as a hairline and the
        // display as the background colour.
        switch (skin.Finish)
        {
            case SkinFinish.Bevel:
            {
                // Verdes: thin square controllers that light up from above, with a glossy crown on
                // the title bar and a sunken black LCD.
                frame = Vertical(Mix(raisedColor, white, 0.35), Mix(bgColor, black, 0.5));
                titleBar = Vertical(Fade(white, light ? 0.45 : 0.07), Fade(black, light ? 0.04 : 0.22));

                displayFace = Solid(Mix(bgColor, black, light ? 0.85 : 0.6));
                displayEdge = Vertical(Mix(bgColor, black, 0.6), Mix(raisedColor, white, 0.25));
                displayInset = Solid(Fade(black, 0.6));
                displayLines = Lines(Fade(black, 0.35), spacing: 3);
                timeColor = Solid(accentColor);
                titleColor = Solid(accentColor);

                buttonFace = Vertical(Mix(raisedColor, white, 0.06), surfaceColor);
                lightEdge = Solid(Fade(white, light ? 0.9 : 0.22));
                darkEdge = Solid(Fade(black, light ? 0.35 : 0.7));
                glyphColor = Solid(textColor);
                break;
            }

            case SkinFinish.Glass:
            {
                // Lucent's language carried further: frosted panes, faint light, and colour bled up
                // from the bottom. There is no inset display, just the timer floating in the glass.
                frame = Vertical(Fade(white, light ? 0.95 : 0.28), Fade(white, light ? 0.5 : 0.06));
                // A diagonal from the top-left corner to 60% across the bottom. White fades out by
                // 0.42 of the way, then the accent rises to 5% opacity at the far end.
                sheen = Stops(new(0, 0, RelativeUnit.Relative), new(0.6, 1, RelativeUnit.Relative),
                    (Fade(white, light ? 0.5 : 0.08), 0), (Fade(white, 0), 0.42),
                    (Fade(accentColor, 0.05), 1));
                displayFace = Solid(Fade(bgColor, 0.55));

                displayEdge = Vertical(Fade(white, light ? 0.9 : 0.2),
                    light ? Fade(black, 0.1) : Fade(white, 0.04));
                buttonFace = Vertical(Fade(white, light ? 0.7 : 0.08), Fade(white, light ? 0.3 : 0.02));
                lightEdge = Solid(Fade(white, light ? 0.95 : 0.2));
                darkEdge = Solid(light ? Fade(black, 0.14) : Fade(white, 0.05));
                glyphColor = Solid(textColor);

                // Stops at 0.48 and 0.5 sit close together, which gives a hard edge halfway down
                // the play button, like a glass highlight.
                gloss = Stops(new(0, 0, RelativeUnit.Relative), new(0, 1, RelativeUnit.Relative),
                    (Fade(white, 0.45), 0), (Fade(white, 0.1), 0.48), (Fade(white, 0), 0.5));
                break;
            }

            case SkinFinish.Neon:
            {
                // Hard edges that catch the accent colour as a glow, over scan lines.
                frame = Solid(Fade(accentColor, 0.75));
                sheen = Vertical(Fade(accentColor, 0), Fade(accentColor, 0.07));
                displayEdge = Solid(accentColor);
                displayLines = Lines(Fade(black, light ? 0.06 : 0.3), spacing: 3);
                timeColor = Solid(accentColor);
                // A new effect is created here rather than editing the default, so nothing shared
                // is changed.
                displayGlow = new DropShadowEffect
                {
                    BlurRadius = 22, OffsetX = 0, OffsetY = 0,
                    Color = accentColor, Opacity = 1,
                };

                lightEdge = Solid(Fade(accentColor, 0.45));
                darkEdge = Solid(Fade(accentColor, 0.45));
                glyphColor = Solid(accentColor);
                glowRest = 0.55;
                break;
            }

            case SkinFinish.Metal:
            {
                // Brushed hi-fi gear: vertical grain through every glossy button, an inset display,
                // and hairline type. The frame is brushed metal too.
                frame = Vertical(Fade(white, light ? 0.9 : 0.16), Fade(black, light ? 0.3 : 0.75));
                // Alternating light and dark bands down the panel make the brushed-metal
                // highlights. Stop offsets must stay in ascending order.
                sheen = Stops(new(0, 0, RelativeUnit.Relative), new(0, 1, RelativeUnit.Relative),
                    (Fade(white, light ? 0.6 : 0.09), 0), (Fade(white, light ? 0.2 : 0.03), 0.35),
                    (Fade(white, 0), 0.5), (Fade(white, light ? 0.15 : 0.02), 0.65),
                    (Fade(black, light ? 0.06 : 0.18), 1));
                displayFace = Solid(Mix(bgColor, black, light ? 0.05 : 0.45));

                displayEdge = Vertical(Fade(black, 0.6), Fade(white, light ? 0.9 : 0.14));
                displayInset = Solid(Fade(black, light ? 0.12 : 0.5));
                buttonFace = Vertical(Mix(raisedColor, textColor, light ? 0.02 : 0.16),
                    Mix(surfaceColor, textColor, light ? 0 : 0.04));
                lightEdge = Solid(Fade(white, light ? 0.95 : 0.18));
                darkEdge = Solid(Fade(black, light ? 0.25 : 0.65));
                glyphColor = Solid(textColor);

                gloss = Stops(new(0, 0, RelativeUnit.Relative), new(0, 1, RelativeUnit.Relative),
                    (Fade(white, 0.3), 0), (Fade(white, 0), 0.55), (Fade(black, 0.15), 1));
                break;
            }
        }

        // These sixteen keys are set for every finish, as Apply relies on. Adding a brush means
        // adding its default above as well.
        resources["WindowFrameBrush"] = frame;
        resources["PanelSheenBrush"] = sheen;
        resources["TitleBarBrush"] = titleBar;
        resources["DisplayBrush"] = displayFace;
        resources["DisplayEdgeBrush"] = displayEdge;
        resources["DisplayInsetBrush"] = displayInset;
        resources["DisplayLinesBrush"] = displayLines;
        resources["DisplayTimeBrush"] = timeColor;
        resources["DisplayTitleBrush"] = titleColor;
        resources["ButtonFaceBrush"] = buttonFace;
        resources["ButtonLightEdgeBrush"] = lightEdge;
        resources["ButtonDarkEdgeBrush"] = darkEdge;
        resources["ButtonGlyphBrush"] = glyphColor;
        resources["PlayGlossBrush"] = gloss;
        resources["PlayGlowRest"] = glowRest;
        resources["DisplayGlowEffect"] = displayGlow;

        return resources;
    }

    /// <summary>A small key cap for the menu: the preset's gradient over its name.</summary>
    public static Control CreatePreview(Skin skin, Theme theme)
    {
        // Build is called without applying anything, so previewing a skin never changes the live
        // resources.
        var resources = Build(skin, theme);
        var corner = (CornerRadius)resources["RoundCorner"];
        var gradient = ThemeManager.Gradient(theme);

        var swatch = new Grid { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        // Layers are painted in the order they are added: the preset's gradient, then gloss, then
        // the light top-left edge, then the dark bottom-right edge.
        swatch.Children.Add(new Border { CornerRadius = corner, Background = gradient });
        swatch.Children.Add(new Border { CornerRadius = corner, Background = (IBrush)resources["PlayGlossBrush"] });
        swatch.Children.Add(new Border
        {
            CornerRadius = corner, BorderThickness = new(1, 1, 0, 0),
            BorderBrush = (IBrush)resources["ButtonLightEdgeBrush"],
        });
        swatch.Children.Add(new Border
        {
            CornerRadius = corner, BorderThickness = new(0, 0, 1, 1),
            BorderBrush = (IBrush)resources["ButtonDarkEdgeBrush"],
        });
        swatch.Children.Add(new Path
        {
            Data = Geometry.Parse("M0,0 L6,3.5 L0,7 Z"), Fill = ThemeManager.Solid(theme.AccentForeground),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(1.5, 0, 0, 0),
        });

        var text = new TextBlock
        {
            Text = skin.Name, Margin = new(9, 0, 6, 0), FontFamily = (FontFamily)resources["UiFont"],
            FontSize = 12, FontWeight = FontWeight.SemiBold,
            Foreground = ThemeManager.Solid(theme.Text), VerticalAlignment = VerticalAlignment.Center,
        };

        // A tiny LCD with its time, in the skin's own display.
        var displays = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // The glow effect sits on the filled display border. For non-Neon finishes it is
        // transparent at zero opacity, so nothing shows.
        displays.Children.Add(new Border
        {
            CornerRadius = (CornerRadius)resources["TinyCorner"],
            Background = (IBrush)resources["DisplayBrush"],
            BorderBrush = (IBrush)resources["DisplayEdgeBrush"], BorderThickness = new(1),
            Effect = (IEffect)resources["DisplayGlowEffect"],
        });
        displays.Children.Add(new Border
        {
            CornerRadius = (CornerRadius)resources["TinyCorner"],
            Background = (IBrush)resources["DisplayLinesBrush"],
        });
        displays.Children.Add(new TextBlock
        {
            Text = "1:23", Margin = new(6, 2, 6, 2),
            FontFamily = (FontFamily)resources["DisplayFont"],
            FontWeight = skin.DisplayWeight, FontSize = 11,
            Foreground = (IBrush)resources["DisplayTimeBrush"],
        });

        // Docked children have to be added before text so that the last child, the name, fills the
        // space between the swatch and the display.
        var caption = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(swatch, Dock.Left);
        DockPanel.SetDock(displays, Dock.Right);
        caption.Children.Add(swatch);
        caption.Children.Add(displays);
        caption.Children.Add(text);

        var track = new Grid { Height = 3, Margin = new(0, 6, 0, 0) };
        track.Children.Add(new Border
        {
            CornerRadius = (CornerRadius)resources["TrackCorner"], Background = ThemeManager.Solid(theme.Hairline),
        });
        // A fixed 44-pixel fill stands in for playback progress, left-aligned over the hairline
        // track.
        track.Children.Add(new Border
        {
            CornerRadius = (CornerRadius)resources["TrackCorner"], Background = gradient,
            HorizontalAlignment = HorizontalAlignment.Left, Width = 44,
        });

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(caption);
        stack.Children.Add(track);

        // The bar behind it: the frame, the tape panel, and the finish's sheen.
        var barCorner = (CornerRadius)resources["BarCorner"];
        var bar = new Grid { Height = 52 };
        ToolTip.SetTip(bar, skin.Description);
        // The surface colour sits underneath because the sheen brush is transparent for Flat and
        // partly clear for the others.
        bar.Children.Add(new Border { CornerRadius = barCorner, Background = ThemeManager.Solid(theme.Surface) });
        bar.Children.Add(new Border
        {
            CornerRadius = barCorner, Background = (IBrush)resources["PanelSheenBrush"],
            BorderBrush = (IBrush)resources["WindowFrameBrush"], BorderThickness = new(1),
            Padding = new(9, 0, 8, 0), Child = stack,
        });

        return bar;
    }

    // Brush plumbing. Colours are Avalonia values, so everything shares one vocabulary.

    private static Color Mix(Color from, Color to, double amount) => Color.FromArgb(
        (byte)Math.Round(from.A + ((to.A - from.A) * amount)),
        (byte)Math.Round(from.R + ((to.R - from.R) * amount)),
        (byte)Math.Round(from.G + ((to.G - from.G) * amount)),
        (byte)Math.Round(from.B + ((to.B - from.B) * amount)));

    /// <summary>
    /// The colour's own alpha is replaced, not multiplied. Fade(white, 0.45) has alpha 115 (255 ×
    /// 0.45 = 114.75, rounded). The opacity should stay within 0 to 1, because the byte cast does
    /// not clamp values outside that range.
    /// </summary>
    private static Color Fade(Color colour, double opacity) =>
        Color.FromArgb((byte)Math.Round(255 * opacity), colour.R, colour.G, colour.B);

    private static IBrush Solid(Color colour) => new ImmutableSolidColorBrush(colour);

    private static IBrush Stops(RelativePoint start, RelativePoint end, params (Color Colour, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var (colour, offset) in stops)
            brush.GradientStops.Add(new(colour, offset));
        // Returns an immutable copy, so the brush stored in resources cannot be altered through
        // the mutable builder afterwards.
        return brush.ToImmutable();
    }

    private static IBrush Vertical(Color top, Color bottom) =>
        Stops(new(0, 0, RelativeUnit.Relative), new(0, 1, RelativeUnit.Relative),
            (top, 0), (bottom, 1));

    /// <summary>Fine horizontal rules, like a scan-line mask, over a pixel in three.</summary>
    private static IBrush Lines(Color colour, double spacing)
    {
        // The end point is in absolute pixels and the spread method is Repeat, so the pattern
        // tiles every spacing pixels down the element whatever its height. A relative end point
        // would stretch a single band over the whole display.
        var brush = new LinearGradientBrush
        {
            StartPoint = new(0, 0, RelativeUnit.Absolute),
            EndPoint = new(0, spacing, RelativeUnit.Absolute),
            SpreadMethod = GradientSpreadMethod.Repeat,
        };
        brush.GradientStops.Add(new(Colors.Transparent, 0));
        // Both stops sit at the same offset, so the band switches from clear to colour with no
        // blend. With spacing 3 the cut is at 1 - 1/3 ≈ 0.667, which leaves a 1-pixel rule in
        // every 3 pixels. A spacing of 1 or less puts the cut at 0 or below, which makes the whole
        // area solid colour or out of range.
        brush.GradientStops.Add(new(Colors.Transparent, 1 - (1 / spacing)));
        brush.GradientStops.Add(new(colour, 1 - (1 / spacing)));
        brush.GradientStops.Add(new(colour, 1));
        return brush.ToImmutable();
    }
}
