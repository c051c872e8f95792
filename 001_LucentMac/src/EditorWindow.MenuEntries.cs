/*
 * Builds the editor window's menu items and holds shared presets for fades, silence, loops,
 * clipboard and music timing, plus small focus and music-analysis helpers. Each static helper
 * creates an item through the four-argument MenuEntry overload, hooks the given action to Click
 * and adds the item to the parent's Items before returning it, so callers can keep the item to
 * change it later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Plugins;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
    static readonly TimeSpan DefaultFadeLength = TimeSpan.FromSeconds(3);
    static readonly double[] SilenceLengths = { 0.5, 1, 2, 3, 5, 10 };
    static readonly TimeSpan SystemClipboardLimit = TimeSpan.FromMinutes(10);
    static readonly int[] LoopLengths = { 1, 2, 4, 8, 16 };
    static readonly TimeSpan MusicDelay = TimeSpan.FromMilliseconds(700);

    // Adds a menu item that runs an asynchronous action.
    internal static MenuItem MenuEntry(ItemsControl parent, string header, Func<Task> action,
        string? gesture = null, bool enabled = true)
    {
        var item = MenuEntry(header, gesture, enabled, null);
        // The awaited action runs inside an async lambda, so its exceptions surface on the UI
        // context and are not returned to whoever added the item.
        item.Click += async (_, _) => await action();
        parent.Items.Add(item);
        return item;
    }

    // Wraps a plain call in the entries' task shape.
    internal static Task RunAction(Action action)
    {
        // The action runs synchronously before the completed task is returned, so its exceptions
        // reach the caller directly and are not stored in the task.
        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the item exactly as the Func&lt;Task&gt; MenuEntry does, with no tooltip.
    /// </summary>
    internal static MenuItem MenuAction(ItemsControl parent, string header, Func<Task> action,
        string? gesture = null, bool enabled = true)
    {
        var item = MenuEntry(header, gesture, enabled, null);
        item.Click += async (_, _) => await action();
        parent.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Completes synchronously after Copy so it fits a Func&lt;Task&gt; parameter.
    /// </summary>
    Task CopyAction()
    {
        Copy();
        return Task.CompletedTask;
    }

    // Focuses the effects search box while its popup is open.
    void FocusEffectsSearch()
    {
        if (EffectsPopup.IsOpen)
        {
            EffectSearchBox.Focus();
            // Selecting all after focusing lets new typing replace the previous query.
            EffectSearchBox.SelectAll();
        }
    }

    // Cancels a running music analysis.
    void OnMusicSelectionChanged(object? _, EventArgs _1)
    {
        // The null-conditional call makes this do nothing when no analysis has been started.
        _musicWork?.Cancel();
    }

    // Runs the music analysis once the timer fires.
    async void OnMusicTimerTick(object? _, EventArgs _1)
    {
        // Stopping the timer first limits each start of the timer to one analysis run.
        _musicTimer.Stop();
        await AnalyzeMusicAsync();
    }

    /// <summary>
    /// Only this Action overload takes a tooltip, and its handler calls the action without awaiting
    /// anything.
    /// </summary>
    internal static MenuItem MenuAction(ItemsControl parent, string header, Action action,
        string? gesture = null, bool enabled = true, string? tip = null)
    {
        var item = MenuEntry(header, gesture, enabled, tip);
        item.Click += (_, _) => action();
        parent.Items.Add(item);
        return item;
    }

    // Focuses the plugins search box while its popup is open.
    void FocusPluginSearch()
    {
        if (PluginPopup.IsOpen)
        {
            PluginSearchBox.Focus();
            PluginSearchBox.SelectAll();
        }
    }

    /// <summary>
    /// The result follows the current _pluginSection value, so the same entry can match or not as
    /// the section changes.
    /// </summary>
    bool InCurrentSection(PluginEntry entry) => entry.Type == _pluginSection;
}
