using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Streaming;
using SkiaSharp;

namespace Lucent.Mac;

/// <summary>The library list's column headings: sorting by them, moving them and turning columns on and off.</summary>
public partial class LibraryWindow
{
    /// <summary>The column's title, marked with the way the list is sorted by it.</summary>
    private string HeadingText(LibraryColumn column) =>
        HeadingSort is (LibraryColumn sorted, var descending) && sorted == column
            ? $"{LibraryColumns.Heading(column)} {(descending ? "▼" : "▲")}"
            : LibraryColumns.Heading(column);

    /// <summary>The column's title's color: accent while the list is sorted by it.</summary>
    private string HeadingBrush(LibraryColumn column)
    {
        // Only the column matters here, not the direction, so the accent stays while the sort
        // flips between up and down.
        return HeadingSort.Item1 == column ? "AccentBrush" : "FaintTextBrush";
    }

    /// <summary>
    /// Sorts the songs by a column, like a click on its title: again the other way when
    /// the list is already sorted that way, unless flipping is turned off, which a menu wants.
    /// </summary>
    private void SortByColumn(LibraryColumn column, bool flipIfSorted = true)
    {
        // The same headings serve the saved playlists, which keep their own sort settings apart
        // from the songs'.
        if (ShowingPlaylists)
        {
            SortPlaylistsByColumn(column);
            return;
        }
        // A column not sorted yet starts in its own first direction, so switching columns never
        // keeps the old one's direction; a menu passes false so picking the current column again
        // keeps the order.
        _settings.LibrarySortDescending = _settings.LibrarySortColumn == column && flipIfSorted
            ? !_settings.LibrarySortDescending
            : LibraryColumns.DescendingFirst(column);
        // The column is set only after the check above, which compares against the one sorted
        // before.
        _settings.LibrarySortColumn = column;
        _settings.Save();
        // The label is read from the settings, so it follows the save rather than coming before
        // it.
        SortLabel.Text = LibraryItemComparer.LabelFor(_settings);
        UpdateColumnHeadings();
        RebuildLibraryView();
    }

    /// <summary>
    /// Sorts the saved playlists by a column, like a click on its title: again the other
    /// way when the list is already sorted that way.
    /// </summary>
    private void SortPlaylistsByColumn(LibraryColumn column)
    {
        (_settings.SavedPlaylistSortColumn, _settings.SavedPlaylistSortDescending) =
            SavedPlaylistOrder.Next(_settings.SavedPlaylistSortColumn, _settings.SavedPlaylistSortDescending,
                column);
        // Saved before the list is rebuilt, so the order holds even if rebuilding fails.
        _settings.Save();
        UpdateColumnHeadings();
        RebuildLibraryView();
    }

