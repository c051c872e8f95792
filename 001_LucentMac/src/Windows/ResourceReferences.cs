using Avalonia;
using Avalonia.Controls;

namespace Lucent.Mac.Windows;

/// <summary>
/// Binding a property to a resource by key, for the windows built in code.
/// </summary>
public static class ResourceReferences
{
    /// <summary>
    /// Follows the named resource through the control's resource lookup, so the
    /// property takes the resource's value and follows it when it changes.
    /// </summary>
    public static void SetResourceReference(this Control control, AvaloniaProperty property, string key)
    {
        // A binding rather than a one-off read, so a theme switch updates the property of controls
        // built in code.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
