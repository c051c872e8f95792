using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace Lucent.Mac.Windows;

/// <summary>
/// Files dragged onto a window: whether to take them, and their paths.
/// </summary>
public static class DroppedMusic
{
    /// <summary>Shows the copy cursor while files are over the window, and the no-entry one otherwise.</summary>
    public static void Accept(DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>The local paths of the dropped files and folders; null when nothing local was dropped.</summary>
    public static IReadOnlyList<string>? Paths(DragEventArgs e)
    {
        var paths = e.Data.GetFiles()?
            .Select(item => item.TryGetLocalPath())
            .OfType<string>()
            .ToList();
        return paths is { Count: > 0 } ? paths : null;
    }
}
