using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Lucent.ClassicSkins;
using Lucent.Editor;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using SkiaSharp;

namespace Lucent.Mac;

/// <summary>
/// The Mac playlist window: the list, its menus and the classic-skin playlist frame.
/// </summary>
public partial class QueueWindow : ToolWindow
{
    /// <summary>
    /// Pushes the playback state onto the classic playlist frame and repaints when the
    /// displayed text, row or face changes.
    /// </summary>
    private void ShowClassicState(bool force)
    {
        if (!_classicOn || !IsVisible) return;
        var ScrollViewer = Scroller();
        if (ScrollViewer is not null)
        {
            var Travel = ScrollViewer.Extent.Height - ScrollViewer.Viewport.Height;
            // Below half a pixel of travel the list is treated as not scrollable, which also keeps
            // the fraction below from dividing by zero or a tiny number.
            _frame.CanScroll = Travel > 0.5;
            _frame.ScrollFraction = Travel > 0.5 ? ScrollViewer.Offset.Y / Travel : 0;
        }
        _frame.IsActive = IsActive;
        // The last element flips twice a second, so the frame repaints at least at that rate while
        // something on it blinks; the seconds are truncated so sub-second position changes don't
        // force a repaint.
        var State = (_frame.PlayState, (int)_frame.Position.TotalSeconds, _frame.ShowRemaining, DateTime.UtcNow.Millisecond >= 500);
        // Repaints only when the shown state tuple changes, unless forced.
        if (force || !Equals(State, _shownState))
        {
            _shownState = State;
            _classicView.Refresh();
        }
    }

    // -- The classic list ------------------------------------------------------------------

    /// <summary>The list that is currently shown — exactly one of the two is visible at a time.</summary>
    private ListBox ShownList => RemoteListView.IsVisible ? RemoteListView : PlaylistView;

    /// <summary>The scroll viewer of the shown list, for driving the classic scroll bar.</summary>
    private ScrollViewer? Scroller()
    {
        return ShownList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
    }

    /// <summary>Scrolls the shown list by a fraction of its travel, from the classic scroll bar.</summary>
    private void ScrollTo(double Fraction)
    {
        var ScrollViewer = Scroller();
        if (ScrollViewer is null) return;
        // Travel is clamped at zero so a list shorter than its viewport scrolls to the top instead
        // of a negative offset.
        ScrollViewer.Offset = new Avalonia.Vector(ScrollViewer.Offset.X, Fraction *
            Math.Max(0, ScrollViewer.Extent.Height - ScrollViewer.Viewport.Height));
    }

    /// <summary>Scrolls the shown list by a number of rows, for the mouse wheel over the classic view.</summary>
    private void ScrollBy(int Rows)
    {
        var ScrollViewer = Scroller();
        if (ScrollViewer is null) return;
        // Falls back to 26 when the resource is missing or isn't a double.
        var Height = Resources["ClassicRowHeight"] is double RowHeight ? RowHeight : 26;
        // Clamped at zero only at the top; scrolling past the bottom is left to the scroll viewer.
        ScrollViewer.Offset = new Avalonia.Vector(ScrollViewer.Offset.X, Math.Max(0, ScrollViewer.Offset.Y + Rows * Height));
    }

