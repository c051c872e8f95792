/*
 * Builds, in code, the two control themes used for fields in the track info window: a small muted
 * caption style for TextBlock labels and a full TextBox theme layered on whatever TextBox theme
 * the window resolves. Every colour, font and corner value is a DynamicResourceExtension keyed by
 * name, so the themes follow resource changes without being rebuilt. The label theme needs no
 * window state. The text box theme reads the window's resources, so it can only be built once
 * those resources are reachable.
 */
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Velopack;

namespace Lucent.Mac;

public partial class TrackInfoWindow : Window
{
    /// <summary>
    /// Static because it uses only fixed values and resource keys: 11-point text, a 2-pixel left
    /// inset and a 5-pixel bottom gap.
    /// </summary>
    private static ControlTheme CreateFieldLabelTheme()
    {
        // Each DynamicResourceExtension is resolved against the control the theme is applied to,
        // not when this method runs.
        return new ControlTheme(typeof(TextBlock))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 0, 5)),
            }
        };
    }

    /// <summary>
    /// An instance method because FindResource searches from this window outward. If the lookup
    /// yields nothing or something that is not a ControlTheme, the cast gives null and BasedOn is
    /// left unset.
    /// </summary>
    private ControlTheme CreateFieldTextBoxTheme()
    {
        // Child styles that match together are applied in list order, so later ones win on shared
        // properties. For example, a focused box with the warning class gets the WarningBrush
        // border, then the second :focus style replaces it with AccentBrush. A focused box under
        // the pointer takes SurfaceRaisedBrush, because the pointerover style follows the first
        // :focus style.
        return new ControlTheme(typeof(TextBox))
        {
            BasedOn = this.FindResource(typeof(TextBox)) as ControlTheme,
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("HairlineBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("SegmentCorner")),
                new Setter(TextBox.CaretBrushProperty, new DynamicResourceExtension("TextBrush")),
                new Setter(TextBox.SelectionBrushProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("UiFont")),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                new Setter(Layoutable.MinHeightProperty, 32d),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
            Children =
            {
                new Style(x => x.Nesting().Template().OfType<TextBlock>().Name("PART_Watermark"))
                {
                    // Uses the faint brush at full opacity, so the placeholder is dimmed only by
                    // its colour. A long placeholder ends in an ellipsis instead of wrapping or
                    // clipping.
                    Setters =
                    {
                        new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("FaintTextBrush")),
                        new Setter(Visual.OpacityProperty, 1d),
                        new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                    }
                },
                new Style(x => x.Nesting().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                        new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("HairlineBrush")),
                        new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    }
                },
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceRaisedBrush")),
                        new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("HairlineBrush")),
                    }
                },
                new Style(x => x.Nesting().Class("warning").Template().OfType<Border>().Name("PART_BorderElement"))
                {
                    Setters =
                    {
                        new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("WarningBrush")),
                    }
                },
                new Style(x => x.Nesting().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
                {
                    Setters =
                    {
                        new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    }
                },
                new Style(x => Selectors.Or(x.Nesting().Class(":pointerover"), x.Nesting().Class(":focus")))
                {
                    // Sets the same TextBrush as the base setters, so hover and focus keep the
                    // normal text colour instead of any state colour coming from the inherited
                    // theme.
                    Setters =
                    {
                        new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
                    }
                },
                new Style(x => x.Nesting().Class(":disabled"))
                {
                    Setters =
                    {
                        new Setter(Visual.OpacityProperty, 0.55),
                        new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
                    },
                    Children =
                    {
                        new Style(x => x.Nesting().Template().OfType<Border>().Name("PART_BorderElement"))
                        {
                            // Listed after the hover and focus styles, so where those also match,
                            // a disabled box keeps the plain surface and hairline border. At 0.55
                            // opacity, the whole box is faded.
                            Setters =
                            {
                                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("HairlineBrush")),
                            }
                        },
                    }
                },
            }
        };
    }
}
