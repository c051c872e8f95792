/*
 * Runs the visual picker for the visualizer window. BuildChoices turns the host's preset names
 * into VisualChoice entries, whose positions in _choices match the host's PresetIndex, and builds
 * the tag list. ShowActiveList narrows those entries by the active list, the switched-on filter,
 * the search words and the ticked tags into _shown. It then lays _shown out as _rows, where family
 * folders can sit before their members. Stepping, picking and favoriting all change
 * _host.PresetIndex or the settings and then go through ShowPreset, which updates the label, the
 * list selection, the saved last visual and the history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Visualizer;

namespace Lucent.Mac;

public partial class VisualizerWindow : ToolWindow
{
    /// <summary>
    /// Step to the previous visual. Back retraces the visuals the window
    /// showed; otherwise it goes up the list.
    /// </summary>
    public void PreviousPreset(PreviousVisualMode mode)
    {
        // With no host or no visuals there is nothing to step through, so stepping does nothing.
        if (_host == null || _presetNames.Count == 0)
        {
            return;
        }
        if (mode == PreviousVisualMode.LastShown)
        {
            // The predicate passes only names FindChoice can still resolve, so visuals that have
            // since gone away are skipped.
            if (_history.Back(name => FindChoice(name) != null) is { } back)
            {
                _host.PresetIndex = FindChoice(back).Index;
                // ShowPreset also records this name in the history again.
                ShowPreset();
                return;
            }
        }
        // Up the list, and Back with nothing to go back to.
        ChangePreset(-1);
    }

    /// <summary>
    /// Matches names ignoring case and returns the first match, or null when none matches.
    /// </summary>
    private VisualChoice FindChoice(string name) =>
        _choices.Find(choice => string.Equals(choice.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The tip explains how Previous goes: Back to the visual shown before this
    /// one, or up the list, and how to switch either.
    /// </summary>
    public void UpdatePreviousButton()
    {
        // Any mode other than UpInList gets the Back wording.
        var list = _settings.PreviousVisual == PreviousVisualMode.UpInList;
        ToolTip.SetTip(PreviousButton,
            list
                ? "Previous visual in the list (B). Options > Visuals can make it go back to the one shown before instead"
                : "Back to the visual shown before this one (B). Options > Visuals can make it go up the list instead");
    }

    public void ChangePreset(int step)
    {
        if (_host == null || _presetNames.Count == 0)
        {
            return;
        }
        // Steps within the filtered and sorted visuals when any are shown; when the filters leave
        // nothing, it steps through every visual instead.
        var pool = _shown.Count > 0 ? _shown : _choices;
        var current = pool.FindIndex(choice => choice.Index == _host.PresetIndex);
        // Wraps both ways: with 5 in the pool, current 0 and step -1 gives ((-1 % 5) + 5) % 5 = 4.
        // If the playing visual is not in the pool, forward starts at the first visual and
        // backward at the last.
        current = current < 0 ? (step > 0 ? 0 : pool.Count - 1) : ((current + step) % pool.Count + pool.Count) % pool.Count;
        _host.PresetIndex = pool[current].Index;
        ShowPreset();
    }

    private void ShowPreset()
    {
        if (_host == null || _presetNames.Count == 0)
        {
            PresetName.Text = "No visuals found";
            return;
        }
        // Clamps a stale index into range; _choices holds one entry per name in _presetNames, so
        // the clamped index also fits _choices.
        var index = Math.Clamp(_host.PresetIndex, 0, _presetNames.Count - 1);
        var choice = _choices[index];
        PresetName.Text = choice.Label;
        // A visual hidden by the filters, or inside a collapsed folder, is not in the rows, so the
        // selection is cleared rather than set to an item the list does not show.
        PresetList.SelectedItem = _shown.Contains(choice) && _rows.Contains(choice) ? choice : null;
        // The current name is saved as LastVisual and recorded in the history on every change,
        // whether the change came from stepping, Back or a pick.
        _settings.LastVisual = choice.Name;
        _history.Shown(choice.Name);
        UpdateFavoriteButton();
    }

    private void OnTogglePresetPicker(object? sender, RoutedEventArgs e) => TogglePresetPicker();

    public void TogglePresetPicker()
    {
        // A click on the button that light-dismisses the popup fires Closed just before this
        // handler runs. Within 250 ms that click closes the picker rather than opening it again at
        // once.
        if (PresetPopup.IsOpen || (DateTime.UtcNow - _presetPopupClosedAt) < TimeSpan.FromMilliseconds(250))
        {
            PresetPopup.IsOpen = false;
            return;
        }
        if (_presetNames.Count == 0)
        {
            return;
        }
        if (!IsVisible)
        {
            ShowWindow();
        }
        if (!IsActive && !SingleWindow.Holds(this))
        {
            Activate();
        }
        // These two orders depend on recent picks and favorites, which change without a rebuild,
        // so the list is sorted again before it opens.
        if (_settings.VisualSort is VisualSort.RecentlyUsed or VisualSort.FavoritesFirst)
        {
            ShowActiveList();
        }
        PresetPopup.IsOpen = true;
        if (PresetList.SelectedItem is { } picked)
        {
            // Brings the playing visual into view in a long list.
            PresetList.ScrollIntoView(picked);
        }
        // Typing goes straight into the search.
        Dispatcher.UIThread.Post(() =>
        {
            // The post runs after the popup has opened; the check covers a popup that closed again
            // in between.
            if (PresetPopup.IsOpen)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            }
        }, DispatcherPriority.Input);
    }

    // Note when the picker closed, so the click that closed it does not re-open it.
    private void OnPresetPopupClosed(object? sender, EventArgs e)
    {
        _presetPopupClosedAt = DateTime.UtcNow;
    }

    private void KeepPickerOpen(bool keep)
    {
        // While keep is true, clicks outside the popup do not close it.
        PresetPopup.IsLightDismissEnabled = !keep;
    }

    private void OnPresetListClick(object? sender, PointerReleasedEventArgs e)
    {
        // Only plain left clicks pick a visual. Clicks on a button inside a row, such as the star,
        // are left to that button.
        if (e.InitialPressMouseButton != MouseButton.Left || e.KeyModifiers.HasFlag(KeyModifiers.Control)
            || e.Source is not Visual source || IsInsideButton(source))
        {
            return;
        }
        // Folder rows have a VisualFamilyFolder as their DataContext, so clicking a folder header
        // picks nothing.
        if (source.FindAncestorOfType<ListBoxItem>(true) is { DataContext: VisualChoice choice })
        {
            PickPreset(choice);
        }
    }

    private bool IsInsideButton(Visual source)
    {
        // Walks up from the clicked element and stops at the list itself, so buttons outside the
        // list do not count.
        for (var visual = source; visual != null && visual != PresetList; visual = visual.GetVisualParent())
        {
            if (visual is Button)
            {
                return true;
            }
        }
        return false;
    }

    private void OnPresetListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && PresetList.SelectedItem is VisualChoice choice)
        {
            PickPreset(choice);
            e.Handled = true;
        }
    }

    // Folder rows are not picked: the selection moves on to the next visual in the same direction.
    private void OnPresetListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (PresetList.SelectedItem is not VisualFamilyFolder)
        {
            return;
        }
        // The position the selection came from, or -1 when nothing was selected before.
        var previous = e.RemovedItems.Count > 0 ? _rows.IndexOf(e.RemovedItems[0]) : -1;
        var selected = PresetList.SelectedIndex;
        // Moving up keeps going up. Example: leaving row 3 for a folder at row 4 searches rows 5,
        // 6 and so on for a visual.
        var direction = selected < previous ? -1 : 1;
        for (var i = selected + direction; i >= 0 && i < _rows.Count; i += direction)
        {
            if (_rows[i] is VisualChoice)
            {
                PresetList.SelectedIndex = i;
                PresetList.ScrollIntoView(i);
                return;
            }
        }
        // With no visual that way, the selection goes back where it was; if nothing was selected
        // before, this clears it.
        PresetList.SelectedIndex = previous;
    }

    private void OnPresetRowPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // A container may not have its DataContext yet, so the row at the same index is checked as
        // well.
        e.Container.Classes.Set("folder", e.Container.DataContext is VisualFamilyFolder || _rows.ElementAtOrDefault(e.Index) is VisualFamilyFolder);
    }

    private void PickPreset(VisualChoice choice)
    {
        if (_host != null)
        {
            _host.PresetIndex = choice.Index;
            ShowPreset();
        }
        // The pick is remembered for the recently-used order even when there is no host.
        VisualSorts.Remember(_settings.RecentVisuals, choice.Name);
        PresetPopup.IsOpen = false;
    }

    private void BuildChoices()
    {
        var faves = new HashSet<string>(_settings.FavoriteVisuals, StringComparer.OrdinalIgnoreCase);
        var meta = _host?.Presets ?? Array.Empty<PresetSource>();
        _choices = _presetNames.Select((name, i) =>
        {
            // Presets metadata may be shorter than the names; visuals without it go into family
            // "Other" with no tags or author.
            var source = i < meta.Count ? meta[i] : null;
            // Tags are sorted by VisualStyles.TagOrder first and then by name, ignoring case.
            var tags = (source?.Tags ?? Array.Empty<string>()).OrderBy(VisualStyles.TagOrder).ThenBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToList();
            return new VisualChoice(name, i, source?.Family ?? "Other", tags, source?.Author)
            {
                IsFavorite = faves.Contains(name),
                Added = source?.Added,
                IsLucentOriginal = source?.IsLucentOriginal ?? false,
            };
        }).ToList();

        var ticked = new HashSet<string>(_settings.VisualTagFilter, StringComparer.OrdinalIgnoreCase);
        // Only tags carried by at least one visual appear, once each ignoring case, and ticks
        // saved in settings are restored.
        _tags = _choices.SelectMany(choice => choice.Tags).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(VisualStyles.TagOrder).ThenBy(tag => tag, StringComparer.OrdinalIgnoreCase)
            .Select(tag => new VisualTag(tag) { IsChecked = ticked.Contains(tag) }).ToList();
        TagList.ItemsSource = _tags;
        // MatchesTags reads this cached set, so it must be rebuilt whenever ticks change and
        // before ShowActiveList runs.
        _tickedTags = TickedTags();
        ShowActiveList();
    }

    /// <summary>
    /// "Favorites" maps to the favorite names and any other name to a saved list; null means no
    /// list is chosen, so all visuals are used.
    /// </summary>
    private List<string>? NamesInList(string? list) => list switch
    {
        null => null,
        "Favorites" => _settings.FavoriteVisuals,
        _ when _settings.VisualLists.TryGetValue(list, out var names) => names,
        _ => null,
    };

    private void ShowActiveList()
    {
        var list = _settings.ActiveVisualList;
        // A named list that no longer exists falls back to all visuals and is cleared in settings;
        // this method does not save that change.
        if (list != null && list != "Favorites" && !_settings.VisualLists.ContainsKey(list))
        {
            list = _settings.ActiveVisualList = null;
        }
        var inList = NamesInList(list);
        var switchedOn = _choices.Where(IsSwitchedOn).ToList();
        // True when IsSwitchedOn leaves out at least one visual.
        var hiding = switchedOn.Count < _choices.Count;
        var available = inList == null
            ? switchedOn
            : switchedOn.Where(choice => new HashSet<string>(inList, StringComparer.OrdinalIgnoreCase).Contains(choice.Name)).ToList();
        var matching = available.Where(MatchesSearch).ToList();
        // Counts use the visuals that pass the list and search but ignore the ticked tags, so each
        // count stays the same as tags are ticked.
        foreach (var tag in _tags)
        {
            tag.Count = matching.Count(choice => choice.Tags.Contains(tag.Name, StringComparer.OrdinalIgnoreCase));
        }
        // Tags combine with OR: a visual shows if it has any ticked tag.
        _shown = InPickerOrder(matching.Where(MatchesTags)).ToList();
        FillRows();
        ListPickerLabel.Text = list == null ? "All visuals" : $"{list} ({available.Count})";
        UpdateFavoritesOnlyButton();
        VisualCount.Text = VisualChoice.CountText(_shown.Count, available.Count);
        var narrowed = inList != null || hiding || _tickedTags.Count > 0 || _searchWords.Length > 0;
        if (_host != null)
        {
            // Auto only gets its own names when the picker is narrowed and shows at least one
            // visual; otherwise it is given null.
            _host.AutoCycleNames = narrowed && _shown.Count > 0
                ? _shown.Select(choice => choice.Name).ToList()
                : null;
        }
        ShowListHint(list, available.Count, narrowed);
        ShowPreset();
    }

    private void FillRows()
    {
        foreach (var folder in _folders.Values)
        {
            // Old folders are unhooked before being dropped so their expand events no longer reach
            // OnFolderChanged.
            folder.PropertyChanged -= OnFolderChanged;
        }
        _folders.Clear();
        var rows = new List<object>();
        if (_settings.GroupVisualsByFamily)
        {
            foreach (var group in _shown.GroupBy(choice => choice.Family, StringComparer.OrdinalIgnoreCase))
            {
                var members = group.ToList();
                // While searching, every family is open so matches are visible; otherwise the
                // saved collapsed families stay closed.
                var folder = new VisualFamilyFolder(group.Key, members, _searchWords.Length > 0 || !_collapsedFamilies.Contains(group.Key));
                folder.PropertyChanged += OnFolderChanged;
                _folders[group.Key] = folder;
                rows.Add(folder);
                if (folder.IsExpanded)
                {
                    rows.AddRange(members);
                }
            }
        }
        else
        {
            rows.AddRange(_shown);
        }
        // The same _rows collection is kept and refilled rather than replaced.
        _rows.Clear();
        foreach (var row in rows)
        {
            _rows.Add(row);
        }
    }

    private void OnFolderChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not VisualFamilyFolder folder || e.PropertyName != nameof(VisualFamilyFolder.IsExpanded))
        {
            return;
        }
        var index = _rows.IndexOf(folder);
        if (index < 0)
        {
            return;
        }
        if (folder.IsExpanded)
        {
            for (var i = 0; i < folder.Members.Count; i++)
            {
                // The members go straight after the folder row, in the folder's order.
                _rows.Insert(index + 1 + i, folder.Members[i]);
            }
        }
        else
        {
            // Removes the visual rows up to the next folder row or the end.
            while (index + 1 < _rows.Count && _rows[index + 1] is VisualChoice)
            {
                _rows.RemoveAt(index + 1);
            }
        }
        // Folders opened by a search are not saved. Add and Remove return true only on a real
        // change, so settings are saved only then.
        if (_searchWords.Length == 0 && (folder.IsExpanded ? _collapsedFamilies.Remove(folder.Name) : _collapsedFamilies.Add(folder.Name)))
        {
            SaveCollapsedFamilies();
        }
        // On expanding, the playing visual gets selected again, because ShowPreset left it
        // unselected while it was hidden.
        if (folder.IsExpanded && _host != null
            && folder.Members.FirstOrDefault(choice => choice.Index == _host.PresetIndex) is { } playing)
        {
            PresetList.SelectedItem = playing;
        }
    }

    private List<VisualChoice> InPickerOrder(IEnumerable<VisualChoice> choices)
        => VisualSorts.Order(choices, _settings.VisualSort, _settings.GroupVisualsByFamily, _settings.RecentVisuals);

    /// <summary>
    /// With no ticked tags, every visual matches.
    /// </summary>
    private bool MatchesTags(VisualChoice choice)
        => _tickedTags.Count == 0 || choice.Tags.Any(_tickedTags.Contains);

    private bool MatchesSearch(VisualChoice choice)
        => SearchText.Matches(choice.SearchKey, _searchWords);

    private HashSet<string> TickedTags()
        => new(_tags.Where(tag => tag.IsChecked).Select(tag => tag.Name), StringComparer.OrdinalIgnoreCase);

    private void ShowListHint(string? list, int inListCount, bool narrowed)
    {
        var tagged = _tags.Where(tag => tag.IsChecked).Select(tag => tag.Name).ToList();
        var tags = string.Join(" or ", tagged);
        var text = (SearchBox.Text ?? string.Empty).Trim();
        var searching = _searchWords.Length > 0;
        var clauses = new List<string>();
        if (tagged.Count > 0) clauses.Add("tagged " + tags);
        if (searching) clauses.Add("matching “" + text + "”");
        var clause = string.Join(" and ", clauses);
        // An empty list gets its own hint first; then a filter that shows nothing; then the plain
        // list hint, or a count of shown against the list's size with the filter clauses.
        ListHint.Text = list != null && inListCount == 0
            ? list == "Favorites" ? "No favorites yet. Click a visual's star to add it here." : "This list is empty. Right-click any visual in All visuals to add it."
            : _shown.Count == 0
                ? !searching ? "None of these visuals are tagged " + tags + ". Tick other tags, or click Clear."
                    : $"No visuals {(tagged.Count > 0 ? "tagged " + tags + " " : string.Empty)}match “{text}”. Try other words, or press Esc to clear the search."
                : clauses.Count == 0 ? "Auto plays from this list, and N and B step through it."
                : $"Showing {_shown.Count} of {inListCount}, {clause}. Auto plays from these, and N and B step through them.";
        // The hint shows only while a list, the switched-on filter, tags or a search narrows the
        // visuals.
        ListHint.IsVisible = narrowed;
        ClearTagsButton.IsVisible = tagged.Count > 0;
        TagHint.IsVisible = _tags.Count > 0;
        ToolTip.SetTip(PresetPickerButton, clauses.Count == 0 ? "Choose a visual (V)" : "Choose a visual (V). Showing only visuals " + clause + ".");
    }

    private void UseList(string? list)
    {
        _settings.ActiveVisualList = list;
        // The choice is saved before the list is rebuilt.
        _settings.Save();
        ShowActiveList();
    }

    private void OnToggleFavoritesOnly(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => UseList(_settings.ActiveVisualList == "Favorites" ? null : "Favorites");

    private void UpdateFavoritesOnlyButton()
    {
        var on = _settings.ActiveVisualList == "Favorites";
        // One brush key colors both the button text and the icon outline.
        var kind = on ? "AccentBrush" : "FaintTextBrush";
        ResourceReferences.SetResourceReference(FavoritesOnlyButton, TemplatedControl.ForegroundProperty, kind);
        ResourceReferences.SetResourceReference(FavoritesOnlyIcon, Avalonia.Controls.Shapes.Shape.StrokeProperty, kind);
        ToolTip.SetTip(FavoritesOnlyButton, on ? "Show all visuals again" : "Show only your favorite visuals");
        if (on)
        {
            ResourceReferences.SetResourceReference(FavoritesOnlyIcon, Avalonia.Controls.Shapes.Shape.FillProperty, "AccentBrush");
        }
        else
        {
            // When off, the icon keeps only its outline.
            FavoritesOnlyIcon.Fill = Avalonia.Media.Brushes.Transparent;
        }
    }

    private void UpdateFavoriteButton()
    {
        var current = CurrentChoice();
        var on = current?.IsFavorite ?? false;
        FavoriteButton.IsChecked = on;
        ToolTip.SetTip(FavoriteButton, on ? "Remove this visual from your favorites (F)" : "Make this visual a favorite (F)");
        if (on)
        {
            ResourceReferences.SetResourceReference(FavoriteIcon, Avalonia.Controls.Shapes.Shape.FillProperty, "AccentBrush");
        }
        else
        {
            FavoriteIcon.Fill = Avalonia.Media.Brushes.Transparent;
        }
    }

    private VisualChoice? CurrentChoice()
        => _host is { PresetIndex: >= 0 } && _host.PresetIndex < _choices.Count ? _choices[_host.PresetIndex] : null;

    private void OnToggleFavorite(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ToggleFavorite();

    public void ToggleFavorite()
    {
        var current = CurrentChoice();
        if (current != null)
        {
            SetFavorite(current, !current.IsFavorite);
        }
        else
        {
            // With no current visual, the button is just reset from the current state.
            UpdateFavoriteButton();
        }
    }

    private void OnStarClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { DataContext: VisualChoice choice })
        {
            SetFavorite(choice, !choice.IsFavorite);
        }
        // The click is marked handled whether or not a visual was found.
        e.Handled = true;
    }

    private void SetFavorite(VisualChoice choice, bool favorite)
    {
        choice.IsFavorite = favorite;
        // Every copy of the name is removed, ignoring case, before it is added again, so the list
        // never holds it twice.
        _settings.FavoriteVisuals.RemoveAll(name => string.Equals(name, choice.Name, StringComparison.OrdinalIgnoreCase));
        if (favorite)
        {
            _settings.FavoriteVisuals.Add(choice.Name);
        }
        _settings.Save();
        if (_settings.ActiveVisualList == "Favorites")
        {
            // Unstarring a visual while the popup shows Favorites leaves the rows as they are.
            // Only the count label and Auto's names are updated.
            if (!PresetPopup.IsOpen || favorite)
            {
                ShowActiveList();
            }
            else
            {
                ListPickerLabel.Text = $"Favorites ({_settings.FavoriteVisuals.Count})";
                var names = _choices.Where(other => other.IsFavorite && IsSwitchedOn(other) && MatchesTags(other) && MatchesSearch(other)).Select(other => other.Name).ToList();
                // Auto gets the favorites that still pass the switched-on filter, tags and search,
                // or null when none do.
                _host!.AutoCycleNames = names.Count == 0 ? null : names;
            }
        }
        UpdateFavoriteButton();
    }
}
