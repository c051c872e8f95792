/*
 * Builds one row of the playback queue in code as a four-column grid: a fixed 3-pixel accent bar,
 * auto-sized art, a star column holding title over artist, and an auto-sized duration. Every value
 * comes from bindings against the row's data context (IsCurrent and the Track properties), so the
 * same row serves any queue item. Colours are dynamic resources, so the row follows theme changes
 * without being rebuilt. The title and artist trim with an ellipsis because the star column only
 * gets the width left over after the art and duration.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Lucent.Mac.Windows;

namespace Lucent.Mac
{
    /// <summary>
    /// The playback queue window.
    /// </summary>
    public partial class QueueWindow : ToolWindow
    {
        // One queue row: a thin accent bar on the current track, the art,
        // title over artist, and the duration.
        private static Control BuildRow() => new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3,Auto,*,Auto"),
            Children =
            {
                new Border
                {
                    // The bar sits in the fixed 3-pixel column, so hiding it through IsCurrent
                    // leaves that column's width in place and the art does not shift between rows.
                    // A corner radius of 1.5 is half that width, which fully rounds the bar's
                    // ends, and the vertical margin of 2 keeps it slightly shorter than the row.
                    [Grid.ColumnProperty] = 0,
                    CornerRadius = new Avalonia.CornerRadius(1.5),
                    Margin = new Avalonia.Thickness(0, 2),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentGradientBrush"),
                    [!IsVisibleProperty] = new Avalonia.Data.Binding("IsCurrent"),
                },
                new TrackThumb
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Avalonia.Thickness(8, 0, 0, 0),
                    [!TrackThumb.UrlProperty] = new Avalonia.Data.Binding("Track.ListArtUrl"),
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Margin = new Avalonia.Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { FontSize = 13, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Track.Title"),
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextBrush") },
                        new TextBlock { FontSize = 11, Margin = new Avalonia.Thickness(0, 2, 0, 0),
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Track.Artist"),
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedTextBrush") },
                    },
                },
                new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 3,
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Track.DurationText"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FaintTextBrush") },
            },
        };
    }
}
