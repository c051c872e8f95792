/*
 * Builds one text cell as a bordered TextBlock whose width, text and "right" class are bound to
 * the data context's Size.Width, Text and AlignRight, with its colors taken from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Lucent.Mac;

public partial class LibraryWindow : Windows.ToolWindow
{
    private static class TextCellTemplate
    {
        public static Control Build()
        {
            var border = new Border();
            border.Bind(Layoutable.WidthProperty, new Binding("Size.Width"));
            border.Padding = new Thickness(8, 0, 8, 0);
            // A left-only hairline draws the divider between this cell and the one before it.
            border.BorderThickness = new Thickness(1, 0, 0, 0);
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("HairlineBrush"));

            var text = new TextBlock();
            border.Child = text;
            text.Classes.Add("cell");
            text.BindClass("right", new Binding("AlignRight"), null);
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.FontSize = 12;
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            // Dynamic resource lookups let the brushes follow theme changes.
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush"));

            return border;
        }
    }
}
