/*
 * Builds two kinds of Button chrome in code: a layered accent "play" look and a flat text-button
 * theme. Each chrome method matches the FuncControlTemplate<Button> signature. It creates one
 * button's visual tree and registers named parts in the given name scope so they can be found by
 * name. Colours, corners and fonts come through DynamicResourceExtension and follow resource
 * changes at runtime, while content, padding and background come from the owning button through
 * TemplateBinding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lucent.Mac;

public sealed partial class App : Application
{
    private static Control BuildPlayButtonChrome(Button owner, INameScope scope)
    {
        // Blurred copy of the accent fill that sits behind everything else. Its resting opacity
        // comes from PlayGlowRest, and registering it as "Glow" makes it reachable by name from
        // styles.
        var glow = new Border
        {
            Name = "Glow",
            Effect = new BlurEffect { Radius = 14 },
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RoundCorner"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentGradientBrush"),
            [!Visual.OpacityProperty] = new DynamicResourceExtension("PlayGlowRest"),
        };
        scope.Register("Glow", glow);

        var fill = new Border
        {
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RoundCorner"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentGradientBrush"),
        };

        var gloss = new Border
        {
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RoundCorner"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("PlayGlossBrush"),
        };

        // A 1px light border on the top and left, paired with the dark bottom and right border
        // below, gives the button a bevelled edge. Both edges are named for lookup.
        var lightEdge = new Border
        {
            Name = "LightEdge",
            BorderThickness = new Thickness(1, 1, 0, 0),
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RoundCorner"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("ButtonLightEdgeBrush"),
        };
        scope.Register("LightEdge", lightEdge);

        var darkEdge = new Border
        {
            Name = "DarkEdge",
            BorderThickness = new Thickness(0, 0, 1, 1),
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RoundCorner"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("ButtonDarkEdgeBrush"),
        };
        scope.Register("DarkEdge", darkEdge);

        // PART_ContentPresenter is the conventional template part name for a content control's
        // presenter. The button's Content reaches it through the TemplateBinding.
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
        };
        scope.Register("PART_ContentPresenter", presenter);

        // A Grid without rows or columns stacks every child in the same cell, and later children
        // draw on top. The glow is at the back, then fill, gloss and edges, with the content last
        // so it stays visible; reordering these adds changes the layering.
        var grid = new Grid();
        grid.Children.Add(glow);
        grid.Children.Add(fill);
        grid.Children.Add(gloss);
        grid.Children.Add(lightEdge);
        grid.Children.Add(darkEdge);
        grid.Children.Add(presenter);
        return grid;
    }

    private ControlTheme BuildTextButtonTheme()
    {
        // If IconButton is not found, or is not a ControlTheme, the as-cast yields null and this
        // theme has no base.
        var theme = new ControlTheme(typeof(Button))
        {
            BasedOn = this.FindResource("IconButton") as ControlTheme,
        };

        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("UiFont")));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 11d));
        theme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        // NaN overrides any fixed width the base theme may set, so the button sizes to its text
        // plus the 10px left and right padding. The height stays fixed at 26.
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, double.NaN));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 26d));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildTextButtonChrome)));

        return theme;
    }

    private static Control BuildTextButtonChrome(Button owner, INameScope scope)
    {
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
        };

        // Padding and Background are template-bound to the button, so the 10,0 padding setter
        // insets the content inside this hairline border.
        var chrome = new Border
        {
            Name = "Chrome",
            BorderThickness = new Thickness(1, 1, 1, 1),
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RoundCorner"),
            [!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("HairlineBrush"),
            Child = presenter,
        };
        scope.Register("Chrome", chrome);
        scope.Register("PART_ContentPresenter", presenter);

        return chrome;
    }
}
