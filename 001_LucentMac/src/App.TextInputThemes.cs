/*
 * Builds Avalonia control themes for text boxes in code. The text input theme layers
 * resource-bound colours, fonts and sizes over the default TextBox theme and adds nested styles
 * for the hover and focus states. The search theme takes its base from the resource key
 * "TextInput", so the text input theme has to be in place under that key before the search theme
 * is built. The search theme then shrinks the box and puts a search icon at its left.
 * DynamicSetter ties setter values to resource keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Lucent.Mac
{
    public sealed partial class App : global::Avalonia.Application
    {
        private ControlTheme BuildTextInputTheme()
        {
            // Basing the theme on the default TextBox theme keeps that theme's template, so only
            // the properties set below change.
            var theme = new ControlTheme(typeof(TextBox))
            {
                BasedOn = (ControlTheme)this.FindResource(typeof(TextBox))!,
            };

            theme.Setters.Add(DynamicSetter(TemplatedControl.ForegroundProperty, "TextBrush"));
            theme.Setters.Add(DynamicSetter(TextBox.CaretBrushProperty, "TextBrush"));
            theme.Setters.Add(DynamicSetter(TextBox.SelectionBrushProperty, "AccentBrush"));
            theme.Setters.Add(DynamicSetter(TemplatedControl.BackgroundProperty, "SurfaceBrush"));
            theme.Setters.Add(DynamicSetter(TemplatedControl.BorderBrushProperty, "HairlineBrush"));
            theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            theme.Setters.Add(DynamicSetter(TemplatedControl.CornerRadiusProperty, "ControlCorner"));
            theme.Setters.Add(DynamicSetter(TemplatedControl.FontFamilyProperty, "UiFont"));
            theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13d));
            // A MinHeight of 0 lets the fixed 34 height take effect even where an inherited
            // minimum would be larger.
            theme.Setters.Add(new Setter(Layoutable.HeightProperty, 34d));
            theme.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0)));
            theme.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            // The selector reaches into the template's PART_BorderElement, because that border
            // draws the background and outline the hover state changes.
            var pointerOver = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"));
            pointerOver.Setters.Add(DynamicSetter(Border.BackgroundProperty, "SurfaceBrush"));
            pointerOver.Setters.Add(DynamicSetter(Border.BorderBrushProperty, "FaintLineBrush"));
            theme.Children.Add(pointerOver);

            // Focus is added after hover, so when a box is both hovered and focused the accent
            // border wins.
            var focus = new Style(x => x.Nesting().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"));
            focus.Setters.Add(DynamicSetter(Border.BackgroundProperty, "SurfaceBrush"));
            focus.Setters.Add(DynamicSetter(Border.BorderBrushProperty, "AccentBrush"));
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
            theme.Children.Add(focus);

            // Matches either state and keeps the text colour on TextBrush in both.
            var active = new Style(x => Selectors.Or(x.Nesting().Class(":pointerover"), x.Nesting().Class(":focus")));
            active.Setters.Add(DynamicSetter(TemplatedControl.ForegroundProperty, "TextBrush"));
            theme.Children.Add(active);

            return theme;
        }

        private ControlTheme BuildSearchInputTheme()
        {
            var theme = new ControlTheme(typeof(TextBox))
            {
                BasedOn = (ControlTheme)this.FindResource("TextInput")!,
            };

            theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
            theme.Setters.Add(new Setter(Layoutable.HeightProperty, 28d));
            // The left padding is 0 because the icon's 8 and 4 margins supply the left gap, and
            // the 26 on the right leaves room beside the text.
            theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 26, 0)));
            // A FuncTemplate builds a new icon for each TextBox, since one control instance can
            // only sit in one visual tree.
            theme.Setters.Add(new Setter(TextBox.InnerLeftContentProperty, new FuncTemplate<Control>(BuildSearchIcon)));

            return theme;
        }

        private Control BuildSearchIcon()
        {
            var icon = new ShapePath
            {
                Theme = (ControlTheme)this.FindResource("LineIcon")!,
                Data = (Geometry)this.FindResource("SearchIcon")!,
                Margin = new Thickness(8, 0, 4, 0),
            };
            // Binding the stroke to the resource key keeps the icon colour in step when
            // FaintLineBrush changes.
            icon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("FaintLineBrush"));
            return icon;
        }

        /// <summary>
        /// The setter holds a dynamic resource reference, so each styled control looks the key up
        /// when the style applies and updates if the resource later changes.
        /// </summary>
        private static Setter DynamicSetter(AvaloniaProperty property, string key) =>
            new Setter(property, new DynamicResourceExtension(key));
    }
}
