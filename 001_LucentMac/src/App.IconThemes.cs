/*
 * Builds the app's icon geometries and the control themes that style icon paths and icon buttons
 * in code instead of markup. The filled and line path themes bind their brush to the Foreground of
 * the nearest ancestor Button. Because of that, any state style that changes the button's
 * Foreground, such as the hover style, also recolours the icon inside it. The thin-line and glyph
 * themes look up the line-icon and icon-button themes by resource key, so those resources must be
 * registered before the derived themes are created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Lucent.Mac;

public sealed partial class App : Avalonia.Application
{
    private static Geometry CreateThumbsDownGeometry() =>
        StreamGeometry.Parse("M2,9 H4.5 V2 H2 Z M4.5,8.5 L7.5,14 Q9,14 9,12.5 V10 H13 Q14.5,10 14.2,8.5 L13.2,3.2 Q13,2 11.8,2 H4.5");

    private static Geometry CreateMusicNotesGeometry()
    {
        var group = new GeometryGroup();
        group.Children.Add(new EllipseGeometry { Center = new Point(6, 21), RadiusX = 4.5, RadiusY = 3.5 });
        group.Children.Add(new EllipseGeometry { Center = new Point(22, 18), RadiusX = 4.5, RadiusY = 3.5 });
        group.Children.Add(StreamGeometry.Parse("M9,21 V4.5 L26,1 V18 H24.5 V6.5 L10.5,9.6 V21 Z"));
        return group;
    }

    /// <summary>
    /// Searches up the visual tree for the closest Button. A Path placed outside any Button finds
    /// no source, so its Fill or Stroke is left without a value.
    /// </summary>
    private static Binding CreateParentButtonForegroundBinding() =>
        new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        };

    private static ControlTheme CreateFilledIconTheme()
    {
        var theme = new ControlTheme(typeof(Avalonia.Controls.Shapes.Path));
        theme.Setters.Add(new Setter(Shape.FillProperty, CreateParentButtonForegroundBinding()));
        // With no stretch, the geometry is drawn at its own coordinate size, and the alignment
        // setters then centre it in the button content area.
        theme.Setters.Add(new Setter(Shape.StretchProperty, Stretch.None));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        theme.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        return theme;
    }

    private static ControlTheme CreateLineIconTheme()
    {
        var theme = new ControlTheme(typeof(Avalonia.Controls.Shapes.Path));
        theme.Setters.Add(new Setter(Shape.StrokeProperty, CreateParentButtonForegroundBinding()));
        theme.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 1.5));
        theme.Setters.Add(new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round));
        theme.Setters.Add(new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round));
        theme.Setters.Add(new Setter(Shape.StretchProperty, Stretch.None));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        theme.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        return theme;
    }

    private ControlTheme CreateThinLineIconTheme()
    {
        // FindResource runs when this method is called, not later. If "LineIcon" is not registered
        // yet, BasedOn becomes null and the theme keeps only the three setters below. A resource
        // of another type under that key makes the cast throw.
        var theme = new ControlTheme(typeof(Avalonia.Controls.Shapes.Path))
        {
            BasedOn = (ControlTheme?)this.FindResource("LineIcon")
        };
        theme.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 1.0));
        theme.Setters.Add(new Setter(Shape.StrokeLineCapProperty, PenLineCap.Flat));
        theme.Setters.Add(new Setter(Shape.StrokeJoinProperty, PenLineJoin.Miter));
        return theme;
    }

    private static ControlTheme CreateIconButtonTheme()
    {
        var theme = new ControlTheme(typeof(Button));
        // A dynamic resource, so the brush follows later changes to "MutedTextBrush", such as a
        // theme switch, without rebuilding this theme.
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush")));
        // The packed colour has a zero alpha byte, so the background is fully transparent while
        // still being a non-null brush.
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 15.0));
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 36.0));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 36.0));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
        // The factory runs once for each templated button, so every button gets its own Chrome
        // border and presenter.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Button>((_, scope) => CreateIconButtonChrome(scope))));

        var pointerOver = new Style(x => x.Nesting().Class(":pointerover"));
        pointerOver.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        // Reaches into the template for the Border named "Chrome". This works only because
        // CreateIconButtonChrome registers that name in the template's name scope.
        var chromeHover = new Style(x => x.Nesting().Template().OfType<Border>().Name("Chrome"));
        chromeHover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush")));
        pointerOver.Children.Add(chromeHover);
        theme.Children.Add(pointerOver);

        var pressed = new Style(x => x.Nesting().Class(":pressed"));
        pressed.Setters.Add(new Setter(Visual.OpacityProperty, 0.7));
        theme.Children.Add(pressed);

        var disabled = new Style(x => x.Nesting().Class(":disabled"));
        disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.4));
        theme.Children.Add(disabled);

        return theme;
    }

    private static Control CreateIconButtonChrome(INameScope scope)
    {
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Template bindings forward the button's Content and ContentTemplate into the presenter,
        // so whatever content is set on the Button, such as a Path, is what gets shown.
        presenter.Bind(ContentPresenter.ContentProperty, (IBinding)new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, (IBinding)new TemplateBinding(ContentControl.ContentTemplateProperty));

        // The Chrome border draws the button's Background, which is transparent until the
        // pointer-over style replaces it with "HoverBrush".
        var chrome = new Border { Name = "Chrome", Child = presenter };
        chrome.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("ControlCorner"));
        chrome.Bind(Border.BackgroundProperty, (IBinding)new TemplateBinding(TemplatedControl.BackgroundProperty));

        // Both names are registered so that the nested theme selectors and the templated button
        // can find these parts. Renaming either here without changing its matching selector or
        // part name breaks that lookup.
        scope.Register("Chrome", chrome);
        scope.Register("PART_ContentPresenter", presenter);
        return chrome;
    }

    private ControlTheme CreateGlyphButtonTheme()
    {
        // Depends on "IconButton" already being registered, in the same way the thin-line theme
        // depends on "LineIcon". The template setter below then replaces the inherited Chrome
        // template.
        var theme = new ControlTheme(typeof(Button))
        {
            BasedOn = (ControlTheme?)this.FindResource("IconButton")
        };
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ButtonGlyphBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateGlyphButtonTemplate()));

        // While pressed, the Borders named "LightEdge" and "DarkEdge" swap their edge brushes.
        // These two styles apply only if the glyph template contains borders with those names.
        var pressedLightEdge = new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("LightEdge"));
        pressedLightEdge.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonDarkEdgeBrush")));
        theme.Children.Add(pressedLightEdge);

        var pressedDarkEdge = new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("DarkEdge"));
        pressedDarkEdge.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonLightEdgeBrush")));
        theme.Children.Add(pressedDarkEdge);

        return theme;
    }
}