    /// <summary>A click on a title sorts by it, like the one in the Tag menu.</summary>
    private void OnTitleHeadingClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            SortByColumn(LibraryColumn.Title);
        }
    }

    /// <summary>A click on the Length title sorts by it, like the one in the Tag menu.</summary>
    private void OnLengthHeadingClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            SortByColumn(LibraryColumn.Length);
        }
    }

    /// <summary>
    /// Shows the column, or hides it again: the choice stays for the next start, and the
    /// window widens to room for a shown one.
    /// </summary>
    private void ToggleColumn(LibraryColumn column)
    {
        // Remove returns false when the column was hidden, so one call both hides a shown column
        // and tells that a hidden one should be added.
        if (!_settings.LibraryColumnsShown.Remove(column))
        {
            _settings.LibraryColumnsShown.Add(column);
            // ShownWidth is read before ApplyColumns, so the new column's width is added by hand;
            // the title keeps TitleRoom beside the columns.
            WidenToFit(LibraryColumns.ShownWidth + LibraryColumns.Width(column) + TitleRoom);
        }
        _settings.Save();
        ApplyColumns();
    }

    /// <summary>Widens to at least the width, the rest of the player following.</summary>
    private void WidenToFit(double needed)
    {
        // Only ever widens: a window already wide enough keeps its width, and it never narrows
        // here.
        if (Bounds.Width < needed)
        {
            // Inside the player the whole layout has to grow, so the player resizes rather than
            // this window alone.
            if (Player != null)
            {
                Player.WidenLibrary(needed);
            }
            else
            {
                Width = needed;
            }
        }
    }

    /// <summary>The first window open widens for columns enabled while it was closed.</summary>
    private void WidenForNewColumnsWhenShown()
    {
        // Posted at background priority so the widening waits until the opened window has been
        // laid out and Bounds holds its real width.
        Opened += (_, _) => Dispatcher.UIThread.Post(WidenForNewColumns,
            DispatcherPriority.Background);
    }

    /// <summary>Widens to room for all the shown columns when the settings ask for it.</summary>
    private void WidenForNewColumns()
    {
        // Playlist columns take their width elsewhere, so the flag stays set until the song list
        // is showing; it is cleared before widening so it happens once.
        if (_settings.LibraryNeedsWidening && !ShowingPlaylists)
        {
            _settings.LibraryNeedsWidening = false;
            WidenToFit(LibraryColumns.ShownWidth + TitleRoom);
        }
    }

    /// <summary>Moves a shown column to the place, kept within the shown ones.</summary>
    private void MoveColumn(LibraryColumn column, int index)
    {
        var shown = _settings.LibraryColumnsShown;
        // Clamping keeps the target within the list; with no shown columns the column is not found
        // below, so nothing moves.
        index = Math.Clamp(index, 0, shown.Count - 1);
        var from = shown.IndexOf(column);
        // A column that is not shown, or already in place, causes no save or relayout.
        if (from >= 0 && from != index)
        {
            shown.RemoveAt(from);
            shown.Insert(index, column);
            _settings.Save();
            ApplyColumns();
        }
    }

    /// <summary>The Columns submenu in the sort's menu: one toggle per optional column.</summary>
    private MenuItem ColumnsMenu()
    {
        var menu = new MenuItem { Header = "Columns" };
        AddColumnChoices(menu.Items);
        return menu;
    }

    /// <summary>One toggle item for each optional column, in both menus the window has.</summary>
    private void AddColumnChoices(Avalonia.Controls.ItemCollection items)
    {
        foreach (var column in LibraryColumns.Choosable)
        {
            var item = new MenuItem
            {
                Header = LibraryColumns.Label(column),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _settings.LibraryColumnsShown.Contains(column),
                StaysOpenOnClick = true
            };
            // The item stays open on click, so its check is set again from the settings after the
            // toggle rather than left to flip by itself.
            item.Click += (_, _) =>
            {
                ToggleColumn(column);
                item.IsChecked = _settings.LibraryColumnsShown.Contains(column);
            };
            items.Add(item);
        }
    }

    /// <summary>Sorts the list by any tag, shown as a column or not.</summary>
    private MenuItem SortByTagMenu()
    {
        var menu = new MenuItem { Header = "Sort by tag" };
        foreach (var column in LibraryColumns.All)
        {
            var item = new MenuItem
            {
                Header = LibraryColumns.Label(column),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _settings.LibrarySortColumn == column
            };
            // From the menu, choosing the sorted tag again keeps the direction instead of flipping
            // it.
            item.Click += (_, _) => SortByColumn(column, flipIfSorted: false);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>A secondary-button click on a shown column's heading: the column's menu.</summary>
    private void OnColumnHeaderMenuOpening(object? sender, ContextRequestedEventArgs e)
    {
        // Handled first so no other context menu opens, even over the row where no heading is
        // found.
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = ColumnHeader, Placement = PlacementMode.Pointer };
        // The click can land on the title inside a heading, so the nearest Border up the tree, the
        // target included, is the heading that carries the column.
        var heading = (e.Source as Visual)?.FindAncestorOfType<Border>(true);
        if (heading?.Tag is LibraryColumn column)
        {
            // The index is taken once while the menu opens; the move items use it later, when the
            // menu is clicked.
            var index = _settings.LibraryColumnsShown.IndexOf(column);
            var moveLeft = new MenuItem { Header = "Move left", IsEnabled = index > 0 };
            moveLeft.Click += (_, _) => MoveColumn(column, index - 1);
            var moveRight = new MenuItem { Header = "Move right", IsEnabled = index < _settings.LibraryColumnsShown.Count - 1 };
            moveRight.Click += (_, _) => MoveColumn(column, index + 1);
            var hide = new MenuItem { Header = $"Hide {LibraryColumns.Label(column)}" };
            hide.Click += (_, _) => ToggleColumn(column);
            menu.Items.Add(moveLeft);
            menu.Items.Add(moveRight);
            menu.Items.Add(hide);
            menu.Items.Add(new Separator());
        }
        // Reset widths covers the shown columns by the names their widths are kept under.
        AddResetWidths(menu.Items, LibraryColumns.Shown.Select(shown => shown.ToString()).ToList());
        AddColumnChoices(menu.Items);
        menu.Open(ColumnHeader);
    }

    /// <summary>Presses on a heading start following it: a click sorts, a drag moves the column.</summary>
    private void OnHeadingPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a sort or a drag; other buttons are left for the context
        // menu.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _pressedHeading = (Border)sender!;
        // The press point is measured in the headings row, which does not move, not in the
        // heading, which the drag translates.
        _headingPressPoint = e.GetPosition(HeadingsOf(_pressedHeading));
        _draggingHeading = false;
        // Capture keeps move and release events coming to this heading when the pointer leaves it
        // during a drag.
        e.Pointer.Capture(_pressedHeading);
        e.Handled = true;
    }

    /// <summary>Moves the pressed heading along with the pointer, until it is let go.</summary>
    private void OnHeadingPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedHeading == null || sender != _pressedHeading)
        {
            return;
        }
        var dx = e.GetPosition(HeadingsOf(_pressedHeading)).X - _headingPressPoint.X;
        // A press that moves less than 4 pixels stays a click; once dragging starts, small moves
        // back still follow the pointer.
        if (!_draggingHeading && Math.Abs(dx) < 4)
        {
            return;
        }
        _draggingHeading = true;
        _pressedHeading.RenderTransform = new TranslateTransform(dx, 0);
        _pressedHeading.Opacity = 0.7;
    }

    /// <summary>A still press sorts by the column, a dragged one moves it to where it is dropped.</summary>
    private void OnHeadingPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var heading = _pressedHeading;
        if (heading == null || sender != heading)
        {
            return;
        }
        var dragged = _draggingHeading;
        // The drop point is read before capture is released and the drag's transform is cleared.
        var x = e.GetPosition(HeadingsOf(heading)).X;
        e.Pointer.Capture(null);
        EndHeadingDrag();
        e.Handled = true;
        if (heading.Tag is PlaylistColumn playlistColumn)
        {
            if (dragged)
            {
                DropPlaylistHeading(playlistColumn, x);
            }
            else
            {
                SortPlaylistBy(playlistColumn);
            }
            return;
        }
        if (heading.Tag is not LibraryColumn column)
        {
            return;
        }
        if (!dragged)
        {
            SortByColumn(column);
            return;
        }
        // Columns after the dragged one are counted as if it had been taken out, since MoveColumn
        // removes it before inserting.
        var rest = _settings.LibraryColumnsShown.Where(shown => shown != column).ToList();
        var index = 0;
        double width = 0;
        foreach (var shown in LibraryColumns.Shown)
        {
            var shownWidth = LibraryColumns.Width(shown);
            // A column is passed once the drop is beyond its middle; widths follow the laid-out
            // order, the dragged column's included. For example, with widths 100 and 80 after the
            // dragged one, a drop at 150 passes the first (middle 50) but not the second (middle
            // 140).
            if (shown != column && x > width + shownWidth / 2)
            {
                index = rest.IndexOf(shown) + 1;
            }
            width += shownWidth;
        }
        MoveColumn(column, index);
    }

    /// <summary>The row of column headings a pressed heading is laid out in.</summary>
    private static Visual HeadingsOf(Border heading) => (Visual)heading.Parent!;

    /// <summary>Lets a dragged heading go back where it was laid out.</summary>
    private void EndHeadingDrag()
    {
        // Pressed may already be null when capture is lost after release, so this can run twice
        // safely.
        if (_pressedHeading != null)
        {
            _pressedHeading.RenderTransform = null;
            _pressedHeading.Opacity = 1;
            _pressedHeading = null;
        }
        _draggingHeading = false;
    }
}
