using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class LibraryWindow : ToolWindow
{
    /// <summary>The song rows of the list, as BuildTrackRow draws them.</summary>
    public static IDataTemplate TrackRowTemplate { get; } =
        new FuncDataTemplate<LibraryItem>((_, _) => BuildTrackRow(), supportsRecycling: true);

    /// <summary>The cells of a song row, the library's and a streaming playlist's, as LibraryRowView draws them.</summary>
    public static IDataTemplate CellTemplate { get; } =
        new FuncDataTemplate<LibraryCell>((_, _) => LibraryRowView(), supportsRecycling: true);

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

    /// <summary>The columns chosen in the settings, as wide as they were dragged, shown in the heading and in every row.</summary>
    private void ApplyColumns()
    {
        ColumnWidths.Custom = _settings.ColumnWidths;
        LibraryColumns.Shown = _settings.LibraryColumnsShown.ToList();
        UpdateColumnHeadings();
        foreach (var item in _library.Items.Concat(_savedPlaylistItems))
            item.ColumnsChanged();
    }

    /// <summary>One toggle item for each optional column of the playlist panel.</summary>
    private void AddPlaylistColumnChoices(ItemCollection items)
    {
        foreach (var column in PlaylistColumns.Choosable)
        {
            var item = new MenuItem
            {
                Header = PlaylistColumns.Label(column),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _settings.PlaylistColumnsShown.Contains(column),
                StaysOpenOnClick = true
            };
            item.Click += (_, _) =>
            {
                TogglePlaylistColumn(column);
                item.IsChecked = _settings.PlaylistColumnsShown.Contains(column);
            };
            items.Add(item);
        }
    }

    /// <summary>True when the window was put away while its menu was open, so the menu's choice is let go.</summary>
    private bool CloseWithMenuOpen() => !IsVisible;

    private void StartPlaying(List<LibraryItem> songs) =>
        Player?.ReplaceQueue(songs.Select(song => song.ToTrack()).ToList(), 0);

    private void AddToQueue(List<LibraryItem> songs) =>
        Player?.AddToQueue(songs.Select(song => song.ToTrack()).ToList());

    /// <summary>The open remote playlist's songs as rows, each with its cells.</summary>
    private List<RemoteListEntry> PlaylistEntries(RemoteList? list) =>
        list is null ? [] : list.Tracks.Select((track, index) => ToRemoteEntry((track, index))).ToList();

    /// <summary>Says for four seconds what became of a song, under the open playlist, then puts its note back.</summary>
    private void ShowRemoteSongNotice(string text) => FlashRemotePlaylistNote(text);
}
