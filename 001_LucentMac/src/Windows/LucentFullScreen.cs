using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;

namespace Lucent.Mac.Windows;

/// <summary>
/// Spreading every open Lucent window across the screen, side by side: the View
/// menu's Full screen Lucent item, the remembered-layouts rows on the View menu
/// and the ⋯ menu, and the shift+F11 chord that serves both.
/// </summary>
public static class LucentFullScreen
{
    /// <summary>The toggle's chord, for the key handler.</summary>
    public static readonly KeyGesture Gesture = new(Key.F11, KeyModifiers.Shift);

    /// <summary>TIDY's chord: set Lucent straight again after its windows have been moved about.</summary>
    public static readonly KeyGesture TidyGesture = new(Key.D, KeyModifiers.Shift);

    /// <summary>
    /// Tags the Full screen Lucent item, so a second call for the same menu finds it and adds
    /// nothing, and the Opening handler can find the item to tick it.
    /// </summary>
    private static readonly object Marker = new();

    /// <summary>Marks the saved-layouts submenu, so it is refilled each time the menu opens.</summary>
    private static readonly object LayoutsMarker = new();

    /// <summary>Marks the Normal player size item, shown only while the player is enlarged.</summary>
    private static readonly object NormalSizeMarker = new();

    /// <summary>The context menus that already carry an Opening handler.</summary>
    private static readonly ConditionalWeakTable<ContextMenu, object> Ticking = new();

    /// <summary>Whether the arrangement is up, asked fresh each time a menu opens.</summary>
    public static Func<bool>? IsOn { get; set; }

    /// <summary>Turns the arrangement on or off; run by the chord and the menu item.</summary>
    public static Action? Toggle { get; set; }

    /// <summary>Runs when Tidy layout is chosen.</summary>
    public static Action? Tidy { get; set; }

    /// <summary>Puts every window back where Lucent first opens them.</summary>
    public static Action? Reset { get; set; }

    /// <summary>Whether the player is enlarged, asked fresh each time a menu opens.</summary>
    public static Func<bool>? PlayerEnlarged { get; set; }

    /// <summary>Puts the player back to its usual size; the item is there only while it is not.</summary>
    public static Action? NormalPlayerSize { get; set; }

    /// <summary>
    /// Whether a window covers the player, asked per window so a second monitor's
    /// own menu leaves its job to whichever one does.
    /// </summary>
    public static Func<Window, bool>? Covers { get; set; }

    /// <summary>
    /// Adds the View menu's items to a context menu. Calling it again on the same menu adds nothing
    /// and no second Opening handler.
    /// </summary>
    public static void AddTo(ContextMenu menu, Window window)
    {
        // Without this check, a menu built once and shown again would collect a second copy of
        // every item.
        if (menu.Items.OfType<MenuItem>().Any(item => ReferenceEquals(item.Tag, Marker)))
        {
            return;
        }

        // The separator goes in only when something is already above, so an empty menu does not
        // open on a rule.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        MenuItem item = new()
        {
            Header = "Full screen Lucent",
            InputGesture = Gesture,
            ToggleType = MenuItemToggleType.CheckBox,
            Tag = Marker,
            IsChecked = IsOn?.Invoke() ?? false
        };
        ToolTip.SetTip(item, "Spread every open Lucent window across the screen, side by side.");
        item.Click += (_, _) => Toggle?.Invoke();
        menu.Items.Add(item);
        menu.Items.Add(SingleWindow.Item());
        menu.Items.Add(TidyItem());
        MenuItem layouts = SavedLayoutsMenu.Item(window);
        // The tag is what the Opening handler looks for, so without it the submenu would keep the
        // layouts it held when first built.
        layouts.Tag = LayoutsMarker;
        menu.Items.Add(layouts);
        menu.Items.Add(NormalSizeItem());
        menu.Items.Add(ResetItem());
        menu.Items.Add(CloseItem.For(window));

        // One Opening handler per menu, left in place between openings and
        // refreshing the items each time it opens.
        if (!Ticking.TryGetValue(menu, out _))
        {
            // The table holds the menu weakly, so a menu that is dropped is not kept alive by this
            // record.
            Ticking.Add(menu, Marker);
            // Every item is looked up by tag on each opening rather than captured, so the handler
            // keeps working on whatever items carry the marker.
            menu.Opening += (_, _) =>
            {
                foreach (MenuItem entry in menu.Items.OfType<MenuItem>().Where(entry => ReferenceEquals(entry.Tag, Marker)))
                {
                    entry.IsChecked = IsOn?.Invoke() ?? false;
                }
                SingleWindow.Tick(menu.Items);
                foreach (MenuItem entry in menu.Items.OfType<MenuItem>().Where(entry => ReferenceEquals(entry.Tag, NormalSizeMarker)))
                {
                    // Hidden rather than removed, so the item keeps its place between Tidy layout
                    // and Reset.
                    entry.IsVisible = PlayerEnlarged?.Invoke() ?? false;
                }
                foreach (MenuItem layoutsMenu in menu.Items.OfType<MenuItem>().Where(entry => ReferenceEquals(entry.Tag, LayoutsMarker)))
                {
                    // Refilled on each opening, so layouts saved since the menu was built show up.
                    SavedLayoutsMenu.Fill(layoutsMenu, window);
                }
            };
        }
    }

