using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class LibraryWindow : ToolWindow
{
    /// <summary>The song rows of the list, as BuildTrackRow draws them.</summary>
    internal static IDataTemplate TrackRowTemplate { get; } =
        new FuncDataTemplate<LibraryItem>((_, _) => BuildTrackRow(), supportsRecycling: true);

    /// <summary>A heading for the list, open unless the listener closed it, and hooked to OnHeadingChanged.</summary>
    private FolderHeading NewHeading(string name, string? label = null)
    {
        var heading = new FolderHeading(name, label, isSubheading: label is not null)
        {
            IsExpanded = !_collapsedFolders.Contains(name),
            IsHighlighted = _highlightedFolders.Contains(name),
        };
        heading.PropertyChanged += OnHeadingChanged;
        return heading;
    }

    /// <summary>One cell of a song row: its text, as wide as its column, after a hairline.</summary>
    private static Control LibraryRowView()
    {
        var border = new Border
        {
            Padding = new Thickness(8, 0, 8, 0),
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        border.Bind(Layoutable.WidthProperty, new Binding("Width"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("HairlineBrush"));

        var text = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.Classes.Add("cell");
        text.BindClass("right", new Binding("AlignRight"), null);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("MutedTextBrush"));
        border.Child = text;
        return border;
    }
}
