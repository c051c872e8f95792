/*
 * Handles the library window's events. Change notices from the library, settings, tags, status and
 * stats trigger a new search, a view rebuild, a refresh or a status update. Context menus let the
 * user sort the shown remote playlist and arrange its columns. Button handlers pass folder, import
 * and store actions on to the window or its Player. Losing pointer capture on either kind of
 * heading ends the heading drag.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac
{
    /// <summary>
    /// The library browser: the music library's folder tree topped
    /// with a search box, and the shown remote playlist.
    /// </summary>
    public partial class LibraryWindow : ToolWindow
    {
        /// <summary>
        /// Any library change runs the current search again, so the results stay in step with the
        /// library.
        /// </summary>
        private void OnLibraryChanged(object? sender, EventArgs a) => ApplySearch();
        private void OnSettingsChanged(object? sender, EventArgs a) => RebuildLibraryView();

        // While searching, the refresh waits for the background pass;
        // outside of search a changing tag repaints only when the sort
        // needs tags.
        private void OnTagsChanged(object? sender, EventArgs a)
        {
            if (IsSearching)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    RefreshView();
                    UpdateLibraryStatus();
                }, DispatcherPriority.Background);
            }
            else if (LibraryItemComparer.NeedsTags(_settings))
            {
                RefreshView();
            }
        }

        private void OnLibraryStatusChanged(object? sender, EventArgs a) => UpdateLibraryStatus();
        /// <summary>
        /// StatsChanged is queued on the UI thread instead of running inside the call that raised
        /// the event.
        /// </summary>
        private void OnStatsChanged(object? sender, EventArgs a) => Dispatcher.UIThread.Post(StatsChanged);

        // The sort choice for the shown list's columns, opened from its
        // sort button, over the shown columns and their widths.
        private void OnRemoteSortMenu(object? sender, RoutedEventArgs e)
        {
            // With no remote list open, no menu is built.
            if (!(_openRemoteList is { } list)) return;
            var menu = new ContextMenu
            {
                PlacementTarget = RemoteSortButton,
                Placement = PlacementMode.Bottom,
            };
            foreach (var column in PlaylistColumns.For(list))
            {
                // Radio items mark the column the list is sorted by now.
                var item = new MenuItem { Header = PlaylistColumns.Label(column), ToggleType = MenuItemToggleType.Radio, IsChecked = ShownPlaylistSort == column };
                item.Click += (_, _) => SortPlaylistBy(column, false);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var columns = new MenuItem { Header = "Columns" };
            AddPlaylistColumnChoices(columns.Items);
            menu.Items.Add(columns);
            menu.Open(RemoteSortButton);
        }

        // The right-menu of the shown playlist heads: the ordinary headings
        // menu, with this over the column under the pointer: its place at
        // either side, its hiding, and a reset of every width.
        private void OnPlaylistColumnHeaderMenuOpening(object? sender, ContextRequestedEventArgs e)
        {
            // Marking the request handled stops it from going on to handlers further up the tree.
            e.Handled = true;
            var menu = new ContextMenu { PlacementTarget = PlaylistColumnHeader, Placement = PlacementMode.Pointer };
            // The nearest Border, which may be the source itself, carries the column in its Tag.
            // Clicks outside a column heading leave only the reset and choice items.
            var host = (e.Source as Visual)?.FindAncestorOfType<Border>(true);
            if (host?.Tag is PlaylistColumn column)
            {
                int index = _playlistShown.IndexOf(column);
                var left = new MenuItem { Header = "Move left", IsEnabled = index > 0 };
                // Trace with shown [A, B, C, D]. Moving C (index 2) left passes A. Moving B (index
                // 1) left passes null. Moving C right passes D.
                left.Click += (_, _) => MovePlaylistColumn(column, index >= 2 ? _playlistShown[index - 2] : null);
                var right = new MenuItem { Header = "Move right", IsEnabled = index < _playlistShown.Count - 1 };
                right.Click += (_, _) => MovePlaylistColumn(column, _playlistShown[index + 1]);
                var hide = new MenuItem { Header = $"Hide {PlaylistColumns.Label(column)}" };
                hide.Click += (_, _) => TogglePlaylistColumn(column);
                menu.Items.Add(left);
                menu.Items.Add(right);
                menu.Items.Add(hide);
                menu.Items.Add(new Separator());
            }
            // Widths are reset by each shown column's name as a string.
            AddResetWidths(menu.Items, _playlistShown.Select(shown => shown.ToString()).ToList());
            AddPlaylistColumnChoices(menu.Items);
            menu.Open(PlaylistColumnHeader);
        }

        private void OnChangeFolder(object? sender, RoutedEventArgs e) => LinkLibraryFolder();
        private void OnResetSubfolders(object? sender, RoutedEventArgs e)
        {
            // Setting the subfolder choice back to Ask and saving makes the setting take effect at
            // once.
            _settings.LibrarySubfolders = LibrarySubfolders.Ask;
            _settings.Save();
        }
        /// <summary>
        /// When no Player is set, the import request does nothing.
        /// </summary>
        private void OnImportToLibrary(object? sender, RoutedEventArgs e) => Player?.ShowImport();
        private void OnRemoveFolder(object? sender, RoutedEventArgs e) => RemoveAllLibraryFolders();
        private void OnChooseFolderHint(object? sender, RoutedEventArgs e) => LinkLibraryFolder();
        private void OnOpenMusicStore(object? sender, RoutedEventArgs e) => Player?.ShowStores();
        /// <summary>
        /// Headings are turned off while the current grouping stays as it is.
        /// </summary>
        private void OnMinimize(object? sender, RoutedEventArgs e) => SetLibraryHeadings(false, _settings.LibraryGrouping);
        /// <summary>
        /// Paths match the folder anchor regardless of letter case, using ordinal comparison.
        /// </summary>
        private bool IsFolderAnchor(string path)
            => string.Equals(path, _folderAnchor, StringComparison.OrdinalIgnoreCase);

        private void OnHeadingCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndHeadingDrag();

        /// <summary>
        /// Each entry's cells are built from the shown columns, the track and its index, so they
        /// follow the current column layout.
        /// </summary>
        private RemoteListEntry ToRemoteEntry((RemoteTrack Track, int Index) song)
            => new RemoteListEntry(song.Track) { Cells = PlaylistColumns.Cells(_playlistShown, song.Track, song.Index) };

        /// <summary>
        /// Losing capture on a playlist heading ends the drag just as it does for library headings.
        /// </summary>
        private void OnPlaylistHeadingCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndHeadingDrag();
    }
}
