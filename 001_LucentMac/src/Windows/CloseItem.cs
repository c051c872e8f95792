using Avalonia.Controls;
using Avalonia.Input;

namespace Lucent.Mac.Windows;

/// <summary>The Close entry at the foot of a window's menus.</summary>
public static class CloseItem
{
    public static MenuItem For(Window window)
    {
        MenuItem item = new()
        {
            Header = "Close",
            InputGesture = new KeyGesture(Key.W, KeyModifiers.Meta),
        };
        item.Click += (_, _) => window.Close();
        return item;
    }
}
