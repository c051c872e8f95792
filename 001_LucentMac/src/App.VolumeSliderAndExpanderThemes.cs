/*
 * Builds two Avalonia control themes in code: a volume slider and a folder expander. The slider
 * theme is based on the "ThinSlider" resource and replaces its template with a horizontal Track
 * whose two repeat buttons are tinted with different brushes and whose knob is hidden. The
 * expander theme uses ExpanderTemplate and adds styles that recolor the "Header" toggle button on
 * hover and when the expander has the "highlighted" class. Both builders read resources through
 * Application.Current, so they need a running application with those keys loaded.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Lucent.Mac;

public sealed partial class App : Avalonia.Application
{
    private partial class ResourceBuilders
    {
        public static object BuildVolumeSlider(IServiceProvider serviceProvider)
        {
            // The cast requires "ThinSlider" to be a ControlTheme; a resource of another type
            // makes it throw.
            return new ControlTheme(typeof(Slider))
            {
                BasedOn = (ControlTheme)Application.Current!.FindResource("ThinSlider")!,
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty,
                        new FuncControlTemplate((_, scope) => CreateSliderTrack(serviceProvider, scope)))
                }
            };
        }

        /// <summary>
        /// FuncControlTemplate runs this for each slider it is applied to, so every slider gets its
        /// own track, buttons and knob, registered in that slider's own name scope.
        /// </summary>
        private static Control CreateSliderTrack(IServiceProvider serviceProvider, INameScope scope)
        {
            // The Slider finds its track by the name "PART_Track" when the template is applied, so
            // both the Name and the scope registration matter.
            var track = new Track { Name = "PART_Track" };
            scope.Register("PART_Track", track);
            track.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            track.SetValue(Track.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            track[!Track.MinimumProperty] = new TemplateBinding(RangeBase.MinimumProperty);
            track[!Track.MaximumProperty] = new TemplateBinding(RangeBase.MaximumProperty);
            // TwoWay lets dragging or clicking on the track write the new position back to the
            // Slider's Value; the two bounds only need to flow one way.
            track[!Track.ValueProperty] = new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay };

            // In a horizontal track the decrease button fills the span below the value, so the
            // played part shows MutedTextBrush and the rest shows HairlineBrush.
            track.SetValue(Track.DecreaseButtonProperty,
                CreateEdgeButton(serviceProvider, scope, "PART_DecreaseButton", "MutedTextBrush"),
                BindingPriority.Template);
            track.SetValue(Track.IncreaseButtonProperty,
                CreateEdgeButton(serviceProvider, scope, "PART_IncreaseButton", "HairlineBrush"),
                BindingPriority.Template);

            var knob = new Thumb { Name = "Knob" };
            track.Thumb = knob;
            scope.Register("Knob", knob);
            // Opacity 0 only hides the knob; it still takes its 10 by 10 face size in layout, and
            // the two buttons split the track around it.
            knob.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
            knob.SetValue(TemplatedControl.TemplateProperty,
                new FuncControlTemplate((_, _) => CreateKnobFace()),
                BindingPriority.Template);

            return track;
        }

        private static Button CreateEdgeButton(IServiceProvider serviceProvider, INameScope scope, string name, string backgroundKey)
        {
            var button = new RepeatButton { Name = name };
            scope.Register(name, button);
            button.SetValue(StyledElement.ThemeProperty,
                Application.Current!.FindResource("SliderEdgeButton") as ControlTheme,
                BindingPriority.Template);
            // A resource observable, rather than a one-time lookup, lets the background follow
            // later changes to the brush resource.
            button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable(backgroundKey), BindingPriority.Template);
            return button;
        }

        private static Control CreateKnobFace()
        {
            var face = new Border();
            face.SetValue(Layoutable.WidthProperty, 10d, BindingPriority.Template);
            face.SetValue(Layoutable.HeightProperty, 10d, BindingPriority.Template);
            // The corner radius and fill come from the "RoundCorner" and "TextBrush" resources and
            // are looked up from the face's place in the tree.
            face.Bind(Border.CornerRadiusProperty, face.GetResourceObservable("RoundCorner"), BindingPriority.Template);
            face.Bind(Border.BackgroundProperty, face.GetResourceObservable("TextBrush"), BindingPriority.Template);
            return face;
        }

        public static object BuildFolderExpander(IServiceProvider serviceProvider)
        {
            return new ControlTheme(typeof(Expander))
            {
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty,
                        ExpanderTemplate)
                },
                Children =
                {
                    new Style(x => x.Nesting().Template().OfType<ToggleButton>().Name("Header").Class(":pointerover"))
                    {
                        // Matches only the toggle button named "Header" inside the expander's
                        // template, while the pointer is over it.
                        Setters =
                        {
                            new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceRaisedBrush"))
                        }
                    },
                    new Style(x => x.Nesting().Class("highlighted").Template().OfType<ToggleButton>().Name("Header"))
                    {
                        Setters =
                        {
                            new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush")),
                            new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush"))
                        }
                    }
                }
            };
        }
    }
}
