using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Editor.Plugins;
using Lucent.Mac.Audio;
using Lucent.Recording;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>The window that puts audio on disk.</summary>
public partial class RecordWindow : Window
{
    #region Building
    /// <summary>
    /// Returns null and explains why in the hint when the plugin helper is absent. Otherwise it
    /// loads the catalog off the UI thread the first time only, then scans only if the catalog
    /// reports unscanned plugins. ScanAsync reads _catalog, so the catalog must be assigned before
    /// that scan.
    /// </summary>
    async Task<PluginCatalog?> EnsureCatalogAsync()
    {
        if (!PluginHost.IsAvailable)
        {
            PluginHint.Text = "Lucent's plugin helper is missing from the app, so plugins can't be used. Reinstalling Lucent puts it back.";
            return null;
        }
        _catalog ??= await Task.Run(PluginCatalog.Load);
        var catalog = _catalog;

        // Checking for unscanned plugins first means an already complete catalog comes back
        // without a scan or a hint change.
        var unscanned = await Task.Run(catalog.FindUnscanned);
        if (unscanned.Count > 0)
            await ScanAsync(false);
        return catalog;
    }

    /// <summary>
    /// Each failed step shows a problem and returns early, so plugins and listening are only set up
    /// once the input is described and its live recorder has started.
    /// </summary>
    async Task OpenInputAsync()
    {
        CloseInput();
        ProblemText.IsVisible = false;

        if (_input == null)
        {
            InputText.Text = "No inputs found";
            ShowFormat();
            ShowProblem("This Mac has no inputs. Plug in an audio interface or mixer, then choose it here.");
            return;
        }

        if (!LiveInputs.IsAllowed())
        {
            ShowFormat();
            ShowProblem("Lucent isn't allowed to record. Turn Lucent on in System Settings, Privacy & Security, Microphone, then open this window again.");
            return;
        }

        InputText.Text = _input.Name;

        try
        {
            // The local copy is what the background lambda captures, so Describe gets the input
            // chosen at this moment even if _input changes during the await.
            RecordingInput input = _input;
            _details = await Task.Run(() => LiveInputs.Describe(input));
        }
        catch (Exception e)
        {
            _details = null;
            ShowFormat();
            ShowProblem($"{_input.Name} couldn't be opened: {e.Message}");
            return;
        }

        FitFormat();
        ShowFormat();

        try
        {
            LiveRecorder recorder = new(_player.Capture, _settings.SampleRate, _settings.Channels)
            {
                BitDepth = _settings.BitDepth,
                DetectSongChanges = _settings.DetectSongChanges,
                Identifier = MakeIdentifier(),
                SumPair = _settings.SumToMono,
            };
            // Failed may be raised away from the UI thread, so the handler is posted to the UI
            // dispatcher before it touches any controls.
            recorder.Failed += (_, ex) => Dispatcher.UIThread.Post(() => OnRecordingFailed(ex));

            _recorder = recorder;
            _live = LiveInput.Start(_input, recorder, _settings.FirstChannel);
            ShowFormat();
        }
        catch (Exception e)
        {
            ShowProblem($"{_input.Name} couldn't be opened for recording: {e.Message}");
            CloseInput();
            return;
        }

        await FitPluginsAsync();
        UpdateListening();
    }
    #endregion

    #region Plugins
    /// <summary>
    /// Plugins are added one at a time in the preset's resolved order, each with its saved settings
    /// and bypass state. Names that don't resolve to an installed plugin are collected and listed
    /// together in the hint.
    /// </summary>
    async Task LoadChainAsync(ChainPreset preset)
    {
        var catalog = await EnsureCatalogAsync();
        if (catalog is null) return;

        List<string> missing = [];
        foreach (ResolvedPlugin resolved in preset.Resolve(catalog.Plugins))
        {
            if (resolved.Plugin is PluginInfo plugin)
                await AddPluginAsync(plugin, resolved.Wanted.SettingsBytes(), resolved.Wanted.Bypassed);
            else
                missing.Add(resolved.Wanted.Name);
        }

        if (missing.Count > 0)
            PluginHint.Text = $"Not installed here, so left out: {string.Join(", ", missing)}.";
    }

