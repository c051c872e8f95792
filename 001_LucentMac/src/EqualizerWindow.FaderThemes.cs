/*
 * Builds Avalonia control themes in code for the equalizer window's sliders: transparent,
 * non-focusable track repeat buttons, a faint top divider and a custom fader thumb. The thumb
 * theme's template calls BuildFaderThumb, which creates borders named "Cap" and "Line" and
 * registers them in the template's name scope. Nested styles then find those parts by name under
 * :pointerover and :pressed to change opacity and line height. The divider and accent line colors
 * come from the FaintLineBrush and AccentBrush dynamic resources rather than fixed brushes.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Settings;

namespace Lucent.Mac;

public partial class EqualizerWindow : Window
{
    // Slider track repeat buttons: transparent hit areas that never take focus.
    private static ControlTheme CreateTrackRepeatButtonTheme() => new ControlTheme(typeof(RepeatButton))
    {
        Setters =
        {
            new Setter(InputElement.FocusableProperty, false),
            new Setter(InputElement.IsTabStopProperty, false),
            new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF)
            }))
        }
    };

    // Faint divider drawn along the top edge.
    private static ControlTheme CreateDividerTheme() => new ControlTheme(typeof(Border))
    {
        Setters =
        {
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("FaintLineBrush")),
            new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
            new Setter(Visual.OpacityProperty, 0.7)
        }
    };

    // Fader thumb: shaded cap with an accent line; dims on hover, sinks and thickens on press.
    private static ControlTheme CreateFaderThumbTheme() => new ControlTheme(typeof(Thumb))
    {
        Setters =
        {
            new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, scope) => BuildFaderThumb(scope)))
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Cap"))
            {
                // The pressed styles are listed after this hover style, so while both
                // pseudo-classes hold, the pressed opacity of 0.75 applies.
                Setters = { new Setter(Visual.OpacityProperty, 0.85) }
            },
            new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("Cap"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.75) }
            },
            new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("Line"))
            {
                Setters = { new Setter(Layoutable.HeightProperty, 3d) }
            }
        }
    };

    /// <summary>
    /// Runs each time the thumb template is applied; scope is that template's name scope, which the
    /// theme's Template().Name(...) selectors search.
    /// </summary>
    private static Control BuildFaderThumb(INameScope scope)
    {
        // Vertical gradient with stops at 0, 0.45, 0.55 and 1, plus a drop shadow offset 1.5
        // downward.
        var cap = new Border
        {
            Name = "Cap",
            CornerRadius = new CornerRadius(2.5),
            BorderBrush = new ImmutableSolidColorBrush(0x99000000),
            BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0xFFF4F4F8), 0.0),
                    new GradientStop(Color.FromUInt32(0xFFC9C9D2), 0.45),
                    new GradientStop(Color.FromUInt32(0xFFB4B4BF), 0.55),
                    new GradientStop(Color.FromUInt32(0xFF7E7E8A), 1.0)
                }
            },
            Effect = new DropShadowEffect { BlurRadius = 5, OffsetX = 0, OffsetY = 1.5, Color = Colors.Black, Opacity = 0.6 }
        };
        // Without this registration the "Cap" hover and pressed styles would match nothing.
        cap.RegisterInNameScope(scope);

        // Accent stripe centered vertically and inset 2 on each side of the cap.
        var line = new Border
        {
            Name = "Line",
            Margin = new Thickness(2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Set at Template priority, not as a local value, so the :pressed style can raise it from
        // 2 to 3; a local value would outrank that style.
        line.SetValue(Layoutable.HeightProperty, 2d, BindingPriority.Template);
        // Bound to the AccentBrush resource so the stripe uses whatever brush that key currently
        // resolves to.
        line.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        line.RegisterInNameScope(scope);

        // Grid children draw in order: cap, two 1-pixel dark lines inset 4 horizontally and 3 from
        // the top and bottom, then the accent line on top. The transparent background makes the
        // whole 28×14 area hit-testable.
        return new Grid
        {
            Width = 28,
            Height = 14,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Children =
            {
                cap,
                new Border { Height = 1, Margin = new Thickness(4, 3, 4, 0), VerticalAlignment = VerticalAlignment.Top, Background = new ImmutableSolidColorBrush(0x40000000) },
                new Border { Height = 1, Margin = new Thickness(4, 0, 4, 3), VerticalAlignment = VerticalAlignment.Bottom, Background = new ImmutableSolidColorBrush(0x40000000) },
                line
            }
        };
    }
}
