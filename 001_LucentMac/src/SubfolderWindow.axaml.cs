using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lucent.Library;
using Lucent.Settings;
using Lucent.Mac.Windows;


namespace Lucent.Mac;

/// <summary>"Where should the music in these folders show up in the library?"</summary>
public partial class SubfolderWindow : Window
{
    public SubfolderWindow()
    {
        InitializeComponent();
        Chrome.UseLucentFrame(this);
    }

    /// <summary>
    /// Closing without a button (Escape or the window's own close) yields null, which maps to
    /// Separate with Remember false, so a dismissed dialog never stores a choice.
    /// </summary>
    public static async Task<(LibrarySubfolders Mode, bool Remember)> AskAsync(Window owner, IReadOnlyList<string> folders)
    {
        var window = new SubfolderWindow();
        window.Heading.Text = folders.Count == 1
            ? $"“{LibraryFolderList.Name(folders[0])}” has folders inside it"
            : $"These {folders.Count} folders have folders inside them";
        // The dialog is shown over the frame returned by SingleWindow.FrameOf rather than over the
        // owner passed in.
        var mode = await window.ShowDialog<LibrarySubfolders?>(Windows.SingleWindow.FrameOf(owner));
        return mode is { } chosen
            ? (chosen, window.RememberSwitch.IsChecked == true)
            : (LibrarySubfolders.Separate, false);
    }

    private void OnTogether(object? sender, RoutedEventArgs e) => Close(LibrarySubfolders.Together);
    private void OnSeparate(object? sender, RoutedEventArgs e) => Close(LibrarySubfolders.Separate);
    /// <summary>
    /// Escape closes with null, the same result as closing without choosing.
    /// </summary>
    private void OnFly(object? sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(null); }
}
