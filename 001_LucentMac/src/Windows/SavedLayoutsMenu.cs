using Avalonia.Controls;
using Avalonia.Input;
using Lucent.Layout;

namespace Lucent.Mac.Windows;

/// The Window menu's 'Layouts' submenu: save the way the windows are arranged now, bring a
/// saved set of windows back, or delete one. Every window holds its own copy of the menu, so
/// one definition backs them all - here.
public static class SavedLayoutsMenu
{
    /// The layouts to list.
    public static Func<IReadOnlyList<SavedLayout>>? Layouts { get; set; }

    /// <summary>
    /// Called from a layout's own entry, with the layout that entry lists.
    /// </summary>
    public static Action<SavedLayout>? Open { get; set; }

    /// Save the set of windows that are open now.
    public static Action<Window>? Save { get; set; }

    /// <summary>
    /// Gets the window too, so the rename prompt can be shown over the window whose menu was used.
    /// </summary>
    public static Action<Window, SavedLayout>? Rename { get; set; }

    public static Action<SavedLayout>? Delete { get; set; }

    /// The 'Layouts' item itself, with its submenu filled in for this window.
    public static MenuItem Item(Window window)
    {
        var item = new MenuItem
        {
            Header = "Layouts",
        };
        ToolTip.SetTip(item, "Save the way your windows are arranged, and switch back to it later.");
        Fill(item, window);
        return item;
    }

    /// Rebuild the layouts this window's submenu lists.
    public static void Fill(MenuItem item, Window window)
    {
        item.Items.Clear();

        // With no provider set, the submenu still offers 'Save current layout…' and nothing else.
        var layouts = Layouts?.Invoke() ?? Array.Empty<SavedLayout>();

        foreach (var layout in layouts)
        {
            // KeyOf may give null, and then the entry gets no shortcut; otherwise the key is
            // parsed as a single digit and added to Key.D0, so "3" becomes the 3 key.
            var key = SavedLayouts.KeyOf(layouts, layout);
            var entry = new MenuItem
            {
                Header = Shown(layout.Name),
                InputGesture = key == null ? null : new KeyGesture(Key.D0 + int.Parse(key)),
            };
            entry.Click += (_, _) => Open?.Invoke(layout);
            item.Items.Add(entry);
        }

        // The separator only goes in when layouts are listed above it, so an empty list doesn't
        // start with a dangling line.
        if (layouts.Count > 0)
        {
            item.Items.Add(new Separator());
        }

        var save = new MenuItem
        {
            Header = "Save current layout…",
        };
        save.Click += (_, _) => Save?.Invoke(window);
        item.Items.Add(save);

        // Rename and Delete would have empty submenus with nothing saved, so they are left out.
        if (layouts.Count == 0)
        {
            return;
        }

        var rename = new MenuItem
        {
            Header = "Rename layout",
        };
        var delete = new MenuItem
        {
            Header = "Delete layout",
        };

        foreach (var layout in layouts)
        {
            var renaming = new MenuItem
            {
                Header = Shown(layout.Name) + "…",
            };
            renaming.Click += (_, _) => Rename?.Invoke(window, layout);
            rename.Items.Add(renaming);

            var removing = new MenuItem
            {
                Header = Shown(layout.Name),
            };
            removing.Click += (_, _) => Delete?.Invoke(layout);
            delete.Items.Add(removing);
        }

        item.Items.Add(rename);
        item.Items.Add(delete);
    }

    /// Menu headers treat an underscore as the start of an access key, so a name shown as one is
    /// escaped into the text it was typed with.
    private static string Shown(string name) => name.Replace("_", "__");
}
