/*
 * Handles what the listener does in the library list: folding folder headings, stepping through
 * tracks with the keyboard, playing or queueing the selection, and building and sizing the column
 * headings. The list is drawn from `_rows`, a flat list of headings and tracks; folding inserts or
 * removes a heading's rows there, while `_collapsedFolders` remembers closed folders by name for
 * `RefreshView`. Keyboard steps measure from `_focusedRow` while it is still selected and extend
 * shift-selections from `_selectionAnchor`. Column drags and fits reach `ResizeColumns` and
 * `FitColumn` through the `ColumnGrips` callbacks. Those write `_settings.ColumnWidths`, and
 * `ShowColumnWidths` then lays the headings out again.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Windows;
using Lucent;
using Lucent.Playlist;
using Track = Lucent.Playlist.Track;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace Lucent.Mac;

public partial class LibraryWindow : ToolWindow
{
    /// <summary>
    /// Reacts only to a folder heading's `IsExpanded` changing, keeping `_rows` in step by splicing
    /// the heading's open rows in or out directly after it.
    /// </summary>
    private void OnHeadingChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not Library.FolderHeading heading || e.PropertyName != "IsExpanded")
        {
            return;
        }

        // Remember a folder the listener has closed, so coming back to the
        // table keeps it closed.
        if (!IsSearching)
        {
            // Skipped during a search, so folds made against search results do not overwrite the
            // remembered set.
            if (heading.IsExpanded) _collapsedFolders.Remove(heading.Name);
            else _collapsedFolders.Add(heading.Name);

            UpdateFoldAllButton();
        }

        // A heading that is not among the rows has nothing to splice, so only the remembered state
        // changes.
        int row = _rows.IndexOf(heading);
        if (row < 0) return;

        if (heading.IsExpanded)
        {
            // The rows go in right after the heading: a heading at row 4 with three open rows
            // fills rows 5 to 7.
            _rows.InsertRange(row + 1, heading.OpenRows());
        }
        else
        {
            // Selected tracks inside the closing folder leave the selection first, so it never
            // holds rows that are no longer shown; the matches are gathered into a list before any
            // is removed.
            IList? selection = LibraryView.SelectedItems;
            if (selection != null)
                foreach (LibraryItem item in heading.Items.Where(selection.Contains).ToList())
                    selection.Remove(item);
            // The count comes from `OpenRows`, so this relies on it yielding as many rows as were
            // inserted when the folder opened.
            _rows.RemoveRange(row + 1, heading.OpenRows().Count());
        }
    }

    private void OnFoldAllFolders(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With folders A (open) and B (closed), the click closes both; only once every folder is
        // closed does it open them all.
        List<string> names = _groups.Select(heading => heading.Name).ToList();
        // While any folder is open the click closes them all; otherwise it
        // opens them all.
        if (AnyFolderOpen()) _collapsedFolders.UnionWith(names);
        else _collapsedFolders.ExceptWith(names);

        // Fold state lives only in the name set here, so the view is rebuilt from it rather than
        // each heading being toggled.
        RefreshView();
    }

    /// true when any folder in view is open.
    private bool AnyFolderOpen()
    {
        // Matches by name, so two headings sharing a name fold together.
        return _groups.Any(heading => !_collapsedFolders.Contains(heading.Name));
    }

    private void UpdateFoldAllButton()
    {
        // Shown only where headings exist, and disabled while searching because folds made then
        // are not remembered.
        FoldAllButton.IsVisible = ShowingPlaylists || _settings.GroupLibraryByFolder;
        FoldAllButton.IsEnabled = !IsSearching;

        bool expanded = AnyFolderOpen();
        // If the icon resource is missing or is not a `Geometry`, the button keeps its previous
        // icon.
        if (this.TryFindResource(expanded ? "CollapseAllIcon" : "ExpandAllIcon", ActualThemeVariant, out object? icon) &&
            icon is Geometry glyph)
            FoldAllIcon.Data = glyph;

        // The tooltip says "playlist" in the playlist view, otherwise the noun for the current
        // library grouping.
        string noun = ShowingPlaylists ? "playlist" : LibraryGroups.Noun(_settings.LibraryGrouping);
        ToolTip.SetTip(FoldAllButton, expanded ? $"Close every {noun}" : $"Open every {noun}");
    }


    /// <summary>
    /// Takes over the movement keys only when the view is grouped, stepping through track rows so
    /// the highlight never lands on a heading.
    /// </summary>
    private void OnLibraryNavigationKey(object sender, KeyEventArgs e)
    {
        bool moving = _groups.Count > 0 && e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown
            or Key.Home or Key.End;
        if (!moving) return;

        // The rows that are tracks, as indexes into the list; a heading does not step.
        List<(object Row, int Index)> tracks = _rows
            .Select((row, index) => (row, index))
            .Where(pair => pair.row is LibraryItem)
            .ToList();
        // With no tracks the key is still consumed, so the list cannot move onto a heading.
        if (tracks.Count == 0)
        {
            e.Handled = true;
            return;
        }

        LibraryItem? current = LibraryView.SelectedItem as LibraryItem;
        // Measures from the focused row while it is still selected, else from the selected item;
        // with nothing selected, `position` ends up -1.
        int currentIndex = current is null ? -1 : _rows.IndexOf(LibraryFocusedRow() ?? current);
        int position = tracks.FindIndex(pair => pair.Index == currentIndex);
        // Counts a page as visible rows at 48 px each, minus one, and never less than one: a 500
        // px list gives 10 - 1 = 9 tracks.
        int page = System.Math.Max(1, (int)(LibraryView.Bounds.Height / 48) - 1);
        // With no current track, Up goes to the last track and every other key to the first.
        int target = e.Key switch
        {
            Key.Home => 0,
            Key.End => tracks.Count - 1,
            Key.Up => position < 0 ? tracks.Count - 1 : System.Math.Max(0, position - 1),
            Key.Down => position < 0 ? 0 : System.Math.Min(tracks.Count - 1, position + 1),
            Key.PageUp => position < 0 ? 0 : System.Math.Max(0, position - page),
            _ => position < 0 ? 0 : System.Math.Min(tracks.Count - 1, position + page),
        };
        LibraryItem destination = (LibraryItem)tracks[target].Row;

        // Shift selects every track between the anchor and the target in row order; `OfType` drops
        // headings in between. An anchor that has left the rows falls back to the current track,
        // or the first track when none is current.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && LibraryView.SelectedItems is IList selection)
        {
            int anchor = _selectionAnchor is not null && _rows.Contains(_selectionAnchor)
                ? _rows.IndexOf(_selectionAnchor)
                : tracks[System.Math.Max(0, position)].Index;
            // Anchor row 3 and target row 8 take rows 3 to 8, which is Abs(8 - 3) + 1 = 6 rows.
            int other = tracks[target].Index;
            selection.Clear();
            foreach (LibraryItem item in _rows.Skip(System.Math.Min(anchor, other))
                                              .Take(System.Math.Abs(other - anchor) + 1)
                                              .OfType<LibraryItem>())
                selection.Add(item);
            // The highlight rides on the row it stopped on, so the next
            // shift-step measures from there instead of from the anchor again.
            _focusedRow = destination;
            LibraryView.ScrollIntoView(destination);
            if (LibraryView.ContainerFromItem(destination) is ListBoxItem row) row.Focus();
        }
        else
        {
            // A plain step moves the selection and makes the new row the anchor for a later
            // shift-step.
            Windows.ListRows.Focus(LibraryView, destination);
            _selectionAnchor = destination;
            _focusedRow = destination;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The row the highlight is on, while it is one of the selected rows. Once
    /// the selection moves off it, the next step measures from the selection
    /// again.
    /// </summary>
    private LibraryItem? LibraryFocusedRow()
    {
        // Returns the focused row only while it remains in the selection; otherwise the caller
        // falls back to `SelectedItem`.
        return _focusedRow is not null && (LibraryView.SelectedItems?.Contains(_focusedRow) ?? false)
            ? _focusedRow
            : null;
    }

    /// <summary>
    /// The tracks in the order the listener sees them, leaving out
    /// placeholders.
    /// </summary>
    public List<LibraryItem> LibraryInViewOrder()
    {
        // Before any view is built there is nothing in order to return.
        if (!_hasView) return [];

        if (_groups.Count > 0)
        {
            // In a group that has subheadings, only its items without a subheading are taken.
            return _groups
                .SelectMany(group => group.Subheadings.Count > 0
                    ? group.Items.Where(item => !item.HasSubheading)
                    : group.Items)
                .Where(item => !item.IsPlaceholder)
                .ToList();
        }

        return _viewItems.Where(item => !item.IsPlaceholder).ToList();
    }

    /// <summary>The highlighted tracks, in library order.</summary>
    public List<LibraryItem> SelectedLibraryItems()
    {
        // The set gives quick lookups, and the result follows view order rather than the order the
        // rows were clicked.
        HashSet<LibraryItem> selected = new(LibraryView.SelectedItems?.OfType<LibraryItem>()
                                            ?? Enumerable.Empty<LibraryItem>());
        return LibraryInViewOrder().Where(selected.Contains).ToList();
    }

    private void OnLibraryDoubleClick(object? sender, TappedEventArgs e)
    {
        // Walks up from the tapped visual to its list row, so a tap on any part of the row counts.
        if (e.Source is not Visual source ||
            source.FindAncestorOfType<ListBoxItem>(true) is not { } row ||
            row.DataContext is not LibraryItem item)
            return;

        // A remote playlist row opens the playlist instead of playing.
        if (item.RemotePlaylist is not null)
        {
            OpenRemotePlaylist(item);
            return;
        }

        // A placeholder has nothing to play.
        if (!item.IsPlaceholder)
            Player?.PlayFromLibrary(item);
    }

    private void OnLibraryKeyDown(object sender, KeyEventArgs e)
    {
        // Delete or Backspace removes folders only outside the playlist view and only when
        // `FoldersToDelete` returns some; otherwise the later branches are tried.
        if (e.Key is Key.Back or Key.Delete && !ShowingPlaylists && FoldersToDelete() is { Count: > 0 } folders)
        {
            e.Handled = true;
            AskToRemoveLibraryFolders(folders);
        }
        else if (e.Key == Key.Escape && _highlightedFolders.Count > 0)
        {
            // Escape clears the highlighted folders.
            HighlightFolders(System.Array.Empty<string>(), false);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && LibraryView.SelectedItem is LibraryItem remote && remote.RemotePlaylist is not null)
        {
            OpenRemotePlaylist(remote);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && SelectedLibraryItems().FirstOrDefault() is { } item)
        {
            Player?.PlayFromLibrary(item);
            e.Handled = true;
        }
    }

    private void OnLibraryPlayNow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedLibraryItems().FirstOrDefault() is { } item)
            Player?.PlayFromLibrary(item);
    }

    private async void OnLibraryAddToQueue(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        List<LibraryItem> items = SelectedLibraryItems();
        // The tracks are made on the thread pool, so the window stays responsive on a large
        // selection.
        List<Track> tracks = await Task.Run(() => items.Select(item => item.ToTrack()).ToList());
        Player?.AddToQueue(tracks);
    }

    private async void OnLibraryPlayFolder(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedLibraryItems().FirstOrDefault() is not { } chosen) return;

        // The group is the tag subheading when headings are tags, else the file's folder.
        Func<LibraryItem, string> key = HeadingsAreTags
            ? item => item.Subheading
            : item => item.Folder;
        // Takes every track in view sharing the chosen one's key, in view order; choosing the
        // third such track starts the queue at index 2.
        List<LibraryItem> folder = LibraryInViewOrder().Where(item => key(item) == key(chosen)).ToList();
        List<Track> tracks = await Task.Run(() => folder.Select(item => item.ToTrack()).ToList());
        Player?.ReplaceQueue(tracks, folder.IndexOf(chosen));
    }

    private async void OnPlayLibrary(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        List<LibraryItem> items = LibraryInViewOrder();
        // Replaces the queue with every track in view and starts from the first.
        List<Track> tracks = await Task.Run(() => items.Select(item => item.ToTrack()).ToList());
        Player?.ReplaceQueue(tracks, 0);
    }

    private void OnLibraryEditInfo(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Player?.EditInfo(SelectedLibraryItems().Select(item => item.Path));

    private void OnLibraryOpenInEditor(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedLibraryItems().FirstOrDefault() is { } item)
            Player?.OpenInEditor(this, item.Path);
    }

    private void OnLibraryConvert(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Player?.ConvertFiles(this, SelectedLibraryItems().Select(item => item.Path).ToList());

    private void OnFindDuplicates(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => FindDuplicates();

    /// <summary>
    /// Lists the library's duplicates for clearing out.
    /// </summary>
    private void FindDuplicates()
    {
        DuplicatesWindow window = new();
        window.Show(this, _library, _settings, Player);
    }

    private void OnLibraryShowInExplorer(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedLibraryItems().FirstOrDefault() is { } item)
            Player?.ShowInExplorer(item.Path);
    }

    // MARK: - Column widths

    /// <summary>
    /// The grips that resize and fit the heading's columns, made the first
    /// time they are needed.
    /// </summary>
    private Library.ColumnGrips ColumnGrips => _columnGrips ??= new Library.ColumnGrips(
        ColumnHeader,
        () => LibraryColumns.Shown.Select(LibraryColumns.Width).ToList(),
        ResizeColumns,
        FitColumn,
        () => _settings.Save());

    /// <summary>Rebuilds the heading over the columns chosen for the view.</summary>
    private void UpdateColumnHeadings()
    {
        // The heading hides when no columns are chosen, for a remote playlist, and in the playlist
        // view while only placeholder rows exist.
        ColumnHeader.IsVisible = LibraryColumns.Shown.Count > 0 && !ShowingRemotePlaylist &&
                                 (!ShowingPlaylists || _savedPlaylistItems.Any(item => !item.IsPlaceholder));

        ColumnHeadings.Children.Clear();
        foreach (LibraryColumn column in LibraryColumns.Shown)
        {
            TextBlock label = new()
            {
                Text = HeadingText(column),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = LibraryColumns.AlignRight(column) ? TextAlignment.Right : TextAlignment.Left,
            };
            // `Tag` keeps the column so `ShowColumnWidths` can find each heading again and resize
            // it.
            Border heading = new()
            {
                Child = label,
                Width = LibraryColumns.Width(column),
                Padding = new Thickness(8, 0),
                // A hairline at the leading edge marks where each column starts.
                BorderThickness = new Thickness(1, 0, 0, 0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = column,
            };

            ToolTip.SetTip(heading, ShowingPlaylists
                ? $"Sort each playlist by {LibraryColumns.Label(column).ToLowerInvariant()}. " +
                         "A third click puts it back in order. Drag to move it, or drag the line beside it to resize it."
                : $"Sort by {LibraryColumns.Label(column).ToLowerInvariant()}. " +
                         "Drag to move it, or drag the line beside it to resize it.");
            // The foreground comes from the resource `HeadingBrush` names, so it follows theme
            // changes.
            label.SetResourceReference(TextBlock.ForegroundProperty, HeadingBrush(column));
            heading.SetResourceReference(Border.BorderBrushProperty, "HairlineBrush");

            heading.PointerPressed += OnHeadingPointerPressed;
            heading.PointerMoved += OnHeadingPointerMoved;
            heading.PointerReleased += OnHeadingPointerReleased;
            // The pointer slipping off the heading ends the drag too, not only a release.
            heading.PointerCaptureLost += (_, _) => EndHeadingDrag();

            ColumnHeadings.Children.Add(heading);
        }

        // The title and length headings are not rebuilt with the other columns, but they take the
        // same text and brush.
        TitleHeading.Text = HeadingText(LibraryColumn.Title);
        TitleHeading.SetResourceReference(TextBlock.ForegroundProperty, HeadingBrush(LibraryColumn.Title));
        LengthHeading.Text = HeadingText(LibraryColumn.Length);
        LengthHeading.SetResourceReference(TextBlock.ForegroundProperty, HeadingBrush(LibraryColumn.Length));
        // The grips are placed last, once the new headings and their widths exist.
        ColumnGrips.Place();
    }

    /// <summary>Moves the column widths the listener dragged into the settings.</summary>
    private void ResizeColumns(double[] widths)
    {
        // `Zip` stops at the shorter list, so extra widths are ignored; widths are stored under
        // the column's name.
        foreach ((LibraryColumn column, double width) in LibraryColumns.Shown.Zip(widths))
            _settings.ColumnWidths[column.ToString()] = width;

        ShowColumnWidths();
    }

    /// <summary>Lays the title and the columns out to the widths in the settings.</summary>
    private void ShowColumnWidths()
    {
        foreach (Border heading in ColumnHeadings.Children.OfType<Border>())
            if (heading.Tag is LibraryColumn column)
                heading.Width = LibraryColumns.Width(column);

        // Headings are resized first, then the rows are laid out to the same widths.
        ColumnWidths.Refresh();

        ColumnGrips.Place();
    }

    /// <summary>Sizes the column to fit the widest text in it.</summary>
    private void FitColumn(int index)
    {
        // An index past the shown columns is ignored.
        if (index >= LibraryColumns.Shown.Count) return;

        LibraryColumn column = LibraryColumns.Shown[index];
        var items = ShowingPlaylists ? (IReadOnlyList<LibraryItem>)_playlistItems : _library.Items;
        // Measures each distinct non-empty cell at size 12 and the heading at size 11 and takes
        // the widest; the heading text keeps the list from being empty when `Max` runs.
        double text = items.Select(item => LibraryColumns.Text(column, item)).Where(text => text.Length > 0).Distinct()
                           .Select(text => TextWidth(text, 12)).Append(TextWidth(HeadingText(column), 11)).Max();

        double[] widths = LibraryColumns.Shown.Select(LibraryColumns.Width).ToArray();
        // Only the fitted column's width changes, worked out by `ColumnWidths.Fit` from the others
        // and the grips' room.
        widths[index] = ColumnWidths.Fit(widths, index, text, ColumnGrips.Room);
        ResizeColumns(widths);
        // Saved here because a fit finishes at once, unlike a drag.
        _settings.Save();
    }

    private void ResetColumnWidths(IEnumerable<string> names)
    {
        // Drops the stored widths for these names, then lays out both the library and the playlist
        // columns again.
        foreach (string name in names) _settings.ColumnWidths.Remove(name);
        _settings.Save();
        ShowColumnWidths();
        ShowPlaylistColumnWidths();
    }

    /// <summary>
    /// Adds a 'Reset column widths' item over the columns a right-click can
    /// have opened on, when the listener has dragged any of them off theirs.
    /// </summary>
    private void AddResetWidths(ItemCollection items, IReadOnlyList<string> names)
    {
        // The item is offered only when at least one of these columns has a stored width.
        if (!names.Any(_settings.ColumnWidths.ContainsKey)) return;

        MenuItem reset = new() { Header = "Reset column widths" };
        reset.Click += (_, _) => ResetColumnWidths(names);
        items.Add(reset);
        items.Add(new Separator());
    }

    /// <summary>
    /// How wide the text is at the given size, in the window's font.
    /// </summary>
    private double TextWidth(string text, double size)
    {
        // Trailing spaces count toward the width.
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily), size, null).WidthIncludingTrailingWhitespace;
    }

    /// <summary>The column the view is sorted by, and whether it is descending.</summary>
    private (LibraryColumn? Column, bool Descending) HeadingSort => ShowingPlaylists
        ? (_settings.SavedPlaylistSortColumn, _settings.SavedPlaylistSortDescending)
        : (_settings.LibrarySortColumn, _settings.LibrarySortDescending);
}
