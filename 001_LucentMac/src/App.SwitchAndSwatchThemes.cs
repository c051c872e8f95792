#pragma warning disable 1591
namespace Lucent.Mac {
    using System;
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

    public sealed partial class App : Application {
        private partial class ResourceBuilders
        {
            /// <summary>
            /// The switch look for a CheckBox: label on the left, and a 36×20 track on the right
            /// whose thumb slides right and takes the accent colors when checked. The provider is
            /// unused.
            /// </summary>
            public static object BuildSwitchToggle(IServiceProvider param) {
                var theme = new ControlTheme(typeof(CheckBox));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
                theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("UiFont")));
                theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13d));
                theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
                // Not focusable, so keyboard tabbing skips the switch.
                theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
                theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
                theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<CheckBox>((parent, scope) => BuildSwitchToggleTemplate(scope))));

                // The :checked styles act as triggers. They outrank the template-priority values
                // the template sets for the track background, the thumb alignment and the thumb
                // background; a local value there would win over them instead.
                var trackChecked = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("Track"));
                trackChecked.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush")));
                theme.Children.Add(trackChecked);

                var thumbChecked = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("Thumb"));
                thumbChecked.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right));
                thumbChecked.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentForegroundBrush")));
                theme.Children.Add(thumbChecked);

                // Dims the track only, not the label.
                var trackPointerOver = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Track"));
                trackPointerOver.Setters.Add(new Setter(Visual.OpacityProperty, 0.85d));
                theme.Children.Add(trackPointerOver);

                // Applies to the whole control, label included.
                var disabled = new Style(x => x.Nesting().Class(":disabled"));
                disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.4d));
                theme.Children.Add(disabled);

                return theme;
            }

            private static Control BuildSwitchToggleTemplate(INameScope scope) {
                var grid = new Grid();
                // A set background, rather than none, lets the whole row catch the pointer,
                // including the gap between label and track.
                grid.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(16777215u));
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };

                // The PART_ name is how the CheckBox finds where to show its content. The 12-unit
                // right margin keeps the label clear of the track.
                var presenter = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 12, 0)
                };
                grid.Children.Add(presenter);
                scope.Register("PART_ContentPresenter", presenter);
                presenter.Bind(ContentPresenter.ContentProperty, (IBinding)new TemplateBinding(ContentControl.ContentProperty));

                var track = new Border
                {
                    Name = "Track",
                    Width = 36,
                    Height = 20
                };
                grid.Children.Add(track);
                scope.Register("Track", track);
                Grid.SetColumn(track, 1);
                track.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RoundCorner"));
                // Template priority, through a resource observable rather than a binding, so the
                // :checked style's AccentBrush can replace it. A DynamicResource binding here
                // would be a local value and would win.
                track.Bind(Border.BackgroundProperty, track.GetResourceObservable("FaintLineBrush"), BindingPriority.Template);

                var thumb = new Border
                {
                    Name = "Thumb",
                    Width = 14,
                    Height = 14,
                    Margin = new Thickness(3, 0, 3, 0)
                };
                // Template priority for the same reason: the :checked style moves the thumb to the
                // right. With side margins of 3 the thumb travels 36 − 14 − 6 = 16 units, and it
                // sits centred with 3 units above and below.
                thumb.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                track.Child = thumb;
                scope.Register("Thumb", thumb);
                thumb.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RoundCorner"));
                thumb.Bind(Border.BackgroundProperty, thumb.GetResourceObservable("TextBrush"), BindingPriority.Template);

                return grid;
            }

            /// <summary>
            /// A ring around a swatch (the content) for a RadioButton: a faint ring on hover, an
            /// accent ring when checked.
            /// </summary>
            public static object BuildThemeSwatch(IServiceProvider param) {
                var theme = new ControlTheme(typeof(RadioButton));
                theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
                theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
                // Gaps only to the right and below, so swatches set side by side are spaced
                // without a leading gap.
                theme.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)));
                theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<RadioButton>((parent, scope) => BuildThemeSwatchTemplate(scope))));

                var ringPointerOver = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Ring"));
                ringPointerOver.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("FaintLineBrush")));
                theme.Children.Add(ringPointerOver);

                // Added after the hover style, so when both apply the accent ring wins.
                var ringChecked = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("Ring"));
                ringChecked.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")));
                theme.Children.Add(ringChecked);

                return theme;
            }

            private static Control BuildThemeSwatchTemplate(INameScope scope) {
                // The content sits 4 units in from the ring's outer edge: 2 of border plus 2 of
                // padding.
                var ring = new Border
                {
                    Name = "Ring",
                    BorderThickness = new Thickness(2, 2, 2, 2),
                    Padding = new Thickness(2, 2, 2, 2)
                };
                // Template priority, so the hover and checked styles can set the ring color over
                // it.
                ring.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
                scope.Register("Ring", ring);
                ring.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("CardCorner"));

                var presenter = new ContentPresenter
                {
                    Name = "PART_ContentPresenter"
                };
                ring.Child = presenter;
                scope.Register("PART_ContentPresenter", presenter);
                presenter.Bind(ContentPresenter.ContentProperty, (IBinding)new TemplateBinding(ContentControl.ContentProperty));

                return ring;
            }
        }
    }
}
#pragma warning restore 1591
