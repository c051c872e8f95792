using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Streaming;
using SkiaSharp;

namespace Lucent.Mac;

/// <summary>A remote app's saved playlists, listed and played in place of its files.</summary>
public partial class LibraryWindow
{
    /// <summary>The column widths the open remote list's showing columns are laid out in.</summary>
    private ColumnGrips PlaylistColumnGrips => _playlistColumnGrips ??=
        new ColumnGrips(PlaylistColumnHeader,
            () => _playlistShown.Select(PlaylistColumns.Width).ToList(), ResizePlaylistColumns, FitPlaylistColumn,
            PlaylistColumnsResized);

    /// <summary>The column the open remote list is sorted by, when it has that column.</summary>
    private PlaylistColumn ShownPlaylistSort => _openRemoteList is { } remoteList
        && PlaylistColumns.For(remoteList).Contains(_settings.PlaylistSortColumn)
            ? _settings.PlaylistSortColumn
            : PlaylistColumn.Order;

    /// <summary>Works the order out against the column the list is sorted by: one the list lacks falls back to Order.</summary>
    private bool ShownPlaylistDescending => _settings.PlaylistSortDescending && ShownPlaylistSort == _settings.PlaylistSortColumn;

    /// <summary>Opens straight onto a playlist's songs, in place of the library list.</summary>
    internal void ShowPlaylistPreview(RemoteApp app, RemotePlaylist playlist, RemoteList list)
    {
        // The row list is built from just this playlist, and the first row that carries it is kept
        // as the open remote.
        _openRemote = LibraryItem.RemotePlaylistRows(app, AppName(app), [playlist],
                RemotePlaylistSort.Name).First(row => row.RemotePlaylist != null);
        RemotePlaylistName.Text = playlist.Name;
        // Everything of the library list is hidden so only the playlist panel shows.
        SearchRow.IsVisible = FilterRow.IsVisible = LibraryView.IsVisible = EmptyLibraryHint.IsVisible = false;
        RemotePlaylistPanel.IsVisible = true;
        ShowRemoteSongs(list, list.Note);
    }

    /// <summary>The remote playlist panel's column headings, marked with the list's order.</summary>
    private void UpdatePlaylistHeadings()
    {
        var list = _openRemoteList;
        var tracks = list?.Tracks.Count ?? 0;
        // Sorting a list of zero or one track changes nothing, so the sort button and headings
        // only show from two tracks.
        RemoteSortButton.IsVisible = PlaylistColumnHeader.IsVisible = tracks > 1;
        RemoteSortLabel.Text = PlaylistColumns.SortLabel(ShownPlaylistSort, ShownPlaylistDescending);
        // Headings are rebuilt from scratch each time, so their order and marks follow the
        // settings.
        PlaylistColumnHeadings.Children.Clear();
        foreach (var column in _playlistShown)
        {
            var title = new TextBlock
            {
                Text = PlaylistHeadingText(column),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = PlaylistColumns.AlignRight(column) ? TextAlignment.Right : TextAlignment.Left
            };
            var heading = new Border
            {
                Child = title,
                Width = PlaylistColumns.Width(column),
                Padding = new Thickness(8, 0),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = column
            };
            ToolTip.SetTip(heading, $"Sort by {PlaylistColumns.Label(column).ToLowerInvariant()}. "
                + "Drag to move it, or drag the line beside it to resize it.");
            title.SetResourceReference(TextBlock.ForegroundProperty, PlaylistHeadingBrush(column));
            heading.SetResourceReference(Border.BorderBrushProperty, "HairlineBrush");
            heading.PointerPressed += OnHeadingPointerPressed;
            heading.PointerMoved += OnHeadingPointerMoved;
            heading.PointerReleased += OnHeadingPointerReleased;
            // Capture lost without a release, such as the window losing focus, still puts a
            // dragged heading back.
            heading.PointerCaptureLost += (_, _) => EndHeadingDrag();
            PlaylistColumnHeadings.Children.Add(heading);
        }
        PlaylistTitleHeading.Text = PlaylistHeadingText(PlaylistColumn.Title);
        PlaylistTitleHeading.SetResourceReference(TextBlock.ForegroundProperty,
            PlaylistHeadingBrush(PlaylistColumn.Title));
        PlaylistLengthHeading.Text = PlaylistHeadingText(PlaylistColumn.Length);
        PlaylistLengthHeading.SetResourceReference(TextBlock.ForegroundProperty,
            PlaylistHeadingBrush(PlaylistColumn.Length));
        PlaylistColumnGrips.Place();
    }

