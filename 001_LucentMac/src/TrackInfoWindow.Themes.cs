/*
 * Builds in code the control themes the track info window uses: a multi-line text field, an
 * accent-filled pill button, a spaced pill button, a ring-framed list item and a borderless text
 * button. Two themes start from themes looked up in the window's resources, so their builders are
 * instance methods, while the rest are static. Each template function registers its parts by name
 * in the name scope, so the theme's nested styles can reach those parts by name. Colours, fonts
 * and corners come from dynamic resources, so they follow a resource change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lucent.Mac;

// The window's control themes, kept apart from the snapshot window in TrackInfoWindow.Snapshot.cs,
// which stays out of the build.
public partial class TrackInfoWindow : Window
{
    // --- Control themes ---

    private ControlTheme CreateMultilineFieldTheme()
    {
        // If FieldBox is not found or is not a ControlTheme, BasedOn is null and the theme keeps
        // only the setters below.
        var theme = new ControlTheme(typeof(TextBox))
        {
            BasedOn = this.FindResource("FieldBox") as ControlTheme,
        };
        // With AcceptsReturn and wrapping, Enter adds lines, top alignment keeps the first line at
        // the top as the box grows, and the scroll bar shows only when the text overflows.
        theme.Setters.Add(new Setter(TextBox.AcceptsReturnProperty, true));
        theme.Setters.Add(new Setter(TextBox.TextWrappingProperty, TextWrapping.Wrap));
        theme.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Top));
        theme.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 7, 8, 7)));
        return theme;
    }

    private static ControlTheme CreateAccentPillTheme()
    {
        var theme = new ControlTheme(typeof(Button));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentForegroundBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("UiFont")));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13.0));
        theme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 34.0));
        theme.Setters.Add(new Setter(Layoutable.MinWidthProperty, 96.0));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 0, 18, 0)));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
        // The nested styles below target the template's border named Chrome, so the name
        // registered in CreateAccentPillTemplate must match it.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(CreateAccentPillTemplate)));
        // Changing opacity on the chrome dims the gradient and the label together, since the label
        // sits inside it: 0.88 on hover, 0.75 when pressed and 0.45 when disabled.
        theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.88) },
        });
        theme.Children.Add(new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.75) },
        });
        theme.Children.Add(new Style(x => x.Nesting().Class(":disabled").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) },
        });
        return theme;
    }

    private static Control CreateAccentPillTemplate(Button button, INameScope scope)
    {
        var chrome = new Border { Name = "Chrome" };
        scope.Register("Chrome", chrome);
        // The corner and the background are dynamic resources, so a resource change repaints the
        // pill, and the padding follows the button's own Padding, which the theme sets to 18 on
        // each side.
        chrome[~Border.CornerRadiusProperty] = new DynamicResourceExtension("ControlCorner");
        chrome[~Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
        chrome[~Border.BackgroundProperty] = new DynamicResourceExtension("AccentGradientBrush");

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        chrome.Child = presenter;
        scope.Register("PART_ContentPresenter", presenter);
        presenter[~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
        // Centres the label inside the padded chrome, whatever width MinWidth gives the button.
        presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return chrome;
    }

    private ControlTheme CreateSpacedPillTheme()
    {
        var theme = new ControlTheme(typeof(Button))
        {
            BasedOn = this.FindResource("PillButton") as ControlTheme,
        };
        // The right and bottom margin of 6 leaves space after and below each button.
        theme.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)));
        // This style sets opacity on the button itself rather than on a template part, dimming a
        // disabled pill to 0.4.
        theme.Children.Add(new Style(x => x.Nesting().Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.4) },
        });
        return theme;
    }

    private static ControlTheme CreateRingItemTheme()
    {
        var theme = new ControlTheme(typeof(ListBoxItem));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ListBoxItem>(CreateRingItemTemplate)));
        // The ring's border stays transparent until hover gives it the faint line brush, and
        // selection gives it the accent brush.
        theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Ring"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("FaintLineBrush")) },
        });
        theme.Children.Add(new Style(x => x.Nesting().Class(":selected").Template().OfType<Border>().Name("Ring"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")) },
        });
        return theme;
    }

    private static Control CreateRingItemTemplate(ListBoxItem item, INameScope scope)
    {
        var ring = new Border { Name = "Ring" };
        scope.Register("Ring", ring);
        ring.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6), BindingPriority.Template);
        ring.SetValue(Decorator.PaddingProperty, new Thickness(2), BindingPriority.Template);
        ring[~Border.CornerRadiusProperty] = new DynamicResourceExtension("ControlCorner");
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(2), BindingPriority.Template);
        // Keeping a transparent 2-unit border reserves its space, so showing the ring doesn't
        // shift the content, and a transparent rather than null background lets the whole ring
        // take the pointer.
        ring.SetValue(Border.BorderBrushProperty, Brushes.Transparent, BindingPriority.Template);
        ring.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);

        var presenter = new ContentPresenter { Name = "Presenter" };
        ring.Child = presenter;
        scope.Register("Presenter", presenter);
        presenter[~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
        // Forwarding ContentTemplate as well as Content lets the list's item template draw each
        // item inside the ring.
        presenter[~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
        return ring;
    }

    private static ControlTheme CreateTextButtonTheme()
    {
        var theme = new ControlTheme(typeof(Button));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12.0));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(CreateTextButtonTemplate)));
        // Hover only dims the button to 0.8, and this theme has no pressed or disabled style of
        // its own.
        theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.8) },
        });
        return theme;
    }

    private static Control CreateTextButtonTemplate(Button button, INameScope scope)
    {
        // Just the content on a transparent ground, which still takes the pointer.
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        scope.Register("PART_ContentPresenter", presenter);
        presenter[~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
        presenter[~ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
        presenter[~ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
        return presenter;
    }
}
