/*
 * Runs the visualizer window's picker popup and bottom bar: the menus for choosing and editing
 * lists of visuals, the per-visual right-click menu, grouping, sorting, tag and search filters,
 * the auto-cycle button and its interval menu, and the maximize and full-screen controls. Most
 * handlers follow the same path: they change a field on _settings, call Save, then call
 * ShowActiveList so the rows are rebuilt from the new settings. Before opening a menu, the picker
 * code calls KeepPickerOpen(true), and the menu's Closed handler releases it through
 * KeepPickerOpenUnlessAsking. The _asking counter keeps the picker held while a list-name prompt
 * started from a menu is still on screen. FitBottomBar measures the right-hand controls and lays
 * out the bar's three columns around the picker button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Visualizer;

namespace Lucent.Mac;

public partial class VisualizerWindow : ToolWindow
{
    /// <summary>
    /// The menu is rebuilt on every open, so counts and check marks match the settings at that
    /// moment: All visuals, Favorites, the user lists sorted by current culture ignoring case, then
    /// New list, plus Rename and Delete only while a user list is active.
    /// </summary>
    private void OnListMenu(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new()
        {
            PlacementTarget = ListPickerButton,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
        };
        // Captured once, so the Rename and Delete handlers act on the list that was active when
        // the menu was built, even if a later choice changes ActiveVisualList before they run.
        string activeList = _settings.ActiveVisualList;
        // A null list key stands for all visuals; ListMenuItem checks it when ActiveVisualList is
        // also null.
        menu.Items.Add(ListMenuItem("All visuals", null, _choices.Count));
        menu.Items.Add(ListMenuItem("Favorites", "Favorites", _settings.FavoriteVisuals.Count));
        foreach ((string key, List<string> value) in _settings.VisualLists.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            menu.Items.Add(ListMenuItem(key, key, value.Count));
        }
        menu.Items.Add(new Separator());
        MenuItem create = new() { Header = "New list…" };
        create.Click += async delegate
        {
            string listName = await AskForListName("New list of visuals", "Give it a name, then right-click visuals to add them.", "Create");
            if (listName is not null)
            {
                // The new list starts empty. The name prompt's validator has already turned down
                // names matching "Favorites" or any existing key, ignoring case.
                _settings.VisualLists[listName] = [];
                UseList(listName);
            }
        };
        menu.Items.Add(create);
        // "Favorites" can be chosen from this menu but is never offered for rename or delete.
        if (activeList is not null && activeList != "Favorites")
        {
            MenuItem rename = new() { Header = "Rename " + activeList + "…" };
            rename.Click += async delegate
            {
                string newName = await AskForListName("Rename list", "Choose a new name.", "Rename", activeList);
                if (newName is not null && newName != activeList)
                {
                    // The same list object is stored under the new key before the old key is
                    // removed. Removing first would leave nothing to copy. The validator accepts a
                    // name that differs from the old one only in letter case.
                    _settings.VisualLists[newName] = _settings.VisualLists[activeList];
                    _settings.VisualLists.Remove(activeList);
                    UseList(newName);
                }
            };
            menu.Items.Add(rename);
            MenuItem delete = new() { Header = "Delete " + activeList };
            delete.Click += delegate
            {
                _settings.VisualLists.Remove(activeList);
                UseList(null);
            };
            menu.Items.Add(delete);
        }
        // Holds the picker open while the menu is up. When the menu closes, the picker is released
        // only if no name prompt is open, because a Click handler may have started one.
        KeepPickerOpen(true);
        menu.Closed += delegate { KeepPickerOpenUnlessAsking(); };
        menu.Open(ListPickerButton);
    }

    /// <summary>
    /// The header carries the count, for example "Favorites  (12)". The check mark uses ordinary
    /// string equality with the active list, so null matches null for the All visuals item.
    /// </summary>
    private MenuItem ListMenuItem(string label, string list, int count)
    {
        MenuItem menuItem = new()
        {
            Header = $"{label}  ({count})",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = list == _settings.ActiveVisualList,
        };
        menuItem.Click += delegate { UseList(list); };
        return menuItem;
    }

    /// <summary>Lets the picker close again, unless a list-name ask is still open on top of it.</summary>
    private void KeepPickerOpenUnlessAsking()
    {
        // _asking counts the name prompts currently on screen. While any is open, closing a menu
        // must not release the picker.
        if (_asking == 0)
        {
            KeepPickerOpen(false);
        }
    }

    /// <summary>Asks for the name of a list of visuals, keeping the picker list open while it is on screen.</summary>
    /// <returns>The name, or null if the ask is cancelled.</returns>
    private async Task<string> AskForListName(string heading, string hint, string action, string initial = "")
    {
        // The count goes up before the prompt and comes down in finally. It stays balanced whether
        // the prompt returns a name, is cancelled, or throws.
        _asking++;
        KeepPickerOpen(true);
        try
        {
            // The delegate checks each name the user tries. Returning null accepts the name, and a
            // returned string is shown as the reason it is refused.
            return await PromptWindow.AskAsync(this, heading, hint, action, initial,
                delegate(string name)
                {
                    // A name equal to the initial one, ignoring case, is accepted. A rename can
                    // therefore change only the letter case. For a new list the initial name is
                    // empty.
                    if (string.Equals(name, initial, StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    // Otherwise a name is accepted only if it is not "Favorites" and matches no
                    // existing key, ignoring case. For example, "chill" is refused while "Chill"
                    // exists.
                    if (!string.Equals(name, "Favorites", StringComparison.OrdinalIgnoreCase) &&
                        !_settings.VisualLists.Keys.Any(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        return null;
                    }
                    return "There's already a list with that name.";
                });
        }
        finally
        {
            _asking--;
            // Releases the picker that was held above. This covers a menu whose Closed handler ran
            // while the prompt was open and skipped the release.
            KeepPickerOpen(false);
        }
    }

    /// <summary>
    /// Marking the request handled first stops it from routing further. The row is found by walking
    /// up from the clicked element, the element itself included. Rows whose data is not a
    /// VisualChoice, such as family folders, get no menu.
    /// </summary>
    private void OnPresetListMenu(object sender, ContextRequestedEventArgs e)
    {
        e.Handled = true;
        ListBoxItem row = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        if (row?.DataContext is not VisualChoice choice)
        {
            return;
        }
        // Filled by TryGetValue below and captured by the Remove handler.
        List<string> nameList;
        ContextMenu menu = new();
        MenuItem show = new() { Header = "Show it now" };
        show.Click += delegate { PickPreset(choice); };
        menu.Items.Add(show);
        MenuItem favorite = new() { Header = choice.IsFavorite ? "Remove from favorites" : "Add to favorites" };
        favorite.Click += delegate { SetFavorite(choice, !choice.IsFavorite); };
        menu.Items.Add(favorite);
        MenuItem add = new() { Header = "Add to list" };
        foreach ((string key, List<string> names) in _settings.VisualLists.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // Membership ignores case. A list that already holds this visual shows checked and
            // disabled, so clicking it cannot add the name a second time.
            bool already = names.Contains(choice.Name, StringComparer.OrdinalIgnoreCase);
            MenuItem entry = new()
            {
                Header = key,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = already,
                IsEnabled = !already,
            };
            entry.Click += delegate
            {
                // Changes the list object held in settings in place, then saves and rebuilds the
                // rows so an active list shows the addition.
                names.Add(choice.Name);
                _settings.Save();
                ShowActiveList();
            };
            add.Items.Add(entry);
        }
        // The separator only appears when there are user lists above the New list item.
        if (add.Items.Count > 0)
        {
            add.Items.Add(new Separator());
        }
        MenuItem createList = new() { Header = "New list…" };
        createList.Click += async delegate
        {
            string listName = await AskForListName("New list of visuals", "It starts with " + choice.Name + ".", "Create");
            if (listName is not null)
            {
                // Unlike New list in the list picker, this list starts with the clicked visual,
                // and the active list is not switched to it.
                _settings.VisualLists[listName] = [choice.Name];
                _settings.Save();
                ShowActiveList();
            }
        };
        add.Items.Add(createList);
        menu.Items.Add(add);
        string activeList = _settings.ActiveVisualList;
        // Remove is offered only for an active user list. TryGetValue also covers an active name
        // that is no longer a key in VisualLists.
        if (activeList != null && activeList != "Favorites" && _settings.VisualLists.TryGetValue(activeList, out nameList))
        {
            MenuItem remove = new() { Header = "Remove from " + activeList };
            remove.Click += delegate
            {
                // Removes every entry equal to the visual's name ignoring case, not just the
                // first.
                nameList.RemoveAll(name => string.Equals(name, choice.Name, StringComparison.OrdinalIgnoreCase));
                _settings.Save();
                ShowActiveList();
            };
            menu.Items.Add(remove);
        }
        KeepPickerOpen(true);
        menu.Closed += delegate { KeepPickerOpenUnlessAsking(); };
        menu.Open(row);
    }

    /// <summary>Switches between showing the visuals in family folders and as one flat list.</summary>
    private void OnToggleGroupFamilies(object sender, RoutedEventArgs e)
    {
        // The rows are rebuilt after the setting flips. The selection is then scrolled back into
        // view, because grouping moves it to a different position.
        _settings.GroupVisualsByFamily = !_settings.GroupVisualsByFamily;
        _settings.Save();
        UpdateGroupFamiliesButton();
        ShowActiveList();
        object selectedItem = PresetList.SelectedItem;
        if (selectedItem is not null)
        {
            PresetList.ScrollIntoView(selectedItem);
        }
    }

    private void UpdateGroupFamiliesButton()
    {
        // The accent brush marks grouping as on. The collapse and expand buttons only show in
        // grouped mode, since they act on family folders.
        ResourceReferences.SetResourceReference(GroupFamiliesButton, TemplatedControl.ForegroundProperty,
                _settings.GroupVisualsByFamily ? "AccentBrush" : "FaintTextBrush");
        CollapseAllButton.IsVisible = _settings.GroupVisualsByFamily;
        ExpandAllButton.IsVisible = _settings.GroupVisualsByFamily;
    }

    private void OnSortMenu(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new()
        {
            PlacementTarget = SortButton,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
        };
        // One checkable item per sort in VisualSorts.All, with the saved sort checked.
        foreach (VisualSort sort in VisualSorts.All)
        {
            MenuItem item = new()
            {
                Header = VisualSorts.Label(sort),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = sort == _settings.VisualSort,
            };
            item.Click += delegate
            {
                // Saves the sort, updates the button label, and rebuilds the rows in the new
                // order. It then keeps the selection in view.
                _settings.VisualSort = sort;
                _settings.Save();
                SortLabel.Text = VisualSorts.Label(sort);
                ShowActiveList();
                object selectedItem = PresetList.SelectedItem;
                if (selectedItem is not null)
                {
                    PresetList.ScrollIntoView(selectedItem);
                }
            };
            menu.Items.Add(item);
        }
        KeepPickerOpen(true);
        menu.Closed += delegate { KeepPickerOpenUnlessAsking(); };
        menu.Open(SortButton);
    }

    private void OnCollapseAllFamilies(object sender, RoutedEventArgs e) { SetAllFamiliesOpen(false); }
    private void OnExpandAllFamilies(object sender, RoutedEventArgs e) { SetAllFamiliesOpen(true); }

    private void SetAllFamiliesOpen(bool open)
    {
        // Collapsed families are kept as a set of names. Expand all leaves it empty, and collapse
        // all fills it with the family of every choice; repeated families count once.
        _collapsedFamilies.Clear();
        if (!open)
        {
            _collapsedFamilies.UnionWith(_choices.Select(choice => choice.Family));
        }
        SaveCollapsedFamilies();
        // While search words are present, only the saved set changes and the folders on screen
        // keep their current expansion.
        if (_searchWords.Length != 0)
        {
            return;
        }
        foreach (VisualFamilyFolder visualFamilyFolder in _folders.Values)
        {
            visualFamilyFolder.IsExpanded = open;
        }
        // Scrolls only when expanding, since collapsing can hide the selected row inside its
        // folder.
        if (open)
        {
            object selectedItem = PresetList.SelectedItem;
            if (selectedItem is not null)
            {
                PresetList.ScrollIntoView(selectedItem);
            }
        }
    }

    private void SaveCollapsedFamilies()
    {
        // Sorted ignoring case, so the saved list has a stable order whatever order the set holds.
        _settings.CollapsedVisualFamilies = [.. _collapsedFamilies.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)];
        _settings.Save();
    }

    private void OnTagClick(object sender, RoutedEventArgs e) { TagsChanged(); }

    private void OnClearTags(object sender, RoutedEventArgs e)
    {
        // Unticks every tag first, so TagsChanged saves and rebuilds only once.
        foreach (VisualTag visualTag in _tags)
        {
            visualTag.IsChecked = false;
        }
        TagsChanged();
    }

    /// <summary>Changes the visuals shown to the ones with every ticked tag, and remembers the tags.</summary>
    private void TagsChanged()
    {
        // _tickedTags is what the row filter uses. The settings store the ticked names in the
        // order of _tags.
        _tickedTags = TickedTags();
        _settings.VisualTagFilter = [..
            from tag in _tags
            where tag.IsChecked
            select tag.Name
        ];
        _settings.Save();
        ShowActiveList();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Null text is treated as empty. An empty word array means no search, which
        // SetAllFamiliesOpen also checks.
        string text = SearchBox.Text ?? string.Empty;
        ClearSearchButton.IsVisible = text.Length > 0;
        _searchWords = SearchText.Words(text);
        ShowActiveList();
    }

    /// <summary>Return previews the top visual, Escape clears the search and then closes the list.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                {
                    // Enter picks the first visual currently shown, if there is one. The key is
                    // marked handled either way.
                    if (_shown.Count > 0)
                    {
                        PickPreset(_shown[0]);
                    }
                    e.Handled = true;
                    break;
                }
            case Key.Escape:
                {
                    // Escape works in two steps. The first press clears the text, which raises
                    // TextChanged and rebuilds the rows. A press on an empty box closes the popup.
                    if (!string.IsNullOrEmpty(SearchBox.Text))
                    {
                        SearchBox.Clear();
                        e.Handled = true;
                        break;
                    }
                    PresetPopup.IsOpen = false;
                    e.Handled = true;
                    break;
                }
            case Key.Down:
                {
                    // Down moves focus from the search box into the list, to the selected visual
                    // or else the first choice row, skipping folder rows. Focus only moves, and
                    // the key is only handled, when something is shown.
                    if (_shown.Count > 0)
                    {
                        VisualChoice firstShown = PresetList.SelectedItem as VisualChoice
                            ?? _rows.OfType<VisualChoice>().FirstOrDefault();
                        if (firstShown is not null)
                        {
                            ListRows.Focus(PresetList, firstShown);
                        }
                        e.Handled = true;
                    }
                    break;
                }
        }
    }

    private void OnClearSearch(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void OnToggleAutoCycle(object sender, RoutedEventArgs e) => ToggleAutoCycle();

    /// <summary>Turns auto-cycle on or off and remembers it (A).</summary>
    public void ToggleAutoCycle()
    {
        // Flips the setting and pushes it to the player if there is one. It then refreshes the
        // button and saves.
        _settings.AutoCycle = !_settings.AutoCycle;
        Player?.ApplyVisualizerSettings();
        UpdateAutoCycleButton();
        _settings.Save();
    }

    /// <summary>Shows the auto-cycle interval and whether it is on, on the button and in its tooltip.</summary>
    public void UpdateAutoCycleButton()
    {
        // For example, 40 seconds shows "AUTO · 40s" and 180 shows "AUTO · 3m".
        int autoCycleSeconds = _settings.AutoCycleSeconds;
        AutoCycleText.Text = "AUTO · " + ShortIntervalText(autoCycleSeconds);
        ResourceReferences.SetResourceReference(AutoCycleButton, TemplatedControl.ForegroundProperty,
                            _settings.AutoCycle ? "AccentBrush" : "FaintTextBrush");
        ToolTip.SetTip(AutoCycleButton, _settings.AutoCycle
            ? "Auto is on: a new visual comes on by itself every " + IntervalText(autoCycleSeconds) + " or so, on the beat. Click to keep this one (A), right-click to change how often"
            : "Auto is off: this visual stays until you change it. Click to get a new one every " + IntervalText(autoCycleSeconds) + " or so, on the beat (A), right-click to change how often");
        // The label's width changes with the text, so the bar is fitted again.
        FitBottomBar();
    }

    private void OnBottomBarSizeChanged(object sender, SizeChangedEventArgs e) => FitBottomBar();

    /// <summary>Sizes the picker button and the bar's columns to the room left beside the right-hand controls,
    /// hiding the auto-cycle label when there isn't enough.</summary>
    private void FitBottomBar()
    {
        // A width of zero or less means the bar is not laid out yet, and the negated test also
        // skips NaN. Nothing is resized in that case.
        double width = BottomBar.Bounds.Width;
        if (!(width <= 0.0))
        {
            // Compact mode hides the auto-cycle label. It applies when the widest picker would not
            // fit between two full-width copies of the right controls plus 72 units of margin. Two
            // copies are counted because a centered picker needs equal room on each side.
            bool compact = width - 2.0 * RightControlsWidth(compact: false) - 72.0 < PickerWidest;
            double controlsWidth = RightControlsWidth(compact);
            double roomForPicker = width - 2.0 * controlsWidth - 72.0;
            GridLength star = new(1.0, GridUnitType.Star);
            // If there are at least 150 units of room, the star, auto, star columns center the
            // picker at the smaller of PickerWidest and the room. For example, width 600 with
            // 200-wide controls leaves 128, so the picker fills the middle column instead, sized
            // 600-200-80 = 320 and clamped between 90 and PickerWidest.
            bool centered = roomForPicker >= 150.0;
            BottomBar.ColumnDefinitions[0].Width = centered ? star : new GridLength(0.0);
            BottomBar.ColumnDefinitions[1].Width = centered ? GridLength.Auto : star;
            BottomBar.ColumnDefinitions[2].Width = centered ? star : GridLength.Auto;
            PresetPickerButton.Width = centered ? Math.Min(PickerWidest, roomForPicker) : Math.Clamp(width - controlsWidth - 72.0 - 8.0, 90.0, PickerWidest);
        }
    }

    /// <summary>The width the right-hand controls need, with the auto-cycle label only when not compact.</summary>
    private double RightControlsWidth(bool compact)
    {
        // Sets the label's visibility before measuring, so the last call in FitBottomBar leaves
        // the label matching the chosen mode. Measuring with infinite space gives the controls'
        // natural width.
        AutoCycleText.IsVisible = !compact;
        BarRightControls.Measure(Size.Infinity);
        return BarRightControls.DesiredSize.Width;
    }

    /// <summary>Spells an interval out: seconds under two minutes, and whole minutes after that.</summary>
    internal static string IntervalText(int seconds)
    {
        // Minutes are used only from 120 seconds and on whole minutes: 90 gives "90 seconds", 150
        // gives "150 seconds", and 180 gives "3 minutes".
        if (seconds >= 120 && seconds % 60 == 0)
        {
            return (seconds / 60) + " minutes";
        }
        return seconds + " seconds";
    }

    /// <summary>The same interval, short enough to sit on the button: "40s", or "2m" past that.</summary>
    private static string ShortIntervalText(int seconds)
    {
        // Same rule as IntervalText: 150 gives "150s" and 180 gives "3m".
        if (seconds >= 120 && seconds % 60 == 0)
        {
            return (seconds / 60) + "m";
        }
        return seconds + "s";
    }

    private void OnAutoCycleIntervalMenu(object sender, RoutedEventArgs e) => ShowAutoCycleMenu();

    /// <summary>Right-clicking the auto-cycle button opens the interval menu.</summary>
    private void OnAutoCycleRightClick(object sender, PointerReleasedEventArgs e)
    {
        // Checks the button that began the press, so only a right-click opens the menu. The event
        // is then marked handled.
        if (e.InitialPressMouseButton == MouseButton.Right)
        {
            ShowAutoCycleMenu();
            e.Handled = true;
        }
    }

    private void ShowAutoCycleMenu()
    {
        // Opens above the button, raised a further 6 units.
        ContextMenu contextMenu = new()
        {
            PlacementTarget = AutoCycleButton,
            Placement = PlacementMode.TopEdgeAlignedLeft,
            VerticalOffset = -6.0,
        };
        ItemCollection items = contextMenu.Items;
        // A disabled item serves as the menu's heading.
        MenuItem heading = new()
        {
            Header = "Change visual about every",
            IsEnabled = false,
        };
        items.Add(heading);
        int[] autoCycleChoices = AutoCycleChoices;
        for (int i = 0; i < autoCycleChoices.Length; i++)
        {
            // Declared inside the loop, so each click handler captures its own interval.
            int seconds = autoCycleChoices[i];
            MenuItem item = new()
            {
                Header = IntervalText(seconds),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = seconds == _settings.AutoCycleSeconds,
            };
            item.Click += delegate
            {
                _settings.AutoCycleSeconds = seconds;
                // Choosing an interval also turns auto-cycle on. The settings are pushed to the
                // player before saving.
                _settings.AutoCycle = true;
                Player?.ApplyVisualizerSettings();
                UpdateAutoCycleButton();
                _settings.Save();
            };
            contextMenu.Items.Add(item);
        }
        contextMenu.Open(AutoCycleButton);
    }

    private void OnMaximizeRestore(object sender, RoutedEventArgs e) { MaximizeOrRestore(); }

    private void OnTitleBarDoubleTapped(object sender, TappedEventArgs e)
    {
        Visual visual = e.Source as Visual;
        // Double-taps that start on or inside a button are ignored, as are sources that are not
        // visuals.
        if (visual != null && visual.FindAncestorOfType<Button>(true) is null)
        {
            MaximizeOrRestore();
        }
    }

    /// <summary>Maximizes the window or restores it, unless it is held by the single-window mode.</summary>
    private void MaximizeOrRestore()
    {
        if (!SingleWindow.Holds(this))
        {
            // Any state other than Maximized, a minimized one included, becomes Maximized.
            base.WindowState = base.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
    }

    /// <summary>Swaps the maximize button's icon and tooltip to match the window state.</summary>
    private void OnWindowStateChanged()
    {
        bool maximized = base.WindowState == WindowState.Maximized;
        // The icon changes only when the resource is found and is a Geometry. The tooltip is
        // updated regardless.
        if (this.TryFindResource(maximized ? "RestoreIcon" : "MaximizeIcon", out object resource)
            && resource is Geometry geometry)
        {
            MaximizeIcon.Data = geometry;
        }
        ToolTip.SetTip(MaximizeButton, maximized ? "Restore" : "Maximize");
    }

    /// <summary>Escape leaves full screen, Ctrl+Cmd+F toggles it.</summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Keys a control has already handled, such as Escape clearing the search box, do not also
        // leave full screen.
        if (e.Handled)
        {
            return;
        }
        Key key = e.Key;
        if (key == Key.Escape && _isFullscreen)
        {
            ToggleFullscreen();
            e.Handled = true;
        }
        else if (key == Key.F && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Meta))
        {
            ToggleFullscreen();
            e.Handled = true;
        }
    }

    private void OnToggleFullscreen(object sender, RoutedEventArgs e) { ToggleFullscreen(); }
}
