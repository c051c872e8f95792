/*
 * Builds the control template for an equalizer band's vertical slider in code, instead of in
 * markup. BuildBandSliderTemplate stacks three layers in one root grid: a column of fader marks, a
 * recessed rail, and an Avalonia Track whose buttons and thumb take their themes from the slider's
 * resources. The named parts are registered in the supplied name scope so the Slider can locate
 * them when the template is applied. Every property is set or bound at Template priority through
 * SetTemplateValue.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Lucent.Mac;

public partial class EqualizerWindow : Window
{
    private static Control BuildBandSliderTemplate(Slider slider, INameScope scope)
    {
        var root = new Grid();
        SetTemplateValue(root, Layoutable.WidthProperty, SliderKnobWidth);
        // A transparent brush, unlike a null background, makes the whole root width hit-testable.
        SetTemplateValue(root, Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu));

        var marks = new Grid();
        root.Children.Add(marks);
        SetTemplateValue(marks, Layoutable.WidthProperty, 26d);
        SetTemplateValue(marks, Layoutable.MarginProperty, new Thickness(0, 7, 0, 7));
        SetTemplateValue(marks, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        // Eight equal rows, so mark N sits at N/8 of the marked height and all marks share the
        // FaderMark theme.
        marks.RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,*");

        // Rows 1, 3, 5 and 7 use this inset, so they draw shorter than rows 0, 2 and 6.
        var minorMargin = new Thickness(4, 0, 4, 0);

        AddFaderMark(marks, slider, 0);
        SetTemplateValue(AddFaderMark(marks, slider, 1), Layoutable.MarginProperty, minorMargin);
        AddFaderMark(marks, slider, 2);
        SetTemplateValue(AddFaderMark(marks, slider, 3), Layoutable.MarginProperty, minorMargin);

        var centre = AddFaderMark(marks, slider, 4);
        // The negative margin widens the centre mark by 2 on each side, past the grid's 26 width.
        SetTemplateValue(centre, Layoutable.MarginProperty, new Thickness(-2, 0, -2, 0));
        SetTemplateValue(centre, Border.BorderThicknessProperty, new Thickness(0, 1.5, 0, 0));
        // Binding to the resource observable, rather than reading it once, keeps the brush in step
        // when MutedTextBrush changes.
        centre.Bind(Border.BorderBrushProperty, centre.GetResourceObservable("MutedTextBrush"), BindingPriority.Template);
        SetTemplateValue(centre, Visual.OpacityProperty, 1d);

        SetTemplateValue(AddFaderMark(marks, slider, 5), Layoutable.MarginProperty, minorMargin);
        AddFaderMark(marks, slider, 6);

        var bottom = AddFaderMark(marks, slider, 7);
        SetTemplateValue(bottom, Layoutable.MarginProperty, minorMargin);
        SetTemplateValue(bottom, Border.BorderThicknessProperty, new Thickness(0, 1, 0, 1));

        var rail = new Border();
        root.Children.Add(rail);
        SetTemplateValue(rail, Layoutable.WidthProperty, 6d);
        SetTemplateValue(rail, Layoutable.MarginProperty, new Thickness(0, 3, 0, 3));
        SetTemplateValue(rail, Border.CornerRadiusProperty, new CornerRadius(3));
        SetTemplateValue(rail, Border.BackgroundProperty, new ImmutableSolidColorBrush(0xB0000000u));
        SetTemplateValue(rail, Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x30FFFFFFu));
        SetTemplateValue(rail, Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));

        var railShade = new Border();
        rail.Child = railShade;
        SetTemplateValue(railShade, Border.CornerRadiusProperty, new CornerRadius(3));
        SetTemplateValue(railShade, Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xC0000000u));
        SetTemplateValue(railShade, Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0));

        var track = new Track { Name = "PART_Track" };
        root.Children.Add(track);
        // Slider finds PART_Track, PART_DecreaseButton and PART_IncreaseButton by these names, so
        // they must match exactly.
        scope.Register("PART_Track", track);
        SetTemplateValue(track, Track.OrientationProperty, Orientation.Vertical);
        AvaloniaObjectExtensions.Bind(track, Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
        AvaloniaObjectExtensions.Bind(track, Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
        // TwoWay lets dragging the thumb write the new position back to the slider's Value.
        AvaloniaObjectExtensions.Bind(track, Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });
        AvaloniaObjectExtensions.Bind(track, Track.IsDirectionReversedProperty, new TemplateBinding(Slider.IsDirectionReversedProperty));

        var decrease = new RepeatButton { Name = "PART_DecreaseButton" };
        SetTemplateValue(track, Track.DecreaseButtonProperty, decrease);
        scope.Register("PART_DecreaseButton", decrease);
        SetTemplateValue(decrease, StyledElement.ThemeProperty, FindTheme(slider, "BandSliderEdge"));

        var increase = new RepeatButton { Name = "PART_IncreaseButton" };
        SetTemplateValue(track, Track.IncreaseButtonProperty, increase);
        scope.Register("PART_IncreaseButton", increase);
        SetTemplateValue(increase, StyledElement.ThemeProperty, FindTheme(slider, "BandSliderEdge"));

        var cap = new Thumb { Name = "Cap" };
        track.Thumb = cap;
        scope.Register("Cap", cap);
        SetTemplateValue(cap, StyledElement.ThemeProperty, FindTheme(slider, "BandThumb"));

        return root;
    }

    /// <summary>
    /// Adds a themed mark to the given row and returns it so callers can override margin, border or
    /// opacity.
    /// </summary>
    private static Border AddFaderMark(Grid marks, Slider slider, int row)
    {
        var mark = new Border();
        marks.Children.Add(mark);
        SetTemplateValue(mark, Grid.RowProperty, row);
        SetTemplateValue(mark, StyledElement.ThemeProperty, FindTheme(slider, "FaderMark"));
        return mark;
    }

    private static ControlTheme? FindTheme(Slider slider, string key)
        => slider.FindResource(key) as ControlTheme;

    private static void SetTemplateValue<T>(AvaloniaObject target, StyledProperty<T> property, T value)
        => target.SetValue(property, value, BindingPriority.Template);
}
