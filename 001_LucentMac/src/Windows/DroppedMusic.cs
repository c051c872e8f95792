using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Lucent.Video;

namespace Lucent.Mac.Windows;

/// <summary>
/// Files dragged onto a window: whether to take them, their paths, and the music among them.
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

    /// <summary>The playable files among the paths, in order; folders are searched one level deep.</summary>
    public static IReadOnlyList<string> FindAudio(IReadOnlyList<string> paths)
    {
        var found = new List<string>();
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                found.AddRange(Directory.EnumerateFiles(path)
                    .Where(VideoFiles.IsPlayable)
                    .Order(StringComparer.OrdinalIgnoreCase));
            }
            else if (File.Exists(path) && VideoFiles.IsPlayable(path))
            {
                found.Add(path);
            }
        }
        return found;
    }

    /// <summary>Says over the window why a drop was not taken: a classic skin belongs elsewhere.</summary>
    public static void Decline(Control over, string where) =>
        Toast.Show(over, "That's a classic skin, not music. Skins go in " + where + ".");
}