    /// <summary>
    /// The menu has starred entries first, then one submenu per folder, then the rescan item. If
    /// nothing is listed, a single disabled item stands in for the entries.
    /// </summary>
    async void OnAddPlugin(object? sender, RoutedEventArgs e)
    {
        var catalog=await EnsureCatalogAsync();
        if (catalog is null) return;
        var settings=EditorSettings.Load();
        var listed=PluginBrowser.Entries(catalog.Plugins, settings);
        ContextMenu menu=new(){Placement=PlacementMode.BottomEdgeAlignedLeft};

        if (listed.Count is 0) menu.Items.Add(new MenuItem{Header="No VST3 effects were found", IsEnabled=false});

        // The listener's own starred effects ahead of the rest.
        List<PluginEntry> favourite=listed.Where(entry => entry.IsFavorite).ToList();
        for(int offset=0;offset<favourite.Count;offset++) menu.Items.Add(PluginItem(favourite[offset]));
        // The separator is added only when there are favourites, so an empty favourites section
        // leaves no leading divider.
        if (favourite.Count>0) menu.Items.Add(new Separator());

        foreach ((string folder, var inner) in PluginBrowser.Group(listed, true))
        {
            MenuItem inlet=new(){Header=folder};
            foreach (PluginEntry entry in inner) inlet.Items.Add(PluginItem(entry));
            menu.Items.Add(inlet);
        }
        menu.Items.Add(new Separator());

        MenuItem rescan=new(){Header="Look for plugins again"};
        rescan.Click+=OnRescan;
        menu.Items.Add(rescan);
        menu.Open(AddPluginButton);
    }

    /// <summary>
    /// Does nothing until the catalog has been loaded, and the everything flag is passed straight
    /// to the catalog. Because the Progress is created here, its callbacks are posted back to this
    /// thread's context, so they can safely set the hint.
    /// </summary>
    async Task ScanAsync(bool everything)
    {
        var catalog = _catalog;
        if (catalog is null) return;

        // A fraction of 0.5 is formatted with P0 as a whole percentage, which is 50% in English
        // cultures.
        var progress = new Progress<double>(fraction => PluginHint.Text = $"Looking for VST3 plugins… {fraction:P0}");

        try
        {
            await catalog.ScanAsync(everything, progress, CancellationToken.None);
            // The plural is chosen by count, so 1 gives "1 VST3 effect" and 3 gives "3 VST3
            // effects".
            PluginHint.Text = $"Found {catalog.Plugins.Count} VST3 effect{(catalog.Plugins.Count == 1 ? string.Empty : "s")}.";
        }
        catch (Exception e)
        {
            PluginHint.Text = $"Couldn't look for plugins: {e.Message}";
        }
    }

    async Task ShowPluginWindowAsync(ChainSlot slot)
    {
        // Nothing is shown when the host has no window or is gone.
        if (!slot.Host.HasWindow || slot.Host.IsGone)
            return;

        // The owner window number is read on the UI thread before the call moves to a background
        // task.
        nint owner = (nint)WindowNumber();
        try
        {
            await Task.Run(() => slot.Host.ShowWindow(owner, slot.Title));
        }
        catch (PluginException e)
        {
            // Only PluginException is caught here, and its message goes to the hint.
            PluginHint.Text = e.Message;
        }
    }
    #endregion

    #region Recording
    /// <summary>
    /// M marks a track, N splits to a new file and R toggles recording. Any held modifier makes the
    /// key fall through unhandled.
    /// </summary>
    async void keydownasync(object? sender, KeyEventArgs e)
    {
        // Only when the keystroke actually went to the window rather than to the text being typed.
        if (FocusManager?.GetFocusedElement() is TextBox || e.KeyModifiers != KeyModifiers.None)
            return;

        switch (e.Key)
        {
            case Key.M:
                // Handled is set before any await because routing of the event carries on once the
                // handler yields.
                e.Handled = true;
                _recorder?.MarkTrack();
                break;
            case Key.N:
                e.Handled = true;
                await SplitAsync();
                break;
            case Key.R:
                e.Handled = true;
                await ToggleRecordingAsync();
                break;
        }
    }

    async Task SplitAsync()
    {
        // The recorder is read into a local so the whole split works on one recorder. Nothing
        // happens unless it is recording and no stop is under way.
        LiveRecorder? recorder = _recorder;
        if (recorder == null || !recorder.IsRecording || _stopping)
            return;

        FinishedRecording? finished = await recorder.SplitAsync(NextTarget());
        // The value is reset even when no finished file comes back.
        _shownTracks = -1;

        // A null result adds nothing to the library and leaves the status text as it was.
        if (finished != null)
        {
            AddToLibrary(finished);
            StatusText.Text = $"Saved {Path.GetFileName(finished.Path)}; carrying on in a new file.";
        }
    }
    #endregion
}
