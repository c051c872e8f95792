using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Lucent.Mac.Windows;

/// The Window menu's 'Single window' entry, and the routing it needs.
public static partial class SingleWindow
{
    /// <summary>
    /// Ctrl+Shift+O; shown next to the menu entry.
    /// </summary>
    public static readonly KeyGesture Gesture =
        new(Key.O, KeyModifiers.Control | KeyModifiers.Shift);

    /// <summary>
    /// Tagged onto every entry Item builds, so Tick can find them in any menu without going by
    /// header text.
    /// </summary>
    private static readonly object Marker = new();

    public static Func<bool>? IsOn { get; set; } = () => false;

    public static Action? Toggle { get; set; }

    /// Whether 'Single window' can do anything.
    public static Func<bool>? IsAvailable { get; set; } = () => true;

    /// The panel a window is drawn as inside the merged one; null when it is a window of its own.
    public static Func<Window, Control?>? PaneOf { get; set; } = _ => null;

    /// Take a window out of the merged one. Returns whether the window left.
    public static Func<Window, bool>? TakeOut { get; set; } = _ => false;

    /// Put a window the merge has reclaimed back on screen, as the window it was.
    public static Action<Window>? PutBack { get; set; } = _ => { };

    /// <summary>
    /// Returns whether the press started a panel drag; by default it never does.
    /// </summary>
    public static Func<Visual, PointerPressedEventArgs, bool>? DragPanel { get; set; } = (_, _) => false;

    /// Whether a window is gathered into the merged one as a panel.
    public static bool Holds(Window window) =>
        PaneOf(window) is not null;

    /// The window a panel is drawn in - itself, when it's shown the usual way.
    public static Window FrameOf(Window window) =>
        PaneOf(window)?.GetVisualRoot() as Window ?? window;

    /// The control to place and hide: a merged window's panel, otherwise the control itself.
    public static Control Shown(Control control)
    {
        // Only a Window that is merged has a pane, so any other control is returned as it is.
        return control is Window window && PaneOf(window) is { } pane
            ? pane
            : control;
    }

    public static MenuItem Item()
    {
        var item = new MenuItem
        {
            Header = "Single window",
            InputGesture = Gesture,
            ToggleType = MenuItemToggleType.CheckBox,
            Tag = Marker,
            IsChecked = IsOn?.Invoke() ?? false,
            IsEnabled = (IsOn?.Invoke() ?? false) || (IsAvailable?.Invoke() ?? false),
        };
        ToolTip.SetTip(item, "Show every open Lucent window as a panel inside one window, " +
                             "with one title bar.");
        item.Click += (_, _) => Toggle?.Invoke();
        return item;
    }

    /// Bring the check and the enabled state of a menu's 'Single window' entry up to date.
    public static void Tick(ItemCollection items)
    {
        // Every matching entry is refreshed, in case a menu holds more than one.
        foreach (var entry in items.OfType<MenuItem>().Where(entry => entry.Tag == Marker))
        {
            entry.IsChecked = IsOn?.Invoke() ?? false;
            entry.IsEnabled = (IsOn?.Invoke() ?? false) || (IsAvailable?.Invoke() ?? false);
        }
    }
}
