/*
 * Handles the visualizer window's buttons and pop-up menus: preset navigation, auto-cycle, the
 * Lucent visuals toggle, recording, sort order and the named visual lists kept in
 * _settings.VisualLists. Each menu is built from the current settings when its method is called.
 * Its item handlers change the settings dictionary or a list in it, then refresh the shown presets
 * through UseList or ShowActiveList. The list menus hook Closed to KeepPickerOpenUnlessAsking. A
 * CheckBox ControlTheme is also built in code, and its pointer-over and checked styles reach the
 * template parts by the names Row, Box and Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Lucent.Mac.Windows;
using Lucent.Visualizer;
namespace Lucent.Mac;

public partial class VisualizerWindow : ToolWindow
{
    /// <summary>
    /// Turns auto-cycle on with the given interval even if it was off. The player is updated only
    /// when one is attached, but the button and the saved settings are updated either way.
    /// </summary>
    private void ForceAutoCycle(int seconds)
    {
        _settings.AutoCycleSeconds = seconds;
        _settings.AutoCycle = true;
        Player?.ApplyVisualizerSettings();
        UpdateAutoCycleButton();
        _settings.Save();
    }

    public void Record(MainWindow player)
    {
        // Fullscreen is left before the window is handed to the player's RecordVideo, so recording
        // starts from the windowed state.
        if (_isFullscreen)
        {
            ToggleFullscreen();
        }

        player.RecordVideo(this);
    }

    private void NextButton_OnClick(object? sender, RoutedEventArgs e)
        => ChangePreset(1);

    private void PrevButton_OnClick(object? sender, RoutedEventArgs e)
        => PreviousPreset(PreviousVisualMode.UpInList);

    private void RewindButton_OnClick(object? sender, RoutedEventArgs e)
        => PreviousPreset(PreviousVisualMode.LastShown);

    private void LucentButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Passes the inverse of the current LucentVisuals flag, so each click flips it.
        ShowLucentOriginals(!_settings.LucentVisuals);
        Player?.ShowOptionsState();
    }

    private void AutoCycleButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ToggleAutoCycle();
        Player?.ShowOptionsState();
    }

    #region ListPicker
    /// <summary>
    /// The menu holds one entry per list, ordered case-insensitively by current culture, then "New
    /// list...". Rename and delete are added only when a list is active.
    /// </summary>
    private void BuildListMenu(ContextMenu menu, string? active)
    {
        foreach (var pair in _settings.VisualLists.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var list = pair.Key;
            var item = new MenuItem { Header = list };
            // The key is copied into the local list, so each item's handler switches to its own
            // list.
            item.Click += delegate { UseList(list); };
            menu.Items.Add(item);
        }

        var create = new MenuItem { Header = "New list..." };
        create.Click += async delegate
        {
            var name = await AskForListName("New list of visuals",
                "Give it a name, then right-click visuals to add them.", "Create", "");
            if (name is not null)
            {
                // A new name gets an empty list, and an existing key with that name is
                // overwritten.
                _settings.VisualLists[name] = [];
                UseList(name);
            }
        };
        menu.Items.Add(create);
        menu.Closed += delegate { KeepPickerOpenUnlessAsking(); };

        // With no active list, the menu offers only picking and creating.
        if (active is null)
            return;

        var rename = new MenuItem { Header = "Rename list..." };
        rename.Click += async delegate
        {
            var name = await AskForListName("Rename list", "Choose a new name.", "Rename", active);
            // The plain != check compares ordinally, so a rename that only changes letter case
            // still counts as a new name.
            if (name is not null && name != active)
            {
                // The same list object is stored under the new key before the old key is removed,
                // so its contents carry over.
                _settings.VisualLists[name] = _settings.VisualLists[active];
                _settings.VisualLists.Remove(active);
                UseList(name);
            }
        };
        menu.Items.Add(rename);

        var delete = new MenuItem { Header = "Delete list" };
        delete.Click += delegate
        {
            _settings.VisualLists.Remove(active);
            // Passing null leaves no list active after the delete.
            UseList(null);
        };
        menu.Items.Add(delete);
    }

    /// <summary>
    /// Builds the right-click menu for one visual. current stays null when no list is active or the
    /// active name is not a key, and then no "Remove from" item is shown.
    /// </summary>
    private ContextMenu VisualMenu(VisualChoice choice)
    {
        var active = _settings.ActiveVisualList;
        List<string>? current = null;
        if (active is not null)
            _settings.VisualLists.TryGetValue(active, out current);

        var play = new MenuItem { Header = "Play" };
        play.Click += delegate { PickPreset(choice); };

        var favorite = new MenuItem { Header = choice.IsFavorite ? "Remove from favorites" : "Add to favorites" };
        favorite.Click += delegate { SetFavorite(choice, !choice.IsFavorite); };

        var rename = new MenuItem { Header = "Make a new list of visuals" };
        rename.Click += async delegate
        {
            var name = await AskForListName("New list of visuals",
                $"It starts with {choice.Name}.", "Create", "");
            if (name is not null)
            {
                // The new list starts with this visual only and is saved at once, but it does not
                // become the active list.
                _settings.VisualLists[name] = [choice.Name];
                _settings.Save();
                ShowActiveList();
            }
        };

        var menu = new ContextMenu { Items = { play, favorite, rename } };

        if (current is not null)
        {
            var remove = new MenuItem { Header = $"Remove from '{active}'" };
            remove.Click += delegate
            {
                // Compares names ordinally ignoring case and removes every matching entry, so
                // duplicates all go.
                current.RemoveAll(name => string.Equals(name, choice.Name, StringComparison.OrdinalIgnoreCase));
                _settings.Save();
                ShowActiveList();
            };
            menu.Items.Add(remove);
        }

        var add = new MenuItem { Header = "Add to a list" };
        foreach (var pair in _settings.VisualLists.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // The active list is left out because the Remove item already covers it.
            if (pair.Key == active)
                continue;
            var names = pair.Value;
            var item = new MenuItem { Header = pair.Key };
            item.Click += delegate
            {
                // Appends without checking for an existing entry, so a list can hold the same name
                // more than once.
                names.Add(choice.Name);
                _settings.Save();
                ShowActiveList();
            };
            add.Items.Add(item);
        }
        menu.Items.Add(add);

        menu.Closed += delegate { KeepPickerOpenUnlessAsking(); };
        return menu;
    }

    /// <summary>
    /// Offers every VisualSort value in enum declaration order.
    /// </summary>
    private void PickOrder(object? sender, PointerPressedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var sort in Enum.GetValues<VisualSort>())
        {
            var item = new MenuItem { Header = VisualSorts.Label(sort) };
            item.Click += delegate
            {
                _settings.VisualSort = sort;
                _settings.Save();
                SortLabel.Text = VisualSorts.Label(sort);
                ShowActiveList();
                // After re-sorting, the current selection is scrolled back into view.
                if (PresetList.SelectedItem is { } chosen)
                    PresetList.ScrollIntoView(chosen);
            };
            menu.Items.Add(item);
        }

        // The menu opens only when the sender is a Control, because it needs that control as its
        // anchor.
        if (sender is Control origin)
            menu.Open(origin);
    }

    #endregion

    /// <summary>
    /// Brushes and fonts come through DynamicResourceExtension, so they follow later resource
    /// changes. Focusable is false, so clicking a box does not take keyboard focus.
    /// </summary>
    private static ControlTheme CreateCheckBoxTheme()
    {
        var theme = new ControlTheme(typeof(CheckBox));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("UiFont")));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, BuildCheckBoxTemplate()));

        // Each nested style targets a template part by name. The names must match those registered
        // in BuildCheckBoxTemplate, or the style matches nothing.
        var rowHover = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Row"));
        rowHover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush")));
        theme.Children.Add(rowHover);

        var boxHover = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Box"));
        boxHover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("MutedTextBrush")));
        theme.Children.Add(boxHover);

        var boxChecked = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("Box"));
        boxChecked.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush")));
        boxChecked.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")));
        theme.Children.Add(boxChecked);

        // The tick is built with opacity 0, and this style makes it visible only while the box is
        // checked.
        var tickChecked = new Style(x => x.Nesting().Class(":checked").Template().OfType<Avalonia.Controls.Shapes.Path>().Name("Tick"));
        tickChecked.Setters.Add(new Setter(Avalonia.Visual.OpacityProperty, 1d));
        theme.Children.Add(tickChecked);

        return theme;
    }

    /// <summary>
    /// The check box's parts as the view's TagCheck theme lays them out: the Row, the Box with its
    /// Tick, and the content beside them.
    /// </summary>
    private static FuncControlTemplate<CheckBox> BuildCheckBoxTemplate() => new((box, scope) =>
    {
        // The tick's geometry and stroke come from the CheckIcon and AccentForegroundBrush
        // resources. It is scaled uniformly into 8 by 7.
        var tick = new Avalonia.Controls.Shapes.Path
        {
            Name = "Tick", Width = 8, Height = 7, Stretch = Avalonia.Media.Stretch.Uniform, StrokeThickness = 1.6,
            StrokeLineCap = Avalonia.Media.PenLineCap.Round, StrokeJoin = Avalonia.Media.PenLineJoin.Round, Opacity = 0,
        };
        tick.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new DynamicResourceExtension("CheckIcon"));
        tick.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("AccentForegroundBrush"));
        var mark = new Border
        {
            Name = "Box", Width = 14, Height = 14, Margin = new Avalonia.Thickness(0, 0, 8, 0), CornerRadius = new Avalonia.CornerRadius(4),
            BorderThickness = new Avalonia.Thickness(1.2), VerticalAlignment = VerticalAlignment.Center,
            Background = Avalonia.Media.Brushes.Transparent, Child = tick,
        };
        mark.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FaintLineBrush"));
        // Docking the box left leaves the rest of the DockPanel to the content presenter.
        DockPanel.SetDock(mark, Dock.Left);
        // The indexer bindings tie the presenter's content and template to the CheckBox's own
        // Content and ContentTemplate.
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter", VerticalAlignment = VerticalAlignment.Center,
            [!ContentPresenter.ContentProperty] = box[!ContentControl.ContentProperty],
            [!ContentPresenter.ContentTemplateProperty] = box[!ContentControl.ContentTemplateProperty],
        };
        var row = new Border
        {
            Name = "Row", Padding = new Avalonia.Thickness(6, 5), Margin = new Avalonia.Thickness(0, 1),
            Background = Avalonia.Media.Brushes.Transparent, Child = new DockPanel { Children = { mark, presenter } },
        };
        row.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("TinyCorner"));
        // Registering each part in the name scope lets the theme's Template().Name selectors find
        // Row, Box and Tick.
        foreach (Control part in new Control[] { row, mark, tick, presenter })
        {
            scope.Register(part.Name!, part);
        }
        return row;
    });

    /// <summary>One tag's row in the tag list, from the view's TagTemplate.</summary>
    private Control BuildTagItem() => ((IDataTemplate)Resources["TagTemplate"]!).Build(null)!;
}
