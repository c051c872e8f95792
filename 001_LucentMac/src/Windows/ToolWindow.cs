using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Lucent.Mac.Windows;

/// A window that floats over the main one, does one job, and can be left open alongside
/// the player.
///
/// Closing a tool window puts it away rather than disposing it.
public class ToolWindow : Window
{
    public ToolWindow()
    {
        ShowInTaskbar = false;
        // Shown without taking focus from the player.
        ShowActivated = false;

        // Dropped music is taken here the same way the main window takes it.
        DragDrop.SetAllowDrop(this, true);

        // handledEventsToo, so drags over child controls that mark the event handled still get
        // here.
        AddHandler(DragDrop.DragEnterEvent, OnDragOverFiles, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DragOverEvent, OnDragOverFiles, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DropEvent, OnDropFiles, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);

        // Tunnel, so a focused text box doesn't swallow the keys before they get here.
        AddHandler(InputElement.KeyDownEvent, OnShortcutKey, RoutingStrategies.Tunnel);
    }

    /// The main window this tool window shows above - shortcut keys are forwarded to it.
    public MainWindow? Player { get; set; }

    /// <summary>
    /// Defaults to empty, never null.
    /// </summary>
    public string PlacementName { get; set; } = string.Empty;

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing a tool window through its own close button just puts it away, unless the
        // player is shutting down.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            // With no Player set the close goes ahead, and the window really closes.
            var player = Player;
            if (player is { IsShuttingDown: false })
            {
                // Cancelled and hidden instead, so the same instance can be shown again.
                e.Cancel = true;
                Hide();
            }
        }

        base.OnClosing(e);
    }

    private void OnShortcutKey(object? sender, KeyEventArgs e)
    {
        // Keys a control has already marked handled aren't forwarded.
        if (!e.Handled)
        {
            Player?.HandleShortcut(e);
        }
    }

    private static void OnDragOverFiles(object? sender, DragEventArgs e)
    {
        DroppedMusic.Accept(e);
    }

    private void OnDropFiles(object? sender, DragEventArgs e)
    {
        // Drops are ignored until a Player is set, even by subclasses that override
        // OnMusicDropped.
        if (Player is not { } player)
            return;

        var paths = DroppedMusic.Paths(e);
        // A drop with no usable paths is ignored.
        if (paths is { Count: > 0 })
        {
            OnMusicDropped(paths, e.Source);
        }
    }

    /// Forwarded here from the main window, for drops that landed over this window.
    internal void TakeDrop(DragEventArgs e) => OnDropFiles(this, e);

    /// Overridden by windows that take dropped music themselves; by default it goes to the player.
    protected virtual void OnMusicDropped(IReadOnlyList<string> paths, object? over)
    {
        Player?.PlayDroppedPaths(paths, this);
    }

    /// Hide this tool window - it's still there afterwards.
    protected void OnHideWindow(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Hide();
}
