/*
 * Builds the Avalonia controls for library rows in code, as factory methods that each return a
 * fresh, unattached control tree. Build_5 creates one track row: an accent marker, a thumbnail,
 * the title and artist, a horizontal strip of cells and a duration. For each cell, Build_5 calls
 * Build_6 to make the strip's panel and Build_7 to make the cell's template. Build_4 makes a
 * bordered text cell whose width, alignment class and text come from compiled bindings built by
 * CompiledPath. Brushes are bound to named resources rather than set directly.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Lucent.Library;

namespace Lucent.Mac;

public partial class LibraryWindow : Windows.ToolWindow
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Chains the given properties in argument order, so two properties make a two-step path:
        /// read the first property from the source, then read the second from that value. Each step
        /// uses an accessor that listens for property-change notifications, so the binding updates
        /// when a value changes.
        /// </summary>
        private static CompiledBindingExtension CompiledPath(params IPropertyInfo[] properties)
        {
            var builder = new CompiledBindingPathBuilder(1);
            foreach (var property in properties)
            {
                // Keeps the returned builder because each Property call returns the builder that
                // later steps continue from.
                builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            return new CompiledBindingExtension(builder.Build());
        }

        public static object Build_4(IServiceProvider serviceProvider)
        {
            var border = new Border();
            // The width comes from a two-step path, so each cell can get its width from an object
            // reached through its item rather than from the item alone.
            border.Bind(Layoutable.WidthProperty, CompiledPath(XamlIlHelpers.hrf(), XamlIlHelpers.hrh()));
            border.Padding = new Thickness(8d, 0d, 8d, 0d);
            // The 1-unit left border draws a hairline between neighbouring cells in the row's
            // horizontal strip.
            border.BorderThickness = new Thickness(1d, 0d, 0d, 0d);
            // Binding to the resource observable makes the brush follow later changes to the
            // resource, not just its value at build time.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("HairlineBrush"));

            var text = new TextBlock();
            border.Child = text;
            text.Classes.Add("cell");
            // The "right" class is added to the text while the bound value is true and removed
            // when it becomes false.
            text.BindClass("right", CompiledPath(XamlIlHelpers.hrk()), null);
            text.Bind(TextBlock.TextProperty, CompiledPath(XamlIlHelpers.hrn()));
            text.FontSize = 12d;
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("MutedTextBrush"));

            return border;
        }

        public static object Build_5(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("3,Auto,*,Auto,Auto")
            };

            var currentMarker = new Border();
            grid.Children.Add(currentMarker);
            Grid.SetColumn(currentMarker, 0);
            currentMarker.CornerRadius = new CornerRadius(1.5, 1.5, 1.5, 1.5);
            currentMarker.Margin = new Thickness(0d, 2d, 0d, 2d);
            currentMarker.Bind(Border.BackgroundProperty, currentMarker.GetResourceObservable("AccentGradientBrush"));
            // Unlike the cell paths, this uses a by-name Binding against the row's data context.
            // The marker is visible only while IsCurrent is true.
            currentMarker.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));

            var thumb = new Windows.TrackThumb();
            grid.Children.Add(thumb);
            Grid.SetColumn(thumb, 1);
            thumb.Margin = new Thickness(8d, 0d, 0d, 0d);
            thumb.Bind(Windows.TrackThumb.UrlProperty, new Binding("Track.ListArtUrl"));

            var titles = new StackPanel();
            grid.Children.Add(titles);
            Grid.SetColumn(titles, 2);
            titles.Margin = new Thickness(10d, 0d, 8d, 0d);
            titles.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            titles.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Track.Title"));
            title.FontSize = 13d;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextBrush"));

            var artist = new TextBlock();
            titles.Children.Add(artist);
            artist.Bind(TextBlock.TextProperty, new Binding("Track.Artist"));
            artist.FontSize = 11d;
            artist.Margin = new Thickness(0d, 2d, 0d, 0d);
            artist.TextTrimming = TextTrimming.CharacterEllipsis;
            artist.Bind(TextBlock.ForegroundProperty, artist.GetResourceObservable("MutedTextBrush"));

            var cells = new ItemsControl();
            grid.Children.Add(cells);
            Grid.SetColumn(cells, 3);
            cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
            // A margin of -9 above and below lets the cells reach 9 units past the row's own
            // height, so their hairline dividers can span the full visual row.
            cells.Margin = new Thickness(0d, -9d, 0d, -9d);
            cells.Focusable = false;
            // Each template call builds new controls, and the same serviceProvider is passed
            // through to every call.
            cells.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_6(serviceProvider));
            cells.ItemTemplate = new FuncDataTemplate<LibraryCell>((cell, scope) => (Control)Build_7(serviceProvider));

            var durationBorder = new Border();
            grid.Children.Add(durationBorder);
            Grid.SetColumn(durationBorder, 4);
            durationBorder.Margin = new Thickness(0d, -9d, 0d, -9d);
            // This border gets only a brush here and no thickness, so any divider it shows while
            // HasCells is true must come from styles for the "divided" class.
            durationBorder.BindClass("divided", new Binding("HasCells"), null);
            durationBorder.Bind(Border.BorderBrushProperty, durationBorder.GetResourceObservable("HairlineBrush"));

            var duration = new TextBlock();
            durationBorder.Child = duration;
            duration.Bind(TextBlock.TextProperty, new Binding("Track.DurationText"));
            duration.FontSize = 11d;
            // Each row has its own grid, so Auto columns are sized row by row. The 44-unit minimum
            // keeps short durations, such as 3:05, from making this column narrower than it is in
            // other rows.
            duration.MinWidth = 44d;
            duration.TextAlignment = TextAlignment.Right;
            duration.VerticalAlignment = VerticalAlignment.Center;
            duration.Bind(TextBlock.ForegroundProperty, duration.GetResourceObservable("FaintTextBrush"));

            return grid;
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // The orientation is set at Template priority, not as a local value, so a local value
            // set on the panel later still takes precedence.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
