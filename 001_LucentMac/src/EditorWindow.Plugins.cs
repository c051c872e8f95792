namespace Lucent.Mac;

using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Editor.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class EditorWindow
{
    // -------------------------------------------------------------------- the browser

    /// <summary>Show the browser by <paramref name="under"/>: above the Plugins button, below anything else.</summary>
    private void ShowPluginBrowser(Control under)
    {
        if (_catalog is null) return;
        // Clicking the button that just closed it means "close it", not "open it again".
        if (PluginPopup.PlacementTarget == under &&
            DateTime.UtcNow - _pluginPopupClosedAt < TimeSpan.FromMilliseconds(250))
        {
            return;
        }

        // Closing first, when it is already open, lets the new placement target and offset take
        // effect before it opens again.
        PluginPopup.IsOpen = false;
        PluginPopup.PlacementTarget = under;
        // Above the Plugins button; below any other anchor. The offsets leave a 6 px gap above the
        // button and a 2 px gap below other anchors.
        PluginPopup.Placement = ReferenceEquals(under, PluginsButton) ? PlacementMode.TopEdgeAlignedLeft : PlacementMode.BottomEdgeAlignedLeft;
        PluginPopup.VerticalOffset = ReferenceEquals(under, PluginsButton) ? -6 : 2;

        ShowPluginActions(under);
        RefreshPluginBrowser();
        PluginScroller.ScrollToHome();
        PluginPopup.IsOpen = true;

        // Keys reach the search box, so type-ahead works.
        Dispatcher.UIThread.Post(() =>
        {
            if (!PluginPopup.IsOpen) return;
            PluginSearchBox.Focus();
            PluginSearchBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>The popup closed: by Escape, a click elsewhere, or its own button. Remember when, so the
    /// click that does it doesn't also reopen it (light dismiss closes it first).</summary>
    private void OnPluginPopupClosed(object? sender, EventArgs e)
    {
        _pluginPopupClosedAt = DateTime.UtcNow;
    }

    /// <summary>(Re)fill the browser from the catalogue: the entries, the sections down the left, and the rows
    /// for what the search and the open section show.</summary>
    private void RefreshPluginBrowser()
    {
        if (_catalog is null) return;

        _pluginEntries = PluginBrowser.Entries(_catalog.Plugins, _settings);
        // Favorite and type changes alter a row's star, its grouping text and its tooltip, so the
        // cached rows must be rebuilt from the new entries rather than reused.
        _pluginRows.Clear();

        // Don't stay on a section that's no longer there.
        if (_pluginSection is not (null or "Favorites") &&
            !_pluginEntries.Any(e => e.Type == _pluginSection))
        {
            _pluginSection = null;
        }

        PluginGroupingButton.Content = _settings.PluginsByMaker ? "BY MAKER" : "BY TYPE";
        ToolTip.SetTip(PluginGroupingButton, _settings.PluginsByMaker
            ? "Listed under their makers. Click to list them under their types."
            : "Listed under their types. Click to list them under their makers.");

        ShowPluginSections();
        ShowPluginList();
    }

    /// <summary>All plugins, Favorites, then the plug-in types down the left; the open section is highlighted.</summary>
    private void ShowPluginSections()
    {
        PluginSections.Children.Clear();
        PluginSections.Children.Add(SectionButton("All plugins", null, _pluginEntries.Count));
        PluginSections.Children.Add(SectionButton("Favorites", "Favorites",
            _pluginEntries.Count(e => e.IsFavorite)));

        PluginSections.Children.Add(new TextBlock
        {
            Text = "TYPES",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(8, 12, 0, 4),
            Foreground = ThemeBrush("MutedTextBrush")
        });
        // Sections follow PluginBrowser.Order, not alphabetical order, and each shows the count of
        // entries with that type.
        foreach (var group in _pluginEntries.GroupBy(e => e.Type).OrderBy(g => PluginBrowser.Order(g.Key)))
        {
            PluginSections.Children.Add(SectionButton(group.Key, group.Key, group.Count()));
        }
    }

    /// <summary>One entry in the sections list: its name, and how many plugins it holds.</summary>
    private Button SectionButton(string label, string? section, int count)
    {
        var name = new TextBlock
        {
            Text = label,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("TextBrush")
        };
        var number = new TextBlock
        {
            Text = count.ToString(),
            FontSize = 11,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("FaintTextBrush")
        };
        DockPanel.SetDock(number, Dock.Right);

        var face = new DockPanel();
        face.Children.Add(number);
        face.Children.Add(name);

        var row = new Button { Theme = FindTheme("PluginRow"), Content = face, Focusable = false };
        // Null means All plugins, so the All plugins button is highlighted when no section is
        // chosen.
        if (section == _pluginSection)
            row.Background = ThemeBrush("AccentSoftBrush");

        row.Click += (_, _) =>
        {
            _pluginSection = section;
            ShowPluginSections();
            ShowPluginList();
            PluginScroller.ScrollToHome(); // each section starts at its top, not wherever the last one was scrolled
        };
        return row;
    }

    /// <summary>The browser's list for the open section and the search: a heading for each group,
    /// then its plugins a row apiece. Rows are reused, so their star stays wired to its plugin.</summary>
    private void ShowPluginList()
    {
        var search = (PluginSearchBox.Text ?? string.Empty).Trim();
        ClearPluginSearchButton.IsVisible = search.Length > 0;

        var shown = _pluginEntries
            .Where(e => PluginBrowser.InSection(e, _pluginSection) && PluginBrowser.Matches(e, search))
            .ToList();

        // "12 plugins" (or "1 plugin") when nothing is filtered out; "3 of 12" when the section or
        // the search hides some.
        PluginCount.Text = shown.Count == _pluginEntries.Count
            ? $"{_pluginEntries.Count} plugin{(_pluginEntries.Count == 1 ? string.Empty : "s")}"
            : $"{shown.Count} of {_pluginEntries.Count}";

        // Clearing first detaches every cached row, so PluginRow can hand back the same Button and
        // add it again without it still belonging to this panel.
        PluginRows.Children.Clear();
        // There are three kinds of empty. When nothing is installed, it lists the folders
        // searched. In Favorites with no search, it says how to add one. Otherwise nothing
        // matched.
        if (shown.Count == 0)
        {
            PluginRows.Children.Add(new TextBlock
            {
                Theme = FindTheme("OptionHint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(8, 6, 8, 0),
                Text = _pluginEntries.Count == 0
                    ? "No VST3 effects were found. Lucent looks in " +
                      string.Join(" and ", PluginCatalog.StandardFolders) +
                      ". If yours are somewhere else, add their folder below."
                    : _pluginSection == "Favorites" && search.Length == 0
                        ? "No favorites yet. Click the star beside a plugin to keep it here."
                        : "No plugins match. Try fewer words, or look in All plugins."
            });
            return;
        }

        foreach (var (heading, group) in PluginBrowser.Group(shown, _settings.PluginsByMaker))
        {
            // The first heading gets a smaller top margin, because nothing sits above it.
            PluginRows.Children.Add(PluginHeading(heading, group.Count, PluginRows.Children.Count == 0));
            foreach (var entry in group)
            {
                PluginRows.Children.Add(PluginRow(entry));
            }
        }
    }

    /// <summary>A heading over part of the list: its name, and how many plugins are under it.</summary>
    private DockPanel PluginHeading(string heading, int count, bool first)
    {
        var number = new TextBlock
        {
            Text = count.ToString(),
            FontSize = 11,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            Foreground = ThemeBrush("FaintTextBrush")
        };
        DockPanel.SetDock(number, Dock.Right);

        var panel = new DockPanel { Margin = new Avalonia.Thickness(8, first ? 2 : 12, 8, 4) };
        panel.Children.Add(number);
        panel.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ThemeBrush("MutedTextBrush")
        });
        return panel;
    }

    /// <summary>One plugin in the browser: its name, with its company (or type) and its star beside it.
    /// Click the row to add it; right-click it for more.</summary>
    private Button PluginRow(PluginEntry entry)
    {
        var plugin = entry.Plugin;

        // Reused rows keep their wiring.
        if (_pluginRows.TryGetValue(plugin.ClassId, out var reused))
        {
            return reused;
        }

        var star = new Button
        {
            Theme = FindTheme("IconButton"),
            Width = 24,
            Height = 24,
            Margin = new Avalonia.Thickness(6, -4, -4, -4),
            Focusable = false,
            Content = new Path
            {
                Data = ThemeIcon("StarIcon"),
                Stroke = ThemeBrush(entry.IsFavorite ? "AccentBrush" : "FaintLineBrush"),
                Fill = entry.IsFavorite ? ThemeBrush("AccentBrush") : Brushes.Transparent,
                StrokeThickness = 1.2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform
            }
        };
        ToolTip.SetTip(star, entry.IsFavorite ? "Remove it from your favorites" : "Add it to your favorites");
        star.Click += (_, e) =>
        {
            // Handled stops the click from bubbling to the row's own Click, which would add the
            // plugin to the chain.
            e.Handled = true; // don't also add the plugin
            SetPluginFavorite(entry, !entry.IsFavorite);
        };

        // This shows whichever of maker or type the list isn't grouped by, since the heading
        // already gives the other.
        var grouping = new TextBlock // the plugin's company, or its type if the list is grouped by company
        {
            Text = _settings.PluginsByMaker ? entry.Type : entry.Maker,
            FontSize = 11,
            MaxWidth = 170,
            Margin = new Avalonia.Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("FaintTextBrush")
        };
        // Docked children are laid out in the order they are added, so the star takes the far
        // right and the grouping text sits left of it. The name, added last, fills what remains.
        DockPanel.SetDock(star, Dock.Right);
        DockPanel.SetDock(grouping, Dock.Right);

        var face = new DockPanel();
        face.Children.Add(star);
        face.Children.Add(grouping);
        face.Children.Add(new TextBlock
        {
            Text = plugin.Name,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("TextBrush")
        });

        var row = new Button
        {
            Theme = FindTheme("PluginRow"),
            Content = face,
            Tag = entry
        };
        ToolTip.SetTip(row, $"{plugin.Name} by {entry.Maker}: {entry.Type}" +
                            $"{(entry.TypeIsChosen ? " (your choice)" : string.Empty)}, version {plugin.Version}. " +
                            "Click to add it to the chain; right-click to change its type.");
        row.Click += async (_, _) =>
        {
            await AddFromBrowserAsync(plugin);
        };
        row.ContextRequested += (_, e) =>
        {
            // Handled keeps the right-click from also raising any context menu further up the
            // tree.
            e.Handled = true;
            ShowPluginRowMenu(entry, row);
        };

        _pluginRows[plugin.ClassId] = row;
        return row;
    }

    /// <summary>Right-clicking a row: add it, make it a favorite or not, or choose where it's listed.</summary>
    private void ShowPluginRowMenu(PluginEntry entry, Button row)
    {
        var plugin = entry.Plugin;
        var menu = new ContextMenu();

        // The things you'd reach for: adding it, and keeping it.
        var add = new MenuItem { Header = "Add to the chain" };
        add.Click += async (_, _) => await AddFromBrowserAsync(plugin);
        menu.Items.Add(add);

        var favorite = new MenuItem { Header = entry.IsFavorite ? "Remove from favorites" : "Add to favorites" };
        favorite.Click += (_, _) => SetPluginFavorite(entry, !entry.IsFavorite);
        menu.Items.Add(favorite);

        var type = new MenuItem { Header = "Type" };
        ToolTip.SetTip(type, "Where it's listed. Lucent works it out from the plugin; choose another if it's wrong.");
        // The Automatic item shows what the guess would be, even when a type has been chosen. It
        // is checked only when no type is chosen.
        var automatic = new MenuItem { Header = $"Automatic ({PluginBrowser.Guess(plugin)})", ToggleType = MenuItemToggleType.CheckBox, IsChecked = !entry.TypeIsChosen };
        automatic.Click += (_, _) => SetPluginType(entry, null);
        type.Items.Add(automatic);
        type.Items.Add(new Separator());
        foreach (var choice in PluginBrowser.Types)
        {
            // A type is checked only when the user chose it. A guessed type that matches a choice
            // leaves that choice unchecked, so only Automatic is checked.
            var item = new MenuItem { Header = choice, ToggleType = MenuItemToggleType.CheckBox, IsChecked = entry.TypeIsChosen && entry.Type == choice };
            item.Click += (_, _) => SetPluginType(entry, choice);
            type.Items.Add(item);
        }
        menu.Items.Add(type);

        // Keep the popup open under the menu; otherwise light dismiss closes the browser when the menu opens.
        PluginPopup.IsLightDismissEnabled = false;
        menu.Closed += (_, _) => PluginPopup.IsLightDismissEnabled = true;

        menu.Open(row);
    }

    /// <summary>Make a plugin a favorite, or not; it's still there in All plugins either way. The list
    /// keeps its scroll, so toggling a star doesn't throw you back to the top.</summary>
    private void SetPluginFavorite(PluginEntry entry, bool favorite)
    {
        PluginBrowser.SetFavorite(_settings, entry.Plugin, favorite);
        _settings.Save();
        ShowStatus(favorite ? $"{entry.Plugin.Name} is a favorite." : $"{entry.Plugin.Name} isn't a favorite any more.");
        RefreshKeepingPlace();
    }

    /// <summary>Choose what kind of plug-in this is (null puts it back to what Lucent works out on its own), and
    /// list it that way. The list keeps its scroll.</summary>
    private void SetPluginType(PluginEntry entry, string? type)
    {
        PluginBrowser.SetType(_settings, entry.Plugin, type);
        _settings.Save();
        RefreshKeepingPlace();
    }

    private void RefreshKeepingPlace()
    {
        // The offset is saved before the rebuild and put back after UpdateLayout. Setting it
        // before the new rows are measured would clamp it to the old extent.
        var place = PluginScroller.Offset;
        RefreshPluginBrowser();
        PluginScroller.UpdateLayout();
        PluginScroller.Offset = place;
    }

    /// <summary>The actions over the list: chains (from the Plugins button only), looking again, adding a
    /// folder, and the plugin files that couldn't be loaded, if any.</summary>
    private void ShowPluginActions(Control under)
    {
        PluginActions.Children.Clear();

        // Chains appear only when the popup is opened from the Plugins button, because the chain
        // menu opens anchored to that button.
        if (ReferenceEquals(under, PluginsButton))
        {
            PluginActions.Children.Add(ActionPill("CHAINS", "Save this chain, or open a saved one (Lucent's own, or REAPER's .RfxChain files)", () =>
            {
                // The popup is closed before the chain menu opens, so the two don't stack.
                PluginPopup.IsOpen = false;
                var menu = MenuAbove();
                // The argument tells the chain menu whether the current chain holds anything to
                // save.
                AddChainItems(menu.Items, _chain.Count > 0);
                menu.Open(PluginsButton);
            }));
        }

        PluginActions.Children.Add(ActionPill("LOOK AGAIN", "Look for plugins again, after installing or updating some", async () =>
        {
            PluginPopup.IsOpen = false;
            // The browser reopens only when the scan reports success. Otherwise it stays closed.
            if (await ScanPluginsAsync(everything: true))
            {
                // Resetting the close time clears the 250 ms guard, so reopening straight after
                // the scan isn't mistaken for a click on the button that just closed the popup.
                _pluginPopupClosedAt = DateTime.MinValue;
                ShowPluginBrowser(under);
            }
        }));

        PluginActions.Children.Add(ActionPill("ADD FOLDER…", "If your plugins are somewhere other than the usual VST3 folders", async () =>
        {
            PluginPopup.IsOpen = false;
            await AddPluginFolderAsync(under);
        }));

        // This pattern both checks that a catalogue exists and captures its failures, so the click
        // handler later uses this same list.
        if (_catalog is { Failures: var failures } && failures.Count > 0)
        {
            PluginActions.Children.Add(ActionPill($"COULDN'T LOAD ({failures.Count})…", "Plugin files that couldn't be loaded, and why", async () =>
            {
                PluginPopup.IsOpen = false;
                await ShowPluginFailuresAsync(failures);
            }));
        }
    }

    /// <summary>A pill button over the plugin list, with its tip and what clicking it does.</summary>
    private Button ActionPill(string label, string tip, Action click)
    {
        var button = new Button
        {
            Theme = FindTheme("PillButton"),
            Content = label,
            Margin = new Avalonia.Thickness(0, 0, 6, 0)
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    private void OnPluginGrouping(object? sender, RoutedEventArgs e)
    {
        _settings.PluginsByMaker = !_settings.PluginsByMaker;
        _settings.Save();
        RefreshPluginBrowser();
        // Regrouping reorders every row, so the old scroll position would land somewhere
        // unrelated.
        PluginScroller.ScrollToHome();
    }

    private void OnPluginSearchChanged(object? sender, TextChangedEventArgs e)
    {
        // Text changes while the popup is closed, such as the box being cleared, don't rebuild a
        // list nobody can see.
        if (!PluginPopup.IsOpen) return;
        ShowPluginList();
        PluginScroller.ScrollToHome();
    }

    /// <summary>Empty the search box and put the cursor back in it, ready for the next thing.</summary>
    private void OnClearPluginSearch(object? sender, RoutedEventArgs e)
    {
        // Clearing raises TextChanged, which refreshes the list and scrolls it home.
        PluginSearchBox.Clear();
        PluginSearchBox.Focus();
    }

    /// <summary>The plugin rows now in the list, in order.</summary>
    private IReadOnlyList<Button> ShownPluginRows =>
        PluginRows.Children.OfType<Button>().ToList();
}
