using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Lucent.Mac
{
    public sealed partial class App : Application
    {
        private static partial class ThemeBuilders
        {
            /// <summary>
            /// Null when no application is running, when the key is missing, or when the entry
            /// isn't a ControlTheme. The theme built from it then has no base.
            /// </summary>
            private static ControlTheme? FindTheme(string key) =>
                Application.Current?.FindResource(key) as ControlTheme;

            private static RepeatButton CreateEdgeButton(INameScope scope, string name, string themeKey, string backgroundKey)
            {
                var button = new RepeatButton { Name = name };
                scope.Register(name, button);
                // The theme is looked up once, when the template is built. Changing the entry
                // later doesn't reach buttons already made.
                button.SetValue(StyledElement.ThemeProperty, FindTheme(themeKey), BindingPriority.Template);
                button.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(backgroundKey));
                return button;
            }

            private static Track CreateTrack(INameScope scope)
            {
                var track = new Track { Name = "PART_Track" };
                scope.Register("PART_Track", track);
                track.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
                track.SetValue(Track.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                track.Bind(Track.MinimumProperty, (IBinding)new TemplateBinding(RangeBase.MinimumProperty));
                track.Bind(Track.MaximumProperty, (IBinding)new TemplateBinding(RangeBase.MaximumProperty));
                // Two-way so that dragging the knob writes the value back to the slider. Minimum
                // and maximum only flow in.
                track.Bind(Track.ValueProperty, (IBinding)new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });
                return track;
            }

            // Thin slider track: accent fill before the value, hairline after it, knob kept invisible.
            public static Control BuildThinSliderTrack(Slider slider, INameScope scope)
            {
                var track = CreateTrack(scope);
                // Only the thin track follows the slider's reversal; the seek track always runs
                // from minimum at the left.
                track.Bind(Track.IsDirectionReversedProperty, (IBinding)new TemplateBinding(Slider.IsDirectionReversedProperty));

                var decreaseButton = CreateEdgeButton(scope, "PART_DecreaseButton", "SliderEdgeButton", "AccentGradientBrush");
                track.SetValue(Track.DecreaseButtonProperty, decreaseButton, BindingPriority.Template);

                var increaseButton = CreateEdgeButton(scope, "PART_IncreaseButton", "SliderEdgeButton", "HairlineBrush");
                track.SetValue(Track.IncreaseButtonProperty, increaseButton, BindingPriority.Template);

                var knob = new Thumb { Name = "Knob" };
                track.Thumb = knob;
                scope.Register("Knob", knob);
                // Opacity 0 hides only the drawing: the knob is still laid out and can be grabbed
                // and dragged.
                knob.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
                knob.SetValue(TemplatedControl.TemplateProperty, new FuncControlTemplate<Thumb>(BuildThinSliderKnob), BindingPriority.Template);

                return track;
            }

            public static Control BuildThinSliderKnob(Thumb thumb, INameScope scope)
            {
                var border = new Border();
                border.SetValue(Layoutable.WidthProperty, 12d, BindingPriority.Template);
                border.SetValue(Layoutable.HeightProperty, 12d, BindingPriority.Template);
                border.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RoundCorner"));
                border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TextBrush"));
                return border;
            }

            public static ControlTheme BuildSliderTheme()
            {
                return new ControlTheme(typeof(Slider)) { BasedOn = FindTheme("ThinSlider") };
            }

            public static ControlTheme BuildSeekSliderTheme()
            {
                var theme = new ControlTheme(typeof(Slider)) { BasedOn = FindTheme("ThinSlider") };
                theme.Setters.Add(new Setter(Layoutable.HeightProperty, 20d));
                // Replaces the base theme's template with the seek track.
                theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Slider>(BuildSeekSliderTrack)));
                return theme;
            }

            // Seek bar track: played part in accent, remaining part in hover color, both running under the knob.
            public static Control BuildSeekSliderTrack(Slider slider, INameScope scope)
            {
                // No IsDirectionReversed binding here, unlike the thin track.
                var track = CreateTrack(scope);

                var decreaseButton = CreateEdgeButton(scope, "PART_DecreaseButton", "SeekEdgeButton", "AccentGradientBrush");
                // Each fill reaches 6 units, half the 12-unit knob, in under the knob, so no gap
                // shows at its edges.
                decreaseButton.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, -6, 0), BindingPriority.Template);
                track.SetValue(Track.DecreaseButtonProperty, decreaseButton, BindingPriority.Template);

                var increaseButton = CreateEdgeButton(scope, "PART_IncreaseButton", "SeekEdgeButton", "HoverBrush");
                increaseButton.SetValue(Layoutable.MarginProperty, new Thickness(-6, 0, 0, 0), BindingPriority.Template);
                track.SetValue(Track.IncreaseButtonProperty, increaseButton, BindingPriority.Template);

                var knob = new Thumb { Name = "Knob" };
                track.Thumb = knob;
                scope.Register("Knob", knob);
                // Raised above the two fills that now reach under it.
                knob.SetValue(Visual.ZIndexProperty, 1, BindingPriority.Template);
                knob.SetValue(TemplatedControl.TemplateProperty, new FuncControlTemplate<Thumb>(BuildSeekSliderKnob), BindingPriority.Template);

                return track;
            }

            public static Control BuildSeekSliderKnob(Thumb thumb, INameScope scope)
            {
                var grid = new Grid();
                // Zero alpha draws nothing, but it lets the whole thumb area take the pointer, not
                // just the 12-unit head.
                grid.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);

                var head = new Border { Name = "Head" };
                grid.Children.Add(head);
                scope.Register("Head", head);
                head.SetValue(Layoutable.WidthProperty, 12d, BindingPriority.Template);
                head.SetValue(Layoutable.HeightProperty, 12d, BindingPriority.Template);
                head.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RoundCorner"));
                head.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TextBrush"));
                head.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush"));
                head.SetValue(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2), BindingPriority.Template);

                return grid;
            }
        }
    }
}
