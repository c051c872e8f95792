using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Media;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Windows;

/// <summary>
/// One window's own full screen: its caption button, or the toggle key, has the window fill its
/// screen, and the same again puts it back. The button's glyph shows which way it goes.
/// </summary>
public sealed class FullScreen
{
    /// <summary>Windows that cover the screen by their own means, each with what says whether it still does.</summary>
    private static readonly ConditionalWeakTable<Window, Func<bool>> Covering = new();

    private readonly Window _window;
    private readonly Path _icon;

    public FullScreen(Window window, Button button, Path icon)
    {
        _window = window;
        _icon = icon;
        button.Click += (_, _) => Toggle();
        ShowIcon();
    }

    /// <summary>Raised after each toggle.</summary>
    public event EventHandler? Changed;

    public bool IsOn { get; private set; }

    public void Toggle()
    {
        IsOn = !IsOn;
        _window.WindowState = IsOn ? WindowState.FullScreen : WindowState.Normal;
        AppKit.AutoHideDockAndMenuBar(IsOn);
        ShowIcon();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ShowIcon()
    {
        if (_window.TryFindResource(IsOn ? "ExitFullScreenCaptionIcon" : "FullScreenCaptionIcon", out var glyph))
            _icon.Data = glyph as Geometry;
        ToolTip.SetTip(_icon.Parent as Control ?? _icon, IsOn ? "Leave full screen (Esc)" : "Full screen (Ctrl+Cmd+F)");
    }

    /// <summary>Whether a window fills its screen, by its own full screen or by covering it.</summary>
    public static bool Fills(Window window) =>
        window.WindowState == WindowState.FullScreen
        || Covering.TryGetValue(window, out var covers) && covers();

    /// <summary>Ctrl+Cmd+F, the system's full screen chord, which every window answers the same way.</summary>
    public static bool IsToggleKey(KeyEventArgs e) =>
        e.Key == Key.F && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Meta);

    /// <summary>Raises the window over the whole screen now, and counts it as filling it while <paramref name="covers"/> says so.</summary>
    public static void CoverScreen(Window window, Func<bool> covers)
    {
        CoverScreenWhile(window, covers);
        AppKit.CoverScreen(window, true);
    }

    /// <summary>Counts the window as filling its screen whenever <paramref name="covers"/> returns true.</summary>
    public static void CoverScreenWhile(Window window, Func<bool> covers) =>
        Covering.AddOrUpdate(window, covers);
}
