/*
 * Builds the visualizer window's preset header in code: a DockPanel whose star button and family
 * badges bind by property name to the current DataContext (IsFavorite, IsMilkDrop, IsAvs, Name,
 * Byline, StyleText). Brushes come from dynamic resources, so they follow theme changes without
 * rebuilding the controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>
/// The window that hosts the visualizer.
/// </summary>
public partial class VisualizerWindow : ToolWindow
{
    /// <summary>
    /// Builds the header row for the current preset: the favourite star,
    /// the MilkDrop / AVS family badges and the preset's name and byline.
    /// </summary>
    private Control BuildPresetHeader()
    {
        // A transparent background, rather than none, makes empty parts of the row hit-testable,
        // so the StyleText tooltip appears anywhere over the header.
        var panel = new DockPanel { Background = Brushes.Transparent };
        panel.Bind(ToolTip.TipProperty, new Binding("StyleText"));

        var starButton = new Button
        {
            Theme = this.FindResource("IconButton") as ControlTheme,
            Width = 24,
            Height = 24,
            Margin = new Thickness(6, -4, -4, -4),
        };
        // Right-docked children stack inward from the right edge in the order they are added:
        // star, then the MilkDrop badge, then the AVS badge. The label is added last and fills the
        // remaining space.
        DockPanel.SetDock(starButton, Dock.Right);
        starButton.Click += OnStarClick;
        starButton.Bind(ToolTip.TipProperty, new Binding("IsFavorite") { Converter = StarTip });

        var star = new Avalonia.Controls.Shapes.Path
        {
            Data = this.FindResource("StarIcon") as Geometry,
            StrokeThickness = 1.2,
            StrokeJoin = PenLineJoin.Round,
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
        };
        star.Classes.Add("star");
        // Toggles the "favorite" style class with IsFavorite, so styles can fill the star without
        // the code swapping any geometry.
        star.BindClass("favorite", new Binding("IsFavorite"), null!);
        starButton.Content = star;
        panel.Children.Add(starButton);

        panel.Children.Add(CreateFamilyBadge("IsMilkDrop", "A MilkDrop preset", "MILKDROP"));
        panel.Children.Add(CreateFamilyBadge("IsAvs", "An AVS preset", "AVS"));

        var label = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Classes.Add("label");
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));

        var nameRun = new Run();
        nameRun.Bind(Run.TextProperty, new Binding("Name"));
        label.Inlines!.Add(nameRun);

        var bylineRun = new Run { FontSize = 11 };
        bylineRun.Bind(Run.TextProperty, new Binding("Byline"));
        // The byline shares the name's TextBlock, smaller and muted, so both are cut by one
        // ellipsis when the row is narrow.
        bylineRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush"));
        label.Inlines.Add(bylineRun);

        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// visibilityPath names a boolean property on the DataContext, for example "IsMilkDrop". The
    /// badge is shown only while that property is true.
    /// </summary>
    private static Border CreateFamilyBadge(string visibilityPath, string tip, string text)
    {
        var badge = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(5, 1, 5, 1),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(badge, Dock.Right);
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        badge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FaintLineBrush"));
        ToolTip.SetTip(badge, tip);

        var caption = new TextBlock
        {
            Text = text,
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
        };
        caption.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush"));
        badge.Child = caption;
        return badge;
    }
}
