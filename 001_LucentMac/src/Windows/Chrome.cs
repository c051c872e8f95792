using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Lucent.Mac.Windows;

/// <summary>
/// The frame of the app's own windows: the client area is extended over the titlebar with no system chrome,
/// and a panel marked as a caption drags its window.
/// </summary>
public static class Chrome
{
    /// <summary>Marks a region of a window's chrome as a window-drag panel, for a standard window.</summary>
    public static readonly AttachedProperty<bool> IsCaptionProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsCaption", typeof(Chrome), false, false);

    /// <summary>True when a control is marked as the window's drag panel.</summary>
    public static bool GetIsCaption(Control control) => control.GetValue(IsCaptionProperty);

    /// <summary>Marks or clears a window-drag panel.</summary>
    public static void SetIsCaption(Control control, bool value) => control.SetValue(IsCaptionProperty, value);

    /// <summary>Shows the window over its owner and waits until it has closed. Without an owner it is
    /// shown on its own, and waiting on Closed keeps the caller paused as ShowDialog would.</summary>
    public static async Task ShowAndWaitAsync(this Window window, Window? owner)
    {
        if (owner != null)
        {
            await window.ShowDialog(owner);
            return;
        }
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        await closed.Task;
    }

    /// <summary>Styles a standard window as its own frame: extended over the titlebar with no system chrome, and
    /// with no titlebar band reserved, so the content occupies the whole window.
    /// Called after construction.</summary>
    public static void UseLucentFrame(this Window window)
    {
        window.ExtendClientAreaToDecorationsHint = true;
        window.ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        window.ExtendClientAreaTitleBarHeightHint = 0;
        // Full decorations keep the platform's window behaviour while the hints above hide its
        // titlebar and reserve no band for it.
        window.SystemDecorations = SystemDecorations.Full;
    }

    static Chrome()
    {
        // Setting the property true attaches the drag and menu handlers and false removes them, so
        // toggling it never stacks handlers.
        IsCaptionProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue is bool on && on)
            {
                control.AddHandler(InputElement.PointerPressedEvent, OnCaptionPressed, RoutingStrategies.Bubble);
                control.AddHandler(Control.ContextRequestedEvent, OnCaptionContext, RoutingStrategies.Bubble);
            }
            else
            {
                control.RemoveHandler(InputElement.PointerPressedEvent, OnCaptionPressed);
                control.RemoveHandler(Control.ContextRequestedEvent, OnCaptionContext);
            }
        });
    }

    // Secondary click on a panel opens the window menu there; unmarked regions fall through to the window.
    private static void OnCaptionContext(object? sender, ContextRequestedEventArgs e)
    {
        // A menu already handled by a child wins over the window menu.
        if (e.Handled) return;
        if (sender is Control control && control.GetVisualRoot() is Window window
            && LucentFullScreen.ShowWindowMenu(window, control))
            e.Handled = true;
    }

    private static void OnCaptionPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only an unhandled left press drags; other buttons fall through.
        if (e.Handled || sender is not Control control
            || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;

        // Inside the panel, only the panel's own slack drags. A press that runs through any control that
        // takes a click of its own is theirs; otherwise the panel drags the window.
        for (Visual? v = e.Source as Visual; v != null && v != control; v = v.GetVisualParent())
            if (v is Button or Slider or TextBox or ComboBox or ListBoxItem or Avalonia.Controls.Primitives.Thumb) return;
        // The panel's own drag takes priority; only when it declines does the window move itself.
        if (SingleWindow.DragPanel(control, e)) { e.Handled = true; return; }
        // A window that fills the screen is not moved, so a press there just counts as handled
        // elsewhere or not at all.
        if (control.GetVisualRoot() is Window window && !FullScreen.Fills(window))
        { window.BeginMoveDrag(e); e.Handled = true; }
    }
}