    /// <summary>Remembers widths the playlist panel's columns were dragged or fitted to, by name.</summary>
    private void ResizePlaylistColumns(double[] widths)
    {
        foreach (var (column, width) in _playlistShown.Zip(widths))
        {
            // Widths are kept by the column's name in the same table the song columns use.
            _settings.ColumnWidths[column.ToString()] = width;
        }
        ShowPlaylistColumnWidths();
    }

    /// <summary>Shows widths the playlist panel's columns are held at, without widening the window.</summary>
    private void ShowPlaylistColumnWidths()
    {
        foreach (var heading in PlaylistColumnHeadings.Children.OfType<Border>())
        {
            if (heading.Tag is PlaylistColumn column)
            {
                heading.Width = PlaylistColumns.Width(column);
            }
        }
        ColumnWidths.Refresh();
        PlaylistColumnGrips.Place();
    }

    /// <summary>A playlist column was dropped at a width: keeps it, and shows the widths.</summary>
    private void PlaylistColumnsResized()
    {
        _settings.Save();
        // ShowColumnWidths refreshes the shared widths, which cover the playlist columns too.
        ShowColumnWidths();
    }

    /// <summary>The double-click fit: sets the playlist panel's column to what its widest value needs.</summary>
    private void FitPlaylistColumn(int index)
    {
        // An index past the shown columns, such as a grip left from an earlier layout, is ignored.
        if (index >= _playlistShown.Count)
        {
            return;
        }
        // The width fits the widest cell in the column, or the heading text if that is wider;
        // empty cells and repeated text are skipped, and a column with no text at all falls back
        // to the heading alone.
        var needed = Math.Max(
            _openRemoteEntries.Where(entry => entry.Cells.Count > index).Select(entry => entry.Cells[index].Text)
                .Where(text => text.Length > 0).Distinct().Select(text => (double)TextWidth(text, 12)).DefaultIfEmpty(0)
                .Max(),
            TextWidth(PlaylistHeadingText(_playlistShown[index]), 11));
        var widths = _playlistShown.Select(PlaylistColumns.Width).ToArray();
        // Fit may hold the width back to the room the grips have, so the result can be narrower
        // than needed.
        widths[index] = ColumnWidths.Fit(widths, index, needed, PlaylistColumnGrips.Room);
        ResizePlaylistColumns(widths);
        PlaylistColumnsResized();
    }

    /// <summary>The playlist panel's heading name, marked with the way the list is sorted by it.</summary>
    private string PlaylistHeadingText(PlaylistColumn column) =>
        ShownPlaylistSort == column
            ? $"{PlaylistColumns.Heading(column)} {(ShownPlaylistDescending ? "▼" : "▲")}"
            : PlaylistColumns.Heading(column);

    /// <summary>The panel's heading color: accent while the list is sorted by it.</summary>
    private string PlaylistHeadingBrush(PlaylistColumn column)
    {
        return ShownPlaylistSort == column ? "AccentBrush" : "FaintTextBrush";
    }

