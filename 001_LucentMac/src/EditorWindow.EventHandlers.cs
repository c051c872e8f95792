/*
 * Routes the window's control events to its own chain, plugin, stem and equalizer methods. Each
 * handler is a one-line forward, so the work stays in those methods; the async handlers await
 * their task, so an exception raised there reaches the UI synchronization context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Lucent.Editor.Plugins;

namespace Lucent.Mac;

partial class EditorWindow
{
    async void OnSaveChainClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await SaveChainAsync();
    async void OnOpenChainClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await PickChainAsync(reaper: false);
    async void OnMergeChainClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await PickChainAsync(reaper: false);
    void OnOpenChainsFolderClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ShowChainsFolder();

    async void OnClosePluginClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await ClosePluginAsync();

    void OnStemChoicesChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        StemChoicesChanged();
    /// <summary>
    /// A value change refreshes the band display and then runs the equalizer update, while a shape
    /// change below only refreshes the display.
    /// </summary>
    void OnEqChanged(object? sender, EventArgs e) { ShowEqBand(); EqChanged(); }
    void OnEqShapeChanged(object? sender, EventArgs e) => ShowEqBand();
}
