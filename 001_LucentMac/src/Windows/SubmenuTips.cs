using Avalonia;
using Avalonia.Controls;

namespace Lucent.Mac.Windows;

/// Keeps a tooltip out of the way while its item's submenu is on screen.
///
/// Installed once, as a class handler, so every menu item in the application is covered the
/// same way.
public static class SubmenuTips
{
    /// <summary>
    /// Class handlers add up on each call, so a second Install would register both handlers twice.
    /// </summary>
    private static bool _installed;

    public static void Install()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;

        ToolTip.ToolTipOpeningEvent.AddClassHandler<MenuItem>(
            (item, e) =>
            {
                // Stops a tip from opening over an item whose submenu is already showing.
                if (item.IsSubMenuOpen)
                {
                    e.Cancel = true;
                }
            });

        MenuItem.IsSubMenuOpenProperty.Changed.AddClassHandler<MenuItem>(
            (item, e) =>
            {
                // A tip that opened before the submenu did is closed once the submenu appears.
                if (e.NewValue is true && item.GetValue(ToolTip.IsOpenProperty))
                {
                    ToolTip.SetIsOpen(item, false);
                }
            });
    }
}
