/*
 * Builds the Expander's look in code instead of XAML. The header is a ToggleButton whose IsChecked
 * is bound two-way to the Expander's IsExpanded, so a click on the header expands or collapses it.
 * The body's visibility follows the same property. HeaderTemplate draws the header's chrome and
 * chevron, and CheckedChevronStyle turns the chevron while the toggle is checked. Each named part
 * is registered in the template's name scope so that the style's Name selector and lookups by name
 * can find it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lucent.Mac;

public sealed partial class App : Application
{
    /// <summary>
    /// Expander template: a transparent, hand-cursor toggle header whose
    /// chevron turns a quarter when expanded, above a body that is only
    /// visible while expanded.
    /// </summary>
    internal static readonly FuncControlTemplate<Expander> ExpanderTemplate = new((_, scope) => {
        // The two-way binding writes each toggle back to IsExpanded. Focusable is false, so the
        // header never takes keyboard focus. The chevron's stroke binds to this button's
        // Foreground, so it takes its colour from the MutedTextBrush resource.
        ToggleButton header = new ToggleButton {
            Name = "Header",
            Focusable = false,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
            BorderBrush = new ImmutableSolidColorBrush(Colors.Transparent),
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("MutedTextBrush"),
            [!Control.TagProperty] = new TemplateBinding(Control.TagProperty),
            [!ToggleButton.IsCheckedProperty] = new TemplateBinding(Expander.IsExpandedProperty) { Mode = BindingMode.TwoWay },
            Styles = { CheckedChevronStyle() },
            Template = HeaderTemplate
        };
        header.Styles.Add(CheckedChevronStyle());
        // The Expander's Header is wrapped in a presenter, which HeaderTemplate's own
        // ContentPresenter then shows beside the chevron.
        header.Content = new ContentPresenter {
            [!ContentPresenter.ContentProperty] = new TemplateBinding(HeaderedContentControl.HeaderProperty)
        };

        // Bound to IsExpanded, so a collapsed body stays in the tree but is not shown.
        ContentPresenter body = new ContentPresenter {
            Name = "Body",
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            [!Visual.IsVisibleProperty] = new TemplateBinding(Expander.IsExpandedProperty)
        };

        // The StackPanel's default vertical orientation puts the header above the body.
        return new StackPanel {
            Children = {
                header.RegisterInNameScope(scope),
                body.RegisterInNameScope(scope)
            }
        };
    });

    /// <summary>
    /// Template of the expander's header toggle: a rounded chrome border with
    /// the chevron docked left of the header content.
    /// </summary>
    private static readonly FuncControlTemplate<ToggleButton> HeaderTemplate = new((_, scope) => new Border {
        Name = "Chrome",
        Padding = new Thickness(8, 8, 8, 6),
        [!Border.CornerRadiusProperty] = new DynamicResourceExtension("TinyCorner"),
        [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
        BorderThickness = new Thickness(1),
        [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
        Child = new DockPanel {
            Children = {
                new Path {
                    // The style selector matches this name. Data is looked up once, when the
                    // template is built, and is null if the app or the Geometry resource is
                    // missing.
                    Name = "Chevron",
                    [DockPanel.DockProperty] = Dock.Left,
                    Margin = new Thickness(2, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Data = Application.Current?.FindResource("ChevronRightIcon") as Geometry,
                    [!Shape.StrokeProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty),
                    StrokeThickness = 1.5,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round
                }.RegisterInNameScope(scope),
                new ContentPresenter {
                    [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        }
    }.RegisterInNameScope(scope));

    /// <summary>
    /// The selector runs from a checked ToggleButton into its template's Path named Chevron.
    /// Rotating it by 90 degrees turns the right-pointing chevron downward. Each call builds a new
    /// Style.
    /// </summary>
    private static Style CheckedChevronStyle() =>
        new(x => x.OfType<ToggleButton>().Class(":checked").Template().OfType<Path>().Name("Chevron")) {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(90deg)")) }
        };
}