    /// <summary>Sorts the open remote list by a column, like a click on its heading: again the other way when the list is already sorted that way, unless flipping is turned off, which a menu wants.</summary>
    private void SortPlaylistBy(PlaylistColumn column, bool flipIfSorted = true)
    {
        // The current direction is read from ShownPlaylistDescending, so a saved column this list
        // lacks counts as Home, ascending.
        _settings.PlaylistSortDescending = ShownPlaylistSort == column && flipIfSorted
            ? !ShownPlaylistDescending
            : PlaylistColumns.DescendingFirst(column);
        _settings.PlaylistSortColumn = column;
        _settings.Save();
        if (_openRemoteList is { } list)
        {
            // Cleared before relisting; when laying out marks no row, the list scrolls back to its
            // top.
            _remoteMarked = false;
            ShowRemoteSongs(list, list.Note);
            if (!_remoteMarked && _openRemoteEntries.Count > 0)
            {
                RemotePlaylistView.ScrollIntoView(_openRemoteEntries[0]);
            }
        }
    }

    /// <summary>A click on a title sorts by it.</summary>
    private void OnPlaylistTitleHeadingClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            SortPlaylistBy(PlaylistColumn.Title);
        }
    }

    /// <summary>A click on the Length title sorts by it.</summary>
    private void OnPlaylistLengthHeadingClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            SortPlaylistBy(PlaylistColumn.Length);
        }
    }

    /// <summary>Lays the open list out again in its current order, like a sort click that keeps the order.</summary>
    private void RelistPlaylist()
    {
        if (_openRemoteList is { } list)
        {
            ShowRemoteSongs(list, list.Note);
        }
    }

    /// <summary>Shows the playlist panel column, or hides it again: the choice stays for the next opening, and the window widens to room for a shown column before the list is laid out.</summary>
    private void TogglePlaylistColumn(PlaylistColumn column)
    {
        if (!_settings.PlaylistColumnsShown.Remove(column))
        {
            _settings.PlaylistColumnsShown.Add(column);
            // The window widens before RelistPlaylist so the list lays out already at its new
            // width.
            WidenToFit(_playlistShown.Sum(PlaylistColumns.Width) + PlaylistColumns.Width(column) + TitleRoom);
        }
        _settings.Save();
        RelistPlaylist();
    }

    /// <summary>Widens once to room for the shown playlist columns.</summary>
    private void WidenForPlaylistColumns()
    {
        // Runs once in all: the flag is saved before widening so later openings don't widen again.
        if (!_settings.PlaylistColumnsFitted && _playlistShown.Count > 0)
        {
            _settings.PlaylistColumnsFitted = true;
            _settings.Save();
            WidenToFit(_playlistShown.Sum(PlaylistColumns.Width) + TitleRoom);
        }
    }

    /// <summary>Moves a shown playlist column to just after another (null: first), and lays the list out again: the order stays for the next opening.</summary>
    private void MovePlaylistColumn(PlaylistColumn column, PlaylistColumn? after)
    {
        var shown = _settings.PlaylistColumnsShown;
        // Dropping a column after itself, or moving one that is not shown, leaves the order alone.
        if (after == column || !shown.Remove(column))
        {
            return;
        }
        // The index of after is looked up once column has been removed, so it counts only the
        // other columns.
        shown.Insert(after == null ? 0 : shown.IndexOf(after.Value) + 1, column);
        _settings.Save();
        RelistPlaylist();
    }

    /// <summary>Moves a dragged playlist heading to where it was dropped: after every shown column it ended up past.</summary>
    private void DropPlaylistHeading(PlaylistColumn column, double x)
    {
        PlaylistColumn? after = null;
        double width = 0;
        foreach (var shown in _playlistShown)
        {
            var shownWidth = PlaylistColumns.Width(shown);
            // A drop beyond a column's middle places the dragged one after it; a drop before every
            // middle leaves after null, so it goes first.
            if (shown != column && x > width + shownWidth / 2)
            {
                after = shown;
            }
            width += shownWidth;
        }
        MovePlaylistColumn(column, after);
    }
}
