/*
 * Builds Avalonia control themes and code-only templates for the window's caption buttons, a plain
 * text button and sliders. Each template factory builds a visual tree and registers its named
 * parts in the scope it is given, so theme selectors such as Template().Name("Chrome") can find
 * them. The caption themes take their base theme from application resources through FindResource
 * when they are built, so the close-button theme depends on the caption theme already being stored
 * as "CaptionButton", and that one on "IconButton".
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

namespace Lucent.Mac
{
    public sealed partial class App : Application
    {
        /// <summary>
        /// Wraps the button content in a bordered "Chrome" whose corner radius and border brush
        /// come from dynamic resources, so they follow later resource changes. Padding and
        /// background are template-bound from the button itself, and the presenter is centred only
        /// vertically.
        /// </summary>
        private static Control BuildTextButtonTemplate(Button button, INameScope scope)
        {
            var chrome = new Border { Name = "Chrome" };
            // The name must be registered in the scope, and not only set on the control, for
            // template selectors to match this part.
            scope.Register("Chrome", chrome);
            chrome[!Border.CornerRadiusProperty] = new DynamicResourceExtension("ControlCorner");
            chrome[!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
            chrome[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            chrome[!Border.BorderBrushProperty] = new DynamicResourceExtension("HairlineBrush");
            // Set at template priority instead of as a local value, so style setters with higher
            // priority can still replace it.
            chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d), BindingPriority.Template);

            var presenter = new ContentPresenter();
            chrome.Child = presenter;
            presenter.Name = "PART_ContentPresenter";
            scope.Register("PART_ContentPresenter", presenter);
            presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            return chrome;
        }

        /// <summary>
        /// Resolves "IconButton" once, at this call, and keeps its setters while fixing a 10-point
        /// font and a 46 by 36 size. If that resource is missing, the cast yields null and the
        /// theme has no base.
        /// </summary>
        private ControlTheme BuildCaptionButtonTheme()
        {
            return new ControlTheme(typeof(Button))
            {
                BasedOn = (ControlTheme?)this.FindResource("IconButton"),
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 10d),
                    new Setter(Layoutable.WidthProperty, 46d),
                    new Setter(Layoutable.HeightProperty, 36d),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildCaptionButtonTemplate)),
                },
            };
        }

        /// <summary>
        /// Unlike the text button, the chrome here has no border, padding or corner, only the
        /// template-bound background, and the content is centred on both axes.
        /// </summary>
        private static Control BuildCaptionButtonTemplate(Button button, INameScope scope)
        {
            var chrome = new Border { Name = "Chrome" };
            scope.Register("Chrome", chrome);
            chrome[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);

            var presenter = new ContentPresenter();
            chrome.Child = presenter;
            presenter.Name = "PART_ContentPresenter";
            scope.Register("PART_ContentPresenter", presenter);
            presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            return chrome;
        }

        /// <summary>
        /// Inherits everything from the "CaptionButton" resource and adds hover colours through the
        /// nested styles below.
        /// </summary>
        private ControlTheme BuildCloseCaptionButtonTheme()
        {
            // Nested under the pointer-over style, so it only matches the template's "Chrome"
            // border while the button is hovered, and then overrides the background that is
            // otherwise bound to the button.
            var chromeStyle = new Style(x => Selectors.Nesting(null).Template().OfType(typeof(Border)).Name("Chrome"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFC42B1C)),
                },
            };

            var pointerOverStyle = new Style(x => Selectors.Nesting(null).Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                },
                Children = { chromeStyle },
            };

            return new ControlTheme(typeof(Button))
            {
                BasedOn = (ControlTheme?)this.FindResource("CaptionButton"),
                Children = { pointerOverStyle },
            };
        }

        /// <summary>
        /// Track repeat buttons are neither focusable nor tab stops, so clicking the track leaves
        /// keyboard focus where it was.
        /// </summary>
        private static ControlTheme BuildThinTrackButtonTheme()
        {
            return new ControlTheme(typeof(RepeatButton))
            {
                Setters =
                {
                    new Setter(InputElement.FocusableProperty, false),
                    new Setter(InputElement.IsTabStopProperty, false),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RepeatButton>(BuildThinTrackButtonTemplate)),
                },
            };
        }

        private static Control BuildThinTrackButtonTemplate(RepeatButton button, INameScope scope)
        {
            var grid = new Grid();
            // The brush's alpha byte is zero, so it paints nothing. A non-null background still
            // makes the whole grid cell hit-testable, not just the thin bar.
            grid.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF), BindingPriority.Template);

            var track = new Border();
            grid.Children.Add(track);
            // The bar is 3 units high and takes its colour from the button's Background.
            track.SetValue(Layoutable.HeightProperty, 3d, BindingPriority.Template);
            track[!Border.CornerRadiusProperty] = new DynamicResourceExtension("TrackCorner");
            track[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            return grid;
        }

        /// <summary>
        /// Same as the thin variant except that its template draws a 6-unit bar.
        /// </summary>
        private static ControlTheme BuildThickTrackButtonTheme()
        {
            return new ControlTheme(typeof(RepeatButton))
            {
                Setters =
                {
                    new Setter(InputElement.FocusableProperty, false),
                    new Setter(InputElement.IsTabStopProperty, false),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RepeatButton>(BuildThickTrackButtonTemplate)),
                },
            };
        }

        private static Control BuildThickTrackButtonTemplate(RepeatButton button, INameScope scope)
        {
            var grid = new Grid();
            grid.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF), BindingPriority.Template);

            var track = new Border();
            grid.Children.Add(track);
            track.SetValue(Layoutable.HeightProperty, 6d, BindingPriority.Template);
            track[!Border.CornerRadiusProperty] = new DynamicResourceExtension("TrackCorner");
            track[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            return grid;
        }

        private static ControlTheme BuildSliderTheme()
        {
            // While the slider is hovered, the template thumb named "Knob" is set to full opacity.
            var knobHoverStyle = new Style(x => Selectors.Nesting(null).Class(":pointerover").Template().OfType(typeof(Thumb)).Name("Knob"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d),
                },
            };

            // A disabled slider is drawn at 0.4 opacity as a whole.
            var disabledStyle = new Style(x => Selectors.Nesting(null).Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.4),
                },
            };

            // The slider is fixed at 18 units high. MinHeight is reset to 0 so an inherited
            // minimum cannot force it taller. It shows a hand cursor and does not take focus, and
            // its visual tree comes from BuildSliderTemplate.
            return new ControlTheme(typeof(Slider))
            {
                Setters =
                {
                    new Setter(InputElement.FocusableProperty, false),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.HeightProperty, 18d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Slider>(BuildSliderTemplate)),
                },
                Children = { knobHoverStyle, disabledStyle },
            };
        }
    }
}
