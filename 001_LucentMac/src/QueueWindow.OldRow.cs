#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

partial class QueueWindow
{
    private partial class XamlClosure_7
    {
        public static object Build_5(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(3.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                },
            };

            var currentMarker = new Border
            {
                CornerRadius = new CornerRadius(1.5, 1.5, 1.5, 1.5),
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
            };
            grid.Children.Add(currentMarker);
            Grid.SetColumn(currentMarker, 0);
            currentMarker.Bind(Border.BackgroundProperty, currentMarker.GetResourceObservable("AccentGradientBrush"));
            currentMarker.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));

            var thumb = new TrackThumb
            {
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            };
            grid.Children.Add(thumb);
            Grid.SetColumn(thumb, 1);
            thumb.Bind(TrackThumb.PathProperty, new Binding("Track.Path"));
            thumb.Bind(TrackThumb.UrlProperty, new Binding("Track.CoverUrl"));

            var textPanel = new StackPanel
            {
                Margin = new Thickness(10.0, 0.0, 8.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 2);

            var titleText = new TextBlock
            {
                FontSize = 13.0,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            textPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Track.Title"));
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextBrush"));

            var artistText = new TextBlock
            {
                FontSize = 11.0,
                Margin = new Thickness(0.0, 2.0, 0.0, 0.0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            textPanel.Children.Add(artistText);
            artistText.Bind(TextBlock.TextProperty, new Binding("Track.Artist"));
            artistText.Bind(TextBlock.ForegroundProperty, artistText.GetResourceObservable("MutedTextBrush"));

            var durationText = new TextBlock
            {
                FontSize = 11.0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(durationText);
            Grid.SetColumn(durationText, 3);
            durationText.Bind(TextBlock.TextProperty, new Binding("Track.DurationText"));
            durationText.Bind(TextBlock.ForegroundProperty, durationText.GetResourceObservable("FaintTextBrush"));

            return grid;
        }
    }
}
