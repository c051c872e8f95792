/*
 * Builds, in code, the control for one library track, with every displayed value bound by name to
 * the row's data context rather than set directly. A four-column grid holds the current-track
 * accent and cover thumbnail in the first column, title and details in the stretching second
 * column, a horizontal list of cells in the third, and the duration in the fourth. Brushes come
 * from resource observables, so they follow resource changes. Each call returns a new control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lucent.Library;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class LibraryWindow : ToolWindow
{
    // Track row: accent bar, thumbnail, title/subtitle, the row's cells and a time label.
    private static Control BuildTrackRow()
    {
        // Only the second column is star-sized, so it gets whatever width the other columns leave,
        // and the title and subtitle are the parts trimmed with an ellipsis.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        var accent = new Border
        {
            Width = 3,
            Margin = new Thickness(-9, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(1.5),
        };
        Grid.SetColumn(accent, 0);
        accent.Bind(Border.BackgroundProperty, accent.GetResourceObservable("AccentGradientBrush"));
        accent.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        row.Children.Add(accent);

        // With no Grid.SetColumn call, the thumbnail defaults to column 0 and shares it with the
        // accent bar.
        var thumb = new TrackThumb { Margin = new Thickness(2, 0, 0, 0) };
        thumb.Bind(TrackThumb.PathProperty, new Binding("Path"));
        thumb.Bind(TrackThumb.UrlProperty, new Binding("CoverUrl"));
        thumb.Bind(Visual.IsVisibleProperty, new Binding("ShowsCover"));
        row.Children.Add(thumb);

        var text = new StackPanel
        {
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 1);

        var title = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextBrush"));
        text.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Details"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("MutedTextBrush"));
        text.Children.Add(subtitle);
        row.Children.Add(text);

        var cells = new ItemsControl
        {
            Margin = new Thickness(0, -9, 0, -9),
            Focusable = false,
        };
        Grid.SetColumn(cells, 2);
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        cells.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal });
        cells.ItemTemplate = CellTemplate;
        row.Children.Add(cells);

        var timeBox = new Border { Margin = new Thickness(0, -9, 0, -9) };
        Grid.SetColumn(timeBox, 3);
        // The "divided" class is toggled by HasCells; the hairline brush is set here, while
        // the border thickness comes from that class.
        timeBox.BindClass("divided", new Binding("HasCells"), null);
        timeBox.Bind(Border.BorderBrushProperty, timeBox.GetResourceObservable("HairlineBrush"));

        var time = new TextBlock
        {
            FontSize = 11,
            MinWidth = 44,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        time.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        time.Bind(TextBlock.ForegroundProperty, time.GetResourceObservable("FaintTextBrush"));
        timeBox.Child = time;
        row.Children.Add(timeBox);

        return row;
    }
}
