/*
 * Builds, in code, a bevelled glyph button template and a play-button control theme for Avalonia.
 * The template stacks layers in a Grid and registers its named parts. The theme's styles find
 * parts by those names to change how the button looks while hovered or pressed. The pressed styles
 * target Borders named LightEdge and DarkEdge, the names the glyph template registers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Lucent.Mac;

public sealed partial class App : Avalonia.Application
{
  private partial class ResourceBuilders
  {
    /// <summary>
    /// Grid children draw in the order they are added: a plain face fill, then Chrome tinted by the
    /// control's Background, then the two edge borders, and the content last, on top.
    /// </summary>
    public static Control BuildGlyphButtonTemplate(INameScope nameScope)
    {
      var grid = new Grid();

      var face = new Border();
      grid.Children.Add(face);
      face.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("ControlCorner"));
      face.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ButtonFaceBrush"));

      var chrome = new Border { Name = "Chrome" };
      grid.Children.Add(chrome);
      // Registering the part in the template's name scope lets styles that use
      // Template().Name(...) reach it; without this, those selectors would not match this Border.
      nameScope.Register("Chrome", chrome);
      chrome.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("ControlCorner"));
      chrome.Bind(Border.BackgroundProperty, (IBinding)new TemplateBinding(TemplatedControl.BackgroundProperty));

      var lightEdge = new Border { Name = "LightEdge" };
      grid.Children.Add(lightEdge);
      nameScope.Register("LightEdge", lightEdge);
      lightEdge.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("ControlCorner"));
      // Only the top and left edges get a 1-pixel border here, while DarkEdge takes the right and
      // bottom, so together they read as a raised bevel. Template priority leaves room for theme
      // styles to override the value.
      lightEdge.SetValue(Border.BorderThicknessProperty, new Thickness(1d, 1d, 0d, 0d), BindingPriority.Template);
      lightEdge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonLightEdgeBrush"));

      var darkEdge = new Border { Name = "DarkEdge" };
      grid.Children.Add(darkEdge);
      nameScope.Register("DarkEdge", darkEdge);
      darkEdge.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("ControlCorner"));
      darkEdge.SetValue(Border.BorderThicknessProperty, new Thickness(0d, 0d, 1d, 1d), BindingPriority.Template);
      darkEdge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonDarkEdgeBrush"));

      var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
      grid.Children.Add(presenter);
      nameScope.Register("PART_ContentPresenter", presenter);
      presenter.Bind(ContentPresenter.ContentProperty, (IBinding)new TemplateBinding(ContentControl.ContentProperty));
      presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
      presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

      return grid;
    }

    public static ControlTheme BuildPlayButton()
    {
      // If Application.Current is null, or IconButton is missing or is not a ControlTheme, BasedOn
      // stays null and the theme has no base.
      var theme = new ControlTheme(typeof(Button))
      {
        BasedOn = Application.Current?.FindResource("IconButton") as ControlTheme
      };

      theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentForegroundBrush")));
      theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 16d));
      theme.Setters.Add(new Setter(Layoutable.WidthProperty, 46d));
      theme.Setters.Add(new Setter(Layoutable.HeightProperty, 46d));
      theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, scope) => BuildPlayButtonTemplate(scope))));

      // While the pointer is over the button, this also sets the template Border named Glow to 60%
      // opacity.
      var pointerOver = new Style(x => x.Nesting().Class(":pointerover"));
      pointerOver.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentForegroundBrush")));
      var glow = new Style(x => x.Nesting().Template().OfType(typeof(Border)).Name("Glow"));
      glow.Setters.Add(new Setter(Visual.OpacityProperty, 0.6));
      pointerOver.Children.Add(glow);
      theme.Children.Add(pointerOver);

      var pressed = new Style(x => x.Nesting().Class(":pressed"));
      // Setting opacity to 0.85 dims the whole button while it is pressed.
      pressed.Setters.Add(new Setter(Visual.OpacityProperty, 0.85));
      theme.Children.Add(pressed);

      // Swapping the light and dark edge brushes while pressed inverts the bevel, so the button
      // looks pushed in.
      var pressedLightEdge = new Style(x => x.Nesting().Class(":pressed").Template().OfType(typeof(Border)).Name("LightEdge"));
      pressedLightEdge.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonDarkEdgeBrush")));
      theme.Children.Add(pressedLightEdge);

      var pressedDarkEdge = new Style(x => x.Nesting().Class(":pressed").Template().OfType(typeof(Border)).Name("DarkEdge"));
      pressedDarkEdge.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonLightEdgeBrush")));
      theme.Children.Add(pressedDarkEdge);

      return theme;
    }
  }
}