    /// <summary>
    /// Runs a command the classic playlist window clicked — close, the add/remove/select/misc
    /// menus, a scroll, or one of the shared player commands. The shared commands go to the
    /// main window so the two always agree.
    /// </summary>
    private void OnClassicCommand(ClassicPlaylistCommand command)
    {
        switch (command)
        {
            case ClassicPlaylistCommand.Close:
                Hide();
                break;
            case ClassicPlaylistCommand.Add:
                ShowClassicMenu(
                    ("Add files…", () => Player?.AddFilesFromDialog(this)),
                    ("Add a folder…", () => Player?.AddFolderFromDialog(this)));
                break;
            case ClassicPlaylistCommand.Remove:
                ShowClassicMenu(
                    ("Remove the selected songs", () => Player?.RemoveFromQueue(SelectedEntries())),
                    ("Keep only the selected songs", () =>
                    {
                        // The selection is copied into a set before any removal, so the kept songs
                        // stay fixed while the queue changes and each lookup is a constant-time
                        // check.
                        var Kept = new HashSet<Lucent.Playlist.PlaylistEntry>(SelectedEntries());
                        // Takes the rows from PlaylistView, not the shown list, so this acts on
                        // the queue even when the remote list is visible.
                        Player?.RemoveFromQueue(PlaylistView.Items.OfType<Lucent.Playlist.PlaylistEntry>().Where(Entry => !Kept.Contains(Entry)).ToList());
                    }),
                    ("Clear the queue", () => Player?.ClearQueue()));
                break;
            case ClassicPlaylistCommand.Select:
                ShowClassicMenu(
                    ("Select all", PlaylistView.SelectAll),
                    ("Select none", PlaylistView.UnselectAll),
                    ("Invert the selection", InvertSelection));
                break;
            case ClassicPlaylistCommand.Misc:
                ShowClassicMenu(
                    ("Edit info…", () => OnEditInfo(this, new Avalonia.Interactivity.RoutedEventArgs())),
                    (SelectedEntries().FirstOrDefault() is { } First ? VideoEdit.EditorMenuItem(First.Track.Path).Item1 : "Open in editor…",
                     () => OnOpenInEditor(this, new Avalonia.Interactivity.RoutedEventArgs())),
                    ("Show in Finder", () => OnShowInExplorer(this, new Avalonia.Interactivity.RoutedEventArgs())));
                break;
            case ClassicPlaylistCommand.List:
                if (Player is not null)
                {
                    var ListMenu = new Avalonia.Controls.ContextMenu { Placement = Avalonia.Controls.PlacementMode.Pointer };
                    Player.FillPlaylistsMenu(ListMenu, this);
                    ListMenu.Open(_classicView);
                }
                break;
            case ClassicPlaylistCommand.ScrollUp:
                // The scroll buttons move four rows at a time.
                ScrollBy(-4);
                break;
            case ClassicPlaylistCommand.ScrollDown:
                ScrollBy(4);
                break;
            default:
                // Anything not handled above is mapped to the main player's command, and unmapped
                // values are dropped.
                if (command switch
                {
                    ClassicPlaylistCommand.Previous => ClassicCommand.Previous,
                    ClassicPlaylistCommand.Play => ClassicCommand.Play,
                    ClassicPlaylistCommand.Pause => ClassicCommand.Pause,
                    ClassicPlaylistCommand.Stop => ClassicCommand.Stop,
                    ClassicPlaylistCommand.Next => ClassicCommand.Next,
                    ClassicPlaylistCommand.Eject => ClassicCommand.Open,
                    _ => (ClassicCommand?)null
                } is { } mapped)
                    Player?.RunClassicCommand(mapped);
                break;
        }
    }

    /// <summary>A context menu of plain items, opened where the classic button was pressed.</summary>
    private void ShowClassicMenu(params (string Header, Action Run)[] items)
    {
        var Menu = new Avalonia.Controls.ContextMenu { Placement = Avalonia.Controls.PlacementMode.Pointer };
        foreach (var (Header, Run) in items)
        {
            var Item = new Avalonia.Controls.MenuItem { Header = Header };
            Item.Click += (_, _) => Run();
            Menu.Items.Add(Item);
        }
        // Opening against the classic view with pointer placement puts the menu where the button
        // was clicked.
        Menu.Open(_classicView);
    }

    /// <summary>Selects every row that wasn't selected, and unselects the ones that were.</summary>
    private void InvertSelection()
    {
        // The selection is captured before UnselectAll clears it; reading it afterwards would
        // select every row.
        var Selected = new HashSet<Lucent.Playlist.PlaylistEntry>(SelectedEntries());
        PlaylistView.UnselectAll();
        foreach (var Entry in PlaylistView.Items.OfType<Lucent.Playlist.PlaylistEntry>().Where(Entry => !Selected.Contains(Entry)))
            PlaylistView.SelectedItems?.Add(Entry);
    }
}
