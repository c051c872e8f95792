using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Lucent.Editor;
using Lucent.Editor.Plugins;
using Lucent.Editor.Stems;
using Lucent.Export;
using Lucent.Mac.Interop;
using Lucent.Settings;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
    private void OnChainMenu(object? sender, RoutedEventArgs e)
    {
        var menu = new Avalonia.Controls.ContextMenu { Placement = PlacementMode.BottomEdgeAlignedRight, VerticalOffset = 2 };
        // Saving and closing every plugin are offered only while the chain has plugins.
        AddChainItems(menu.Items, saveable: _chain.Count > 0);
        menu.Open(ChainMenuButton);
    }

    /// <summary>
    ///     The chain's items: save or close the plugins open now, open one of the
    ///     saved ones, or open someone else's chain from a file.
    /// </summary>
    private void AddChainItems(ItemCollection items, bool saveable)
    {
        MenuItem save = MenuEntry("Save this chain…", enabled: saveable,
            tip: "The plugins, their order, which are on, and all their settings, to open again any time");
        save.Click += async (_, _) => await SaveChainAsync();
        items.Add(save);
        IReadOnlyList<(string Name, string Path)> saved = ChainPreset.Saved();
        if (saved.Count > 0)
        {
            items.Add(new Separator());
            foreach ((string file, string path) in saved)
            {
                MenuItem open = MenuEntry(file, enabled: true,
                    tip: "Open this chain in place of the plugins open now");
                open.Click += async (_, _) => await OpenChainAsync(path);
                items.Add(open);
            }
        }

        items.Add(new Separator());
        MenuItem pick = MenuEntry("Open a chain file…", enabled: true,
            tip: "A Lucent chain (.lucentchain) or a REAPER FX chain (.RfxChain)");
        pick.Click += async (_, _) => await PickChainAsync(false);
        items.Add(pick);
        MenuItem reaper = MenuEntry("Import a REAPER FX chain…", enabled: true,
            tip: "Brings in a chain saved in REAPER (.RfxChain): its VST3 plugins with their settings, in order");
        reaper.Click += async (_, _) => await PickChainAsync(true);
        items.Add(reaper);
        MenuItem folder = MenuEntry("Show the chains folder", enabled: true);
        folder.Click += (_, _) => ShowChainsFolder();
        items.Add(folder);
        if (saveable)
        {
            items.Add(new Separator());
            MenuItem clear = MenuEntry("Close every plugin", enabled: true,
                tip: "Empties the strip; each plugin's settings are remembered for next time");
            clear.Click += async (_, _) => await ClosePluginAsync();
            items.Add(clear);
        }
    }

    /// <summary>
    ///     Asks where to save the plugins and their settings together as a chain.
    /// </summary>
    private async Task SaveChainAsync()
    {
        if (_chain.Count == 0)
        {
            return;
        }

        // The folder is created first so the picker can start in it.
        Directory.CreateDirectory(ChainPreset.Folder);
        IStorageFile? file;
        try
        {
            file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the plugin chain",
                SuggestedFileName = new string(string.Join(" + ", _chain.Slots.Select(s => s.Host.Name).Take(3))
                        .Where(c => !Path.GetInvalidFileNameChars().Contains(c))
                        .ToArray()) +
                    ".lucentchain",
                DefaultExtension = ".lucentchain",
                ShowOverwritePrompt = true,
                SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(ChainPreset.Folder),
                FileTypeChoices = [new FilePickerFileType("Lucent plugin chain") { Patterns = ["*.lucentchain"] }]
            });
        }
        catch (Exception error)
        {
            ShowStatus($"Couldn't ask where to save the chain ({error.Message}).");
            return;
        }

        // A pick with no local path, or a cancelled pick, saves nothing.
        string? path = file?.TryGetLocalPath();
        if (path is null)
        {
            return;
        }

        // The slots are copied before the busy run, so changes to the chain while saving don't
        // alter what is written.
        List<ChainSlot> slots = _chain.Slots.ToList();
        string name = Path.GetFileNameWithoutExtension(path);
        if (await RunBusyAsync("Saving the chain…", (_, _) => { PluginChain.ToPreset(name, slots).Save(path); return Task.CompletedTask; }))
        {
            ShowStatus($"Saved the chain \"{name}\". Open it again from Chains.");
        }
    }

    /// <summary>
    ///     Asks which chain to open, and opens it.
    /// </summary>
    private async Task PickChainAsync(bool reaper)
    {
        // The REAPER folder is only suggested when it exists; otherwise the picker starts in the
        // chains folder.
        string reaperFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "REAPER", "FXChains");
        Directory.CreateDirectory(ChainPreset.Folder);
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = reaper ? "Choose a REAPER FX chain" : "Choose a plugin chain",
            AllowMultiple = false,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(
                reaper && Directory.Exists(reaperFolder) ? reaperFolder : ChainPreset.Folder),
            FileTypeFilter = reaper
                ? [new FilePickerFileType("REAPER FX chains") { Patterns = ["*.RfxChain"] }]
                : [new FilePickerFileType("Plugin chains") { Patterns = ["*.lucentchain", "*.RfxChain"] }, FilePickerFileTypes.All]
        });
        // Only a file with a local path can be opened.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            await OpenChainAsync(path);
        }
    }

    /// <summary>
    ///     Puts a saved chain over the plugins open now: closes them, finds each
    ///     one on the computer, opens it with its settings, and keeps its on or
    ///     off state and its place in the chain. What would not open here, and
    ///     anything the saved settings did not take, is said so in one note.
    /// </summary>
    private async Task OpenChainAsync(string path)
    {
        EditSession? session = _session;
        if (session is null)
        {
            return;
        }

        ChainPreset preset;
        try
        {
            preset = ChainPreset.Load(path);
        }
        catch (PluginException error)
        {
            await MessageWindow.ShowAsync(this, error.Message, "Plugin chains");
            return;
        }

        PluginCatalog? catalog = await EnsureCatalogAsync();
        if (catalog is null)
        {
            return;
        }

        IReadOnlyList<ResolvedPlugin> resolved = preset.Resolve(catalog.Plugins);
        List<ChainPresetPlugin> missing = [.. resolved.Where(r => r.Plugin is null).Select(r => r.Wanted)];
        // When no plugin in the chain is installed, this returns before ClosePluginAsync, so the
        // plugins open now stay as they are. An empty chain also lands here, since 0 equals 0, and
        // shows an empty list.
        if (missing.Count == resolved.Count)
        {
            // Nothing to open, so nothing is taken away either.
            await MessageWindow.ShowAsync(this,
                $"None of the plugins in \"{preset.Name}\" are installed on this Mac:\n\n" +
                Bullets(missing.Select(Named)), "Plugin chains");
            return;
        }

        // Each plugin found opens off this thread; one that will not open is noted
        // and the rest go on.
        await ClosePluginAsync();
        AudioBuffer audio = session.Audio;
        List<ChainSlot> opened = [];
        List<string> notes = [];
        await RunBusyAsync($"Opening \"{preset.Name}\"…", async (progress, token) =>
        {
            List<ResolvedPlugin> found = [.. resolved.Where(r => r.Plugin is not null)];
            for (int i = 0; i < found.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                ChainPresetPlugin wanted = found[i].Wanted;
                PluginInfo plugin = found[i].Plugin!;
                // Progress is reported before each plugin, so with 4 found it goes 0, 0.25, 0.5,
                // 0.75 and reaching 1 is left to RunBusyAsync.
                progress.Report(i / (double)found.Count);
                try
                {
                    bool refused = false;
                    PluginHost host = await Task.Run(() =>
                        OpenHost(plugin, wanted.SettingsBytes() ?? PluginCatalog.LoadSettings(plugin),
                            audio, out refused));
                    // The slot is kept even when the plugin refused the saved settings; it just
                    // starts fresh. Its bypass state always comes from the chain.
                    opened.Add(new ChainSlot(plugin, host) { IsBypassed = wanted.Bypassed });
                    if (refused)
                    {
                        notes.Add($"{wanted.Name}: it didn't take the saved settings (a different " +
                            "version?), so it starts as new.");
                    }
                }
                catch (PluginException error)
                {
                    notes.Add($"{wanted.Name}: {error.Message}");
                }

                // A plugin's kept note is added whether it opened or failed.
                if (wanted.Note is { } kept)
                {
                    notes.Add($"{wanted.Name}: {kept}");
                }
            }
        });

        // Slots are added here on the UI thread, in the order the chain listed them. If the busy
        // run was cancelled, the plugins opened before that point are still added.
        foreach (ChainSlot slot in opened)
        {
            _chain.Add(slot);
        }

        ShowInserts(true);
        // When nothing opened, no status is set; the collected notes and missing plugins are shown instead.
        if (opened.Count == 0)
        {
            if (notes.Count > 0)
            {
                if (missing.Count > 0)
                {
                    notes.Insert(0, "Not installed here, so left out: " + string.Join(", ", missing.Select(Named)) + ".");
                }

                await MessageWindow.ShowAsync(this,
                    $"None of the plugins in \"{preset.Name}\" would open.\n\n" + Bullets(notes), "Plugin chains");
            }

            return;
        }

        ShowStatus($"Opened \"{preset.Name}\": {opened.Count} plugin{(opened.Count == 1 ? string.Empty : "s")}.");
        if (preset.Note is { } note)
        {
            // The chain's own note goes with the per-plugin notes, in the same place.
            notes.Add(note);
        }

        if (missing.Count > 0)
        {
            // The missing plugins go first in the note, ahead of per-plugin and chain notes.
            notes.Insert(0, "Not installed here, so left out: " + string.Join(", ", missing.Select(Named)) + ".");
        }

        if (notes.Count > 0)
        {
            await MessageWindow.ShowAsync(this,
                $"\"{preset.Name}\" is open, with {opened.Count} of its {resolved.Count} plugins.\n\n" +
                Bullets(notes), "Plugin chains");
        }
    }

    /// <summary>
    ///     Reopens the plugins for the sound's new sample rate or channel count,
    ///     through a temporary chain file. If they cannot be moved over, they are
    ///     closed.
    /// </summary>
    private async Task FitChainToSoundAsync(int oldRate, int oldChannels)
    {
        // Nothing is reopened unless the sample rate or channel count actually changed.
        if (_chain.Count == 0 || _session is not { } session ||
            (session.Audio.SampleRate == oldRate && session.Audio.ChannelCount == oldChannels))
        {
            return;
        }

        // The chain's settings are written to a chain file and opened again.
        List<ChainSlot> slots = _chain.Slots.ToList();
        // A new Guid in the name keeps two reopenings from writing to the same temporary file.
        string path = Path.Combine(Path.GetTempPath(), $"Lucent plugins {Guid.NewGuid():N}.lucentchain");
        try
        {
            // Slots are snapshotted on the UI thread above, and the file is written off it.
            await Task.Run(() => PluginChain.ToPreset("the plugins", slots).Save(path));
            await OpenChainAsync(path);
        }
        catch (Exception error) when (error is PluginException or IOException or UnauthorizedAccessException)
        {
            ShowStatus("The plugins couldn't be moved over to this sound (it has a different sample rate or " +
                "channels). Add them again from the strip.");
            await ClosePluginAsync();
        }
        finally
        {
            // The file is removed whether or not opening worked; a failed delete is ignored.
            try { File.Delete(path); } catch (Exception) { /* gone already */ }
        }
    }

    /// <summary>
    ///     A plugin's name with its maker.
    /// </summary>
    private static string Named(ChainPresetPlugin plugin) =>
        string.IsNullOrWhiteSpace(plugin.Vendor) ? plugin.Name : plugin.Name + " (" + plugin.Vendor + ")";

    /// <summary>
    ///     A list of lines with bullets.
    /// </summary>
    private static string Bullets(IEnumerable<string> lines) =>
        string.Join("\n", lines.Select(l => "• " + l));

    /// <summary>
    ///     Shows the chains folder in Finder.
    /// </summary>
    private void ShowChainsFolder()
    {
        try
        {
            Directory.CreateDirectory(ChainPreset.Folder);
            // The folder goes to "open" as a separate argument, without a shell, so spaces in the
            // path need no quoting.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open")
                {
                    ArgumentList = { ChainPreset.Folder },
                    UseShellExecute = false
                });
        }
        catch (Exception)
        {
            // If Finder can't be opened, the folder's path is shown instead.
            ShowStatus($"The chains are in {ChainPreset.Folder}.");
        }
    }

    /// <summary>
    ///     This window's number in its session, 0 while it has no window.
    /// </summary>
    private long WindowNumber()
    {
        try
        {
            // Off macOS, or before the window has a native handle, this gives 0.
            nint ns = OperatingSystem.IsMacOS() && TryGetPlatformHandle() is IMacOSTopLevelPlatformHandle handle
                ? handle.NSWindow
                : nint.Zero;
            return ns == nint.Zero ? 0 : ObjC.Send(ns, "windowNumber");
        }
        catch (Exception)
        {
            // Any failure reading the native number also gives 0.
            return 0;
        }
    }

    private void OnStems(object? sender, RoutedEventArgs e)
    {
        // The toggles are built only the first time the popup opens.
        if (StemChoices.Children.Count == 0)
        {
            foreach (string name in StemNames.All)
            {
                ToggleButton choice = new()
                {
                    Theme = FindTheme("ToolToggle"),
                    Content = StemNames.Title(name),
                    Tag = name,
                    Height = MaxQ
                };
                choice.Click += (_, _) => StemChoicesChanged();
                StemChoices.Children.Add(choice);
            }
        }

        ShowStemChoices();
        StemsPopup.IsOpen = true;
    }

    /// <summary>
    ///     Whichever of the parts is checked, in <see cref="StemNames.All" />'s
    ///     order; checking them is the only way to keep something.
    /// </summary>
    IReadOnlyList<string> StemsKept => [.. StemChoices.Children.OfType<ToggleButton>()
        .Where(choice => choice.IsChecked == true)
        .Select(choice => (string)choice.Tag!)];

    /// <summary>
    ///     Checks the parts the next keep is to keep, from the setting put in the
    ///     last one, so that reopening the control asks the same again.
    /// </summary>
    private void ShowStemChoices()
    {
        foreach (ToggleButton choice in StemChoices.Children.OfType<ToggleButton>())
        {
            // The checks are set from the saved choice, so the popup shows the last keep again.
            choice.IsChecked = _settings.StemsKept.Contains((string)choice.Tag!);
        }

        StemChoicesChanged();
    }

    /// <summary>
    ///     Says what the kept parts mean and what a keep makes, and enables the
    ///     button only when there is something to take out.
    /// </summary>
    private void StemChoicesChanged()
    {
        IReadOnlyList<string> kept = StemsKept;
        // The choice is stored on every click, but only written to disk when applied or kept.
        _settings.StemsKept = StemsKept.ToList();
        // Applying needs at least one part kept and at least one taken out. Keeping all of them
        // would change nothing.
        bool some = kept.Count > 0 && kept.Count < StemNames.All.Length;
        StemsApplyButton.IsEnabled = some;
        StemsApplyButton.Content = some ? new StemsEffect(kept).Description : "Apply";
        string sample = Selection.IsEmpty ? "the whole sound" : "the selection";
        string what = kept.Count == 0 ? "Choose the parts to keep." :
            kept.Count == StemNames.All.Length ? "That's everything; choose fewer to take some out." :
            $"Keeps the {StemNames.List(kept)} in {sample}, and takes out the rest.";
        string cost = StemModel.IsDownloaded
            ? "Splitting a song takes a few seconds on a graphics card, or a minute or two without one."
            : "It uses Demucs, an AI model that runs on your graphics card. The first time, Lucent downloads it (about 90 MB).";
        StemsHint.Text = $"{what} {cost}";
    }

    /// <summary>
    ///     The accompaniment, what is left to sing over; for karaoke.
    /// </summary>
    private void OnStemsKaraoke(object? sender, RoutedEventArgs e)
    {
        // Karaoke keeps every part except "vocals".
        _settings.StemsKept = StemNames.All.Where(source => source != "vocals").ToList();
        ShowStemChoices();
    }

    /// <summary>
    ///     Just the voice, for practising over.
    /// </summary>
    private void OnStemsVocals(object? sender, RoutedEventArgs e)
    {
        _settings.StemsKept = ["vocals"];
        ShowStemChoices();
    }

    /// <summary>
    ///     Keeps the checked parts of the selection, or of the whole sound,
    ///     taking the rest out, making the edit part of the undo history.
    /// </summary>
    private void OnApplyStems(object? sender, RoutedEventArgs e) =>
        StemsApply_Click(sender, e);

    /// <summary>
    ///     Splits the sound into its parts and opens the player for them:
    ///     what is heard is the split itself, before and after any change, and
    ///     each part is saved from there.
    /// </summary>
    private async void OnListenToStems(object? sender, RoutedEventArgs e)
    {
        if (_session is not { } session || !await EnsureStemModelAsync())
        {
            return;
        }

        // The split is of the selection when there is one, or of the whole sound.
        AudioBuffer audio = StemsAudio(session);
        StemSet? stems = null;
        bool done = await RunBusyAsync("Splitting into stems… (you can listen while it works)",
            async (progress, token) =>
            {
                // stems is set inside the worker. It stays null if the split is cancelled or
                // fails, and done then guards its use.
                await Task.Run(() => stems = StemCache.Split(audio, f => progress.Report(f), token), token);
            });
        if (done && stems is not null)
        {
            ShowStemsWindow(stems);
        }
    }

    /// <summary>
    ///     Puts up the window that hears the given split and keeps a choice of
    ///     its parts; the one it had before, if any, is put away.
    /// </summary>
    private void ShowStemsWindow(StemSet stems)
    {
        // Any earlier stems window is closed before the new one replaces it.
        _stemsWindow?.Close();
        string source = Path.GetFileNameWithoutExtension(_path) + (Selection.IsEmpty ? string.Empty : " (selection)");
        StemsWindow window = new(stems, source, StemModel.Splitter.DeviceNote,
            KeepStemsAsync,
            SaveStemsAsync);
        _stemsWindow = window;
        // The reference is cleared only when it is still this window. Otherwise an older window
        // closing late would drop the newer one.
        window.Closed += (_, _) => { if (ReferenceEquals(_stemsWindow, window)) { _stemsWindow = null; } };
        window.Show(this);
        ShowStatus(StemModel.Splitter.DeviceNote + " Mute or solo the stems to hear each one.");
    }

    /// <summary>
    ///     Keeps the chosen parts in the strip, and goes back to this window.
    /// </summary>
    private async Task KeepStemsAsync(IReadOnlyList<string> kept)
    {
        _stemsWindow?.Close();
        _settings.StemsKept = [.. kept];
        _settings.Save();
        Activate();
        StemsEffect effect = new(kept);
        await ApplyAsync(effect, null, null, true);
    }

    /// <summary>
    ///     The sound to split: the selection, when there is one, or all of it.
    /// </summary>
    private AudioBuffer StemsAudio(EditSession session)
    {
        // With no selection, the split covers frames 0 to the end of the sound.
        FrameRange range = Selection.IsEmpty ? new FrameRange(0, session.Audio.Frames) : Selection;
        return session.Audio.Slice(range.Start, range.Length);
    }

    private async Task SaveStemsAsync()
    {
        if (_session is not { } session || _info is not { } info || !await EnsureStemModelAsync())
        {
            return;
        }

        // The parts are of the selection when there is one, or of the whole sound.
        AudioBuffer audio = StemsAudio(session);

        // The export keeps the file's own format when it can be written, and falls back to WAV
        // otherwise.
        ExportOptions options = OptionsLike(info, ExportOptions.WritableFormat(_path!) ?? ExportFormat.Wav);
        string folder = StemFiles.NewFolderFor(_path!);
        string source = _path!;
        IReadOnlyList<string> files = [];
        StemSet? stems = null;
        bool done = await RunBusyAsync("Splitting into stems…", async (progress, token) =>
        {
            await Task.Run(() =>
            {
                // Splitting fills the first 85% of the bar and saving the last 15%. Halfway
                // through the split shows 0.425; halfway through saving shows 0.925.
                stems = StemCache.Split(audio, f => progress.Report(0.85 * f), token);
                files = StemFiles.Save(stems, source, folder, options,
                    f => progress.Report(0.85 + 0.15 * f), token);
            }, token);
        });
        if (done && files.Count > 0)
        {
            // The first stem file becomes the one the show-file button points to.
            _lastSavedPath = files[0];
            ShowFileButton.IsVisible = true;
            string sample = Selection.IsEmpty ? string.Empty : "the selection's ";
            // When no stems window is open, one is opened for the split just saved, so the saved
            // file can be shown in it.
            if (_stemsWindow is null && stems is { } made)
            {
                ShowStemsWindow(made);
            }

            _stemsWindow?.ShowSaved(files[0]);
            ShowStatus($"Saved {sample}vocals, drums, bass and other instruments as {options.Summary} in \"{Path.GetFileName(folder)}\". {StemModel.Splitter.DeviceNote}");
        }
    }
}
