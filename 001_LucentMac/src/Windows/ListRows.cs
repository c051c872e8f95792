using Avalonia.Controls;

namespace Lucent.Mac.Windows;

/// <summary>Moving the keyboard to a row of a list.</summary>
public static class ListRows
{
    /// <summary>Selects the row alone, brings it into view and gives it the focus.</summary>
    public static void Focus(ListBox list, object row)
    {
        list.SelectedItem = row;
        list.ScrollIntoView(row);
        (list.ContainerFromItem(row) ?? list).Focus();
    }
}