    /// <summary>The ⋯ overflow menu's copy.</summary>
    public static void AddTo(MenuFlyout menu, Window window)
    {
        // This copy adds no marker, no Normal player size item and no Opening handler, so calling
        // it twice adds every item twice, and the check mark shows the state read when the menu
        // was built.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        MenuItem item = new()
        {
            Header = "Full screen Lucent",
            InputGesture = Gesture,
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = IsOn?.Invoke() ?? false
        };
        ToolTip.SetTip(item, "Spread every open Lucent window across the screen, side by side.");
        item.Click += (_, _) => Toggle?.Invoke();
        menu.Items.Add(item);
        menu.Items.Add(SingleWindow.Item());
        menu.Items.Add(TidyItem());
        menu.Items.Add(SavedLayoutsMenu.Item(window));
        menu.Items.Add(ResetItem());
        menu.Items.Add(CloseItem.For(window));
    }

    private static MenuItem TidyItem()
    {
        MenuItem item = new()
        {
            Header = "Tidy layout",
            InputGesture = TidyGesture
        };
        ToolTip.SetTip(item, "Line the windows up evenly. Choose it again for another arrangement.");
        item.Click += (_, _) => Tidy?.Invoke();
        return item;
    }

    /// <summary>
    /// Returns the player to its usual size; shown only while the player is
    /// enlarged.
    /// </summary>
    private static MenuItem NormalSizeItem()
    {
        MenuItem item = new()
        {
            Header = "Normal player size",
            InputGesture = new KeyGesture(Key.D0, KeyModifiers.Meta),
            Tag = NormalSizeMarker,
            IsVisible = PlayerEnlarged?.Invoke() ?? false
        };
        ToolTip.SetTip(item, "Shrink the player back to its usual size. Dragging any edge of the player makes it bigger.");
        item.Click += (_, _) => NormalPlayerSize?.Invoke();
        return item;
    }

    private static MenuItem ResetItem()
    {
        MenuItem item = new() { Header = "Reset to default layout" };
        ToolTip.SetTip(item, "Put the windows back where Lucent first opens them.");
        item.Click += (_, _) => Reset?.Invoke();
        return item;
    }

    /// <summary>
    /// The title bar's own copy of the View menu, opened where it was right
    /// clicked so the controls are reachable with no menu bar to hand.
    /// The full menu when the run covers this window, Close alone when it doesn't.
    /// </summary>
    public static bool ShowWindowMenu(Window window, Control at)
    {
        // A new menu on each call, so each opening reads the current state.
        ContextMenu menu = new() { Placement = PlacementMode.Pointer };
        // Covers unset counts as not covering, which leaves Close alone.
        if (Covers?.Invoke(window) ?? false)
        {
            AddTo(menu, window);
        }
        else
        {
            menu.Items.Add(CloseItem.For(window));
        }
        menu.Open(at);
        // Always true, even when the menu holds only Close.
        return true;
    }
}
