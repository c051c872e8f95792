/*
 * Builds three Avalonia control themes for Button in code: list rows, outlined buttons and
 * navigation entries. Each factory returns a new ControlTheme whose setters give the button a
 * transparent background and a hand cursor, plus a template that wraps a ContentPresenter in a
 * Border named "Chrome". The nested styles reach that Border through the template and swap its
 * background on hover or selection. The Border's background is template-bound to the button's own
 * Background, so a button shows no fill until one of those styles replaces the Chrome brush.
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
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Builds the theme for full-width list entries. These stay focusable, so keyboard focus
    /// highlights a row the same way the pointer does.
    /// </summary>
    private static ControlTheme CreateListButtonTheme()
    {
        var theme = new ControlTheme(typeof(Button));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        // The high byte of the ARGB value is zero, so the background is fully transparent.
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((button, scope) =>
        {
            // The CornerRadius binding resolves "TinyCorner" as a dynamic resource, so it follows
            // the resource when the resource changes. RegisterInNameScope lets the nested styles
            // below find this Border by the name "Chrome".
            var chrome = new Border
            {
                Name = "Chrome",
                [!Border.CornerRadiusProperty] = new DynamicResourceExtension("TinyCorner"),
            }.RegisterInNameScope(scope);
            // Template priority lets the template supply these defaults while still letting a
            // style override them. The 1-pixel bottom margin leaves a gap between adjacent rows.
            chrome.SetValue(Decorator.PaddingProperty, new Thickness(8, 5, 8, 5), BindingPriority.Template);
            chrome.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 0, 1), BindingPriority.Template);
            chrome[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);

            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" }.RegisterInNameScope(scope);
            presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            // The theme sets HorizontalContentAlignment to Stretch, and this binding passes it to
            // the presenter, so row content spans the full width unless a button overrides it.
            presenter[!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            chrome.Child = presenter;
            return chrome;
        })));

        // Both selectors target the templated Chrome Border rather than the button. Setting
        // Chrome's Background here replaces the template binding, so the transparent button
        // Background stays unchanged.
        theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) },
        });
        // ":focus-visible" matches keyboard focus, giving focused rows the same brush as hovered
        // ones.
        theme.Children.Add(new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) },
        });
        return theme;
    }

    /// <summary>
    /// Builds a fixed-height, 34-unit bordered button with faint text. It is not focusable, so it
    /// never takes keyboard focus.
    /// </summary>
    private static ControlTheme CreateOutlinedButtonTheme()
    {
        var theme = new ControlTheme(typeof(Button));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintTextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        // The Height and Margin setters apply to the button itself at style priority, so a button
        // can override them locally.
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 34d));
        theme.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((button, scope) =>
        {
            var chrome = new Border { Name = "Chrome" }.RegisterInNameScope(scope);
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);
            chrome.SetValue(Decorator.PaddingProperty, new Thickness(4, 0, 4, 0), BindingPriority.Template);
            chrome[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            // The border brush comes from the "HairlineBrush" resource, while the border thickness
            // stays a fixed 1 pixel at template priority.
            chrome[!Border.BorderBrushProperty] = new DynamicResourceExtension("HairlineBrush");
            chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);

            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" }.RegisterInNameScope(scope);
            presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            // No HorizontalContentAlignment is bound here. The presenter itself stretches, so
            // content alignment is left to the content.
            presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            chrome.Child = presenter;
            return chrome;
        })));

        theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) },
        });
        // This style has no Template() step, so it sets Foreground on the button itself. Hovering
        // therefore brightens the text as the Chrome background changes.
        theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")) },
        });
        return theme;
    }

    /// <summary>
    /// Builds a sidebar-style entry. The caller marks the selected entry by adding the plain style
    /// class "current", not a pseudo-class.
    /// </summary>
    private static ControlTheme CreateNavigationButtonTheme()
    {
        var theme = new ControlTheme(typeof(Button));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((button, scope) =>
        {
            var chrome = new Border { Name = "Chrome" }.RegisterInNameScope(scope);
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);
            // The padding is larger than the list theme's 8 by 5, which gives navigation entries a
            // taller hit area.
            chrome.SetValue(Decorator.PaddingProperty, new Thickness(10, 6, 10, 6), BindingPriority.Template);
            chrome[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);

            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" }.RegisterInNameScope(scope);
            presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);

            chrome.Child = presenter;
            return chrome;
        })));

        theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) },
        });
        // This style is added after the hover style, so when a current entry is also hovered, the
        // accent brush takes effect on Chrome.
        theme.Children.Add(new Style(x => x.Nesting().Class("current").Template().OfType<Border>().Name("Chrome"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush")) },
        });
        return theme;
    }
}
