using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Lucent.Settings;

namespace Lucent.Mac.Windows;

/// <summary>
/// The padlocks in the windows' title bars: a locked window stays where it was put while the others are
/// moved, tidied or carried along. Locks are kept by the window's placement name in the settings.
/// </summary>
public static class WindowLocks
{
    /// <summary>The windows locked this run, for those without a name to save.</summary>
    private static readonly ConditionalWeakTable<Window, object> Locked = new();

    /// <summary>The settings the locks are saved in; set by the player when it starts.</summary>
    public static AppSettings? Settings { get; set; }

    /// <summary>Raised when a window is locked or unlocked, so its padlock can follow.</summary>
    public static event Action<Window>? Changed;

    /// <summary>The name a window is saved under: the player's, or a tool window's placement name.</summary>
    public static string? NameOf(Window window) => window switch
    {
        MainWindow => "Player",
        ToolWindow { PlacementName.Length: > 0 } tool => tool.PlacementName,
        _ => null,
    };

    public static bool IsLocked(Window window) =>
        Locked.TryGetValue(window, out _)
        || NameOf(window) is { } name && Settings?.LockedWindows.Contains(name) == true;

    /// <summary>Whether a lock keeps a window in its place now: locked, and shown as a window of its own.</summary>
    public static bool Holds(Window window) => IsLocked(window) && !SingleWindow.Holds(window);

    public static void SetLocked(Window window, bool locked)
    {
        if (locked) Locked.AddOrUpdate(window, window);
        else Locked.Remove(window);
        if (NameOf(window) is { } name && Settings is { } settings)
        {
            settings.LockedWindows.Remove(name);
            if (locked) settings.LockedWindows.Add(name);
            settings.Save();
        }
        Changed?.Invoke(window);
    }
}
