/*
 * Defines the palettes on offer and puts a chosen one on screen. Find turns a stored name into a
 * palette, and Apply writes that palette's colours into the application's shared brush resources
 * and picks light or dark window chrome. CreatePreview builds a picker entry painted directly with
 * its own palette's brushes, so each entry shows its own colours whatever theme is active. Solid,
 * Gradient and IsLight are the helpers the other methods share. Apply and CreatePreview need a
 * running Avalonia application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
namespace Lucent.Mac.Themes;

/// <summary>
/// One of the palettes the Mac settings offer.
/// </summary>
public sealed record Theme(
    string Name, string Background, string Surface, string SurfaceRaised, string Hover,
    string Hairline, string Text, string MutedText, string FaintText, string FaintLine,
    string Accent, string AccentSoft, string GradientStart, string GradientEnd, string AccentForeground);

public static class ThemeManager
{
    /// <summary>
    /// Each entry's fifteen strings map by position onto the record's parameters, so a value in the
    /// wrong place silently colours the wrong brush. The order of the list matters too, because
    /// index 0 (Midnight) is the fallback for Find. Colours stay strings until Apply or
    /// CreatePreview parses them.
    /// </summary>
    public static IReadOnlyList<Theme> Themes { get; } =
    [
        new("Midnight", "#09090C", "#101015", "#16161D", "#1D1D26", "#1E1E28", "#ECECF1", "#A7A7B3", "#91919A", "#4A4A57", "#8B7CFF", "#2A2550", "#8B5CF6", "#22D3EE", "#FFFFFF"),
        new("Deep Ocean", "#050B14", "#0A1422", "#0F1C2E", "#15263C", "#172A40", "#E6F1FF", "#9DB2CA", "#8798AC", "#415670", "#3B9EFF", "#0F2A4A", "#2563EB", "#22D3EE", "#FFFFFF"),
        new("Glacier", "#E9EFF5", "#F5F8FB", "#FFFFFF", "#E1E9F2", "#D3DEE9", "#0F1B2A", "#3E4D60", "#5C6A7B", "#93A3B5", "#2563EB", "#DCE7FB", "#2563EB", "#06B6D4", "#FFFFFF"),
        new("Ultraviolet", "#0B0614", "#120A1F", "#1A0F2B", "#241538", "#2A1840", "#F3EAFF", "#B19FCA", "#988AAC", "#5A4874", "#D946EF", "#3B1450", "#A855F7", "#EC4899", "#FFFFFF"),
        new("Emerald", "#050F0C", "#0A1813", "#0F2019", "#142A21", "#173026", "#E8FFF6", "#94B8AA", "#819E93", "#3F6155", "#10D9A0", "#0D3A2D", "#10B981", "#22D3EE", "#04130E"),
        new("Ember", "#120806", "#1A0D09", "#22120C", "#2D1810", "#331C13", "#FFF1EA", "#C0A295", "#A28C84", "#6B5047", "#FF7A3D", "#4A1F0F", "#F97316", "#EF4444", "#FFFFFF"),
        new("Graphite", "#0C0C0C", "#141414", "#1B1B1B", "#242424", "#262626", "#F2F2F2", "#AFAFAF", "#979797", "#505050", "#E5E5E5", "#2E2E2E", "#FAFAFA", "#A3A3A3", "#0C0C0C"),
        new("Ros\u00e9", "#120A0D", "#1A0F14", "#22141A", "#2C1A22", "#331F28", "#FFEFF4", "#C3A0AD", "#A68D96", "#6E4E5A", "#FF8FB1", "#4A1F2E", "#F472B6", "#FB923C", "#FFFFFF"),
        new("Ivory", "#000000", "#0A0A09", "#121211", "#1C1B19", "#2A2925", "#EEEAE2", "#A9A59B", "#918D86", "#5C5852", "#EEEAE2", "#26241F", "#EEEAE2", "#EEEAE2", "#000000"),
    ];

    /// <summary>
    /// The match ignores case. A null or unknown name falls back to the first theme rather than
    /// failing: "glacier" gives Glacier, while "Sepia" gives Midnight.
    /// </summary>
    public static Theme Find(string? name) =>
        Themes.FirstOrDefault(theme => string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];

    /// <summary>
    /// Swaps every themed brush at once - every widget binds to these names, so this
    /// is the whole of how a theme reaches the screen.
    /// </summary>
    public static void Apply(Theme theme)
    {
        // The null-forgiving Application.Current throws if the Avalonia application hasn't
        // started. The indexer adds each key or replaces it, so calling Apply again simply
        // overwrites the previous theme's brushes.
        var resources = Application.Current!.Resources;
        resources["BackgroundBrush"] = Solid(theme.Background);
        resources["SurfaceBrush"] = Solid(theme.Surface);
        resources["SurfaceRaisedBrush"] = Solid(theme.SurfaceRaised);
        resources["HoverBrush"] = Solid(theme.Hover);
        resources["HairlineBrush"] = Solid(theme.Hairline);
        resources["TextBrush"] = Solid(theme.Text);
        resources["MutedTextBrush"] = Solid(theme.MutedText);
        resources["FaintTextBrush"] = Solid(theme.FaintText);
        resources["FaintLineBrush"] = Solid(theme.FaintLine);
        resources["AccentBrush"] = Solid(theme.Accent);
        resources["AccentSoftBrush"] = Solid(theme.AccentSoft);
        // A new gradient brush is built on every call, because the key holds a brush and not the
        // two colour strings.
        resources["AccentGradientBrush"] = Gradient(theme);
        resources["AccentForegroundBrush"] = Solid(theme.AccentForeground);

        // The window's own chrome follows the theme too - light palettes need dark text
        // and a light title bar.
        Application.Current.RequestedThemeVariant = IsLight(Color.Parse(theme.Background))
            ? ThemeVariant.Light
            : ThemeVariant.Dark;
    }

    /// <summary>
    /// A small bar with the theme's gradient dot, name and accent, shown in the picker.
    /// </summary>
    public static Avalonia.Controls.Control CreatePreview(Theme theme)
    {
        // The dot, name and accent use brushes built straight from this theme, not resource
        // references, so the preview keeps its own colours after another theme is applied.
        var dot = new Ellipse { Width = 16, Height = 16, Fill = Gradient(theme), VerticalAlignment = VerticalAlignment.Center };
        var name = new Avalonia.Controls.TextBlock
        {
            Text = theme.Name,
            Margin = new Thickness(10, 0, 0, 0),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(theme.Text),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var accent = new Avalonia.Controls.Border
        {
            Width = 14, Height = 4, CornerRadius = new CornerRadius(2), Background = Solid(theme.Accent), VerticalAlignment = VerticalAlignment.Center,
        };

        // LastChildFill makes the last child added fill the remaining space. The name is therefore
        // added after the dot (docked left) and the accent (docked right), and it takes the
        // middle; reordering the adds would break this.
        var row = new Avalonia.Controls.DockPanel { LastChildFill = true };
        Avalonia.Controls.DockPanel.SetDock(dot, Avalonia.Controls.Dock.Left);
        Avalonia.Controls.DockPanel.SetDock(accent, Avalonia.Controls.Dock.Right);
        row.Children.Add(dot);
        row.Children.Add(accent);
        row.Children.Add(name);

        // The menu bar's own background and shape, in miniature - a preview that doesn't
        // look like the app is no preview at all.
        var bar = new Avalonia.Controls.Border { Height = 38, Padding = new Thickness(10, 0, 10, 0), Background = Solid(theme.Surface), BorderBrush = Solid(theme.Hairline), BorderThickness = new Thickness(1), Child = row };
        // Only the corner radius and font follow the app-wide resources, so the previews track
        // those settings while keeping their fixed colours.
        Windows.ResourceReferences.SetResourceReference(bar, Avalonia.Controls.Border.CornerRadiusProperty, "BarCorner");
        Windows.ResourceReferences.SetResourceReference(name, Avalonia.Controls.TextBlock.FontFamilyProperty, "UiFont");

        return bar;
    }

    /// <summary>
    /// Color.Parse throws on a malformed string, so one bad palette value fails Apply or
    /// CreatePreview for that theme.
    /// </summary>
    internal static IBrush Solid(string colour) => new ImmutableSolidColorBrush(Color.Parse(colour));

    /// <summary>
    /// The relative points run the gradient diagonally from the top-left to the bottom-right of
    /// whatever it fills. The immutable copy returned can be shared between controls.
    /// </summary>
    internal static IBrush Gradient(Theme theme)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(Color.Parse(theme.GradientStart), 0d));
        brush.GradientStops.Add(new GradientStop(Color.Parse(theme.GradientEnd), 1d));
        return brush.ToImmutable();
    }

    /// <summary>
    /// Weighted luma with 0.299, 0.587 and 0.114. Glacier's #E9EFF5 (233, 239, 245) gives 237.9 /
    /// 255 ≈ 0.93, which is light. Midnight's #09090C gives about 0.04, which is dark.
    /// </summary>
    internal static bool IsLight(Color colour) => (0.299 * colour.R + 0.587 * colour.G + 0.114 * colour.B) / 255 > 0.5;
}
