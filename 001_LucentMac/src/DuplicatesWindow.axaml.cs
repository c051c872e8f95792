/*
 * Lists library items judged to be duplicates and moves the ticked copies to the Trash. Prepare
 * must run before the window is shown: it stores the library, settings and player, then calls
 * Find. Find builds the groups through DuplicateFinder and subscribes to each row's changes, so
 * the remove button follows the ticks. OnRemove plans the removal, asks for confirmation, trashes
 * the files off the UI thread, moves favorites through the player, rescans the library and calls
 * Find again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>The Duplicates window. It lists the songs the library holds more than once and moves
/// the ticked copies to the Trash. Their favorites move to the copy that stays.</summary>
public partial class DuplicatesWindow : Window
{
    /// <summary>
    /// These stay null until Prepare runs, and Find and OnRemove read them without checks.
    /// </summary>
    private MusicLibrary _library = null!;
    private AppSettings _settings = null!;
    private MainWindow? _player;
    private List<DuplicateGroup> _groups = [];

    public DuplicatesWindow()
    {
        InitializeComponent();
        Chrome.UseLucentFrame(this);
    }

    public void Show(Window owner, MusicLibrary library, AppSettings settings, MainWindow player)
    {
        Prepare(library, settings, player);
        Show(owner);
    }

    /// <summary>Points the window at the library before it is shown, and finds the duplicates in it.</summary>
    internal void Prepare(MusicLibrary library, AppSettings settings, MainWindow player)
    {
        _library = library;
        _settings = settings;
        _player = player;
        Find();
    }

    private void Find()
    {
        // Detach from the previous rows before replacing them, so each row in the new list ends up
        // with one handler.
        foreach (var row in _groups.SelectMany(group => group.Rows)) row.PropertyChanged -= OnRowChanged;
        _groups = DuplicateFinder.Find(_library.Items);
        foreach (var row in _groups.SelectMany(group => group.Rows)) row.PropertyChanged += OnRowChanged;

        GroupList.ItemsSource = _groups;

        var copies = _groups.Sum(group => group.Rows.Count);
        // Two groups holding 3 and 2 copies read "2 songs · 5 files"; the text is blank when there
        // are no groups.
        CountText.Text = _groups.Count == 0 ? string.Empty : $"{_groups.Count:N0} {(_groups.Count == 1 ? "song" : "songs")}  ·  {copies:N0} files";

        // While tags are still being read, artist, title or length may be missing, so matches can
        // be hidden until scanning ends.
        var scanning = _library.IsScanning ? " The library is still reading tags, so look again when it's done." : string.Empty;
        SummaryText.Text = _groups.Count == 0
            ? "No duplicates found. Songs count as the same when the artist, title, and length match." + scanning
            : "Songs with the same artist, title, and length. Ticked copies go to the Trash, and their plays, ratings, and favorites move to the copy you keep." + scanning;
        UpdateRemoveButton();
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateRemoveButton();

    private void UpdateRemoveButton()
    {
        // Counts ticked rows across all groups: one tick in one group and two in another gives
        // "Move 3 to Trash".
        var ticked = _groups.Sum(group => group.Rows.Count(row => row.Remove));
        RemoveButton.Content = ticked == 0 ? "Move to Trash" : $"Move {ticked:N0} to Trash";
        RemoveButton.IsEnabled = ticked > 0;
        RemoveButton.IsVisible = _groups.Count > 0;
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        var removal = DuplicateFinder.Plan(_groups);
        // The plan decides which files go, so nothing happens when it removes none.
        if (removal.Remove.Count == 0) return;

        // A group with every row ticked keeps no copy, and the confirmation warns about how many
        // such groups there are.
        var groups = _groups.Count(group => group.Rows.All(row => row.Remove));
        var extra = groups == 0 ? string.Empty : $"\n\n{(groups == 1 ? "One song has" : $"{groups} songs have")} every copy ticked, so no copy of {(groups == 1 ? "it" : "them")} will be left.";
        var choice = await MessageWindow.ShowAsync(this,
            $"Move {removal.Remove.Count:N0} {(removal.Remove.Count == 1 ? "file" : "files")} to the Trash?{extra}",
            "Duplicates", MessageButtons.YesNo);
        if (choice != MessageResult.Yes) return;

        // Disabling the window stops ticks from changing while trashing and rescanning are under
        // way.
        IsEnabled = false;
        // A separate list is taken on the UI thread, so the background task does not read the
        // settings collection itself.
        var favorites = _settings.FavoriteTracks.ToList();
        var (trashed, carried) = await Task.Run(() =>
        {
            // Only paths that really reached the Trash are passed to CarryOver, so favorites move
            // only for files that are gone.
            var trashed = Trash.MoveToTrash(removal.Remove);
            return (trashed, DuplicateFinder.CarryOver(removal, trashed, favorites));
        });

        // A duplicate's star is a fact about the song, so it moves with the song. When both
        // copies were starred there is only one favorite left.
        if (_player != null)
        {
            _player.SetFavoriteTracks(carried, true);
            // Favorite paths are matched without regard to case.
            _player.SetFavoriteTracks(trashed.Where(path => favorites.Contains(path, StringComparer.OrdinalIgnoreCase)), false);
        }
        // Rescanning first lets Find rebuild the groups without the trashed files.
        await _library.RescanAsync();
        IsEnabled = true;
        Find();

        // Planned minus moved: 5 planned and 3 trashed reports 2 failures.
        var failed = removal.Remove.Count - trashed.Count;
        if (failed > 0)
            await MessageWindow.ShowAsync(this,
                $"{failed:N0} {(failed == 1 ? "file" : "files")} couldn't be moved to the Trash. They may be open in another app, or read-only.",
                "Duplicates");
    }

    /// <summary>Double-clicking a copy plays it.</summary>
    private void OnCopyDoubleClick(object? sender, TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not DuplicateCopy row) return;
        // Marking the tap handled stops it from going further once a copy has been found.
        e.Handled = true;
        _player?.PlayFromLibrary(row.Item);
    }

    private void OnPlayCopy(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is DuplicateCopy row) _player?.PlayFromLibrary(row.Item);
    }

    private void OnShowCopy(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is DuplicateCopy row) _player?.ShowInExplorer(row.Item.Path);
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
