using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Visuals;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Visualizer;
using Lucent.Visualizer.Avs;

namespace Lucent.Mac;

/// <summary>The visualizer window: the visual, its preset list and toolbar, in a
/// window or over the whole screen.</summary>
public partial class VisualizerWindow : ToolWindow
{
    /// <summary>The visual the last recompile was asked for.</summary>
    private string? _lastRecompiled;

    /// <summary>The preset list's rows; the ListBox reads these.</summary>
    private readonly ObservableCollection<object> _rows = new();

    /// <summary>The family folders, by family name.</summary>
    private readonly Dictionary<string, VisualFamilyFolder> _folders = new(StringComparer.OrdinalIgnoreCase);

    private Lucent.Mac.Visualizer.VisualizerHost? _host;
    private AppSettings _settings = new();

    /// <summary>The visuals' names, in host order.</summary>
    private IReadOnlyList<string> _presetNames = Array.Empty<string>();
    private List<VisualChoice> _choices = new();
    private List<VisualChoice> _shown = new();
    private List<VisualTag> _tags = new();
    private HashSet<string> _tickedTags = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _collapsedFamilies = new(StringComparer.OrdinalIgnoreCase);
    private string[] _searchWords = Array.Empty<string>();
    /// <summary>When the preset picker last closed.</summary>
    private DateTime _presetPopupClosedAt;

    /// <summary>Whether the visualizer is the whole screen.</summary>
    private bool _isFullscreen;
    private WindowState _stateBeforeFullscreen;
    private PixelPoint _positionBeforeFullscreen;
    private Size _sizeBeforeFullscreen;

    /// <summary>The visuals shown so far, so Previous can find them again.</summary>
    private readonly VisualHistory _history = new();

    /// <summary>What the machine shows instead, for the banner — null when this
    /// machine is the one playing.</summary>
    private string? _elsewhere;

    private int _asking;

    private const double PickerWidest = 220;
    private const double ExitButtonSize = 44;
    private const double ExitButtonMargin = 16;

    private Border? _exitPanel;
    private Avalonia.Controls.Primitives.Popup? _exitPopup;
    private DispatcherTimer? _exitTimer;
    private DispatcherTimer? _exitFadeTimer;
    private bool _exitShowing;
    private Point? _lastPointer;
    private DateTime _exitButtonUntil;
    private bool _takenOutForFullscreen;

    /// <summary>The submenu that opens what the visual is made of, in text.</summary>
    private MenuItem AdvancedMenu()
    {
        MenuItem item = new() { Header = "Advanced" };
        ToolTip.SetTip(item, "For shader writers: find, edit, and recompile the visual's shader file.");
        PresetSource? target = AdvancedTarget();
        // A null file means there is nothing to reveal, so Show in Finder is disabled.
        string? file = target is null ? null : ShaderEditing.FileOf(target);
        bool editable = target is not null && ShaderEditing.CanEdit(target);
        MenuItem show = Item("Show in Finder", null, () => ShowShaderFile(target),
            "Open the folder the visual's file is in, with the file selected.");
        show.IsEnabled = file is not null;
        item.Items.Add(show);
        MenuItem edit = Item("Edit shader", null, () => EditShader(target),
            editable
                ? "Open the visual's file in your text editor. A built-in visual is copied to your own Presets folder first, so updates never overwrite your changes; delete the copy to go back."
                : "AVS presets are binary files made in Winamp's AVS editor, so they can't be edited as text.");
        edit.IsEnabled = editable;
        // Keeps the tooltip visible on a disabled item, so it can explain why AVS presets can't be
        // edited.
        ToolTip.SetShowOnDisabled(edit, true);
        item.Items.Add(edit);
        string? playing = CurrentChoice()?.Name;
        // The header names the target only when it isn't the visual playing now, for example after
        // a failed recompile of another visual.
        MenuItem recompile = Item(target is not null && target.Name != playing
            ? "Recompile " + target.Name
            : "Recompile shader", null, () => RecompileShader(target),
            editable
                ? "Read the visual's file again and compile it, to see your changes."
                : "AVS presets are binary files made in Winamp's AVS editor, so they can't be edited as text.");
        recompile.IsEnabled = editable;
        ToolTip.SetShowOnDisabled(recompile, true);
        item.Items.Add(recompile);
        return item;
    }

    /// <summary>The visual the Advanced menu works on, as chosen from the playing
    /// visual, the last one recompiled, and whether that one failed.</summary>
    private PresetSource? AdvancedTarget()
    {
        if (_host is null)
        {
            return null;
        }
        // Whether this is the playing visual or the last recompiled one depends on whether the
        // host has failed. The name is then matched against the host's presets, ignoring case. It
        // is null when none matches.
        string name = ShaderEditing.Target(CurrentChoice()?.Name, _lastRecompiled, _host.HasFailed);
        return _host.Presets.FirstOrDefault(
            preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Shows a visual's file in Finder, with it selected.</summary>
    private void ShowShaderFile(PresetSource? source)
    {
        if (ShaderEditing.FileOf(source) is not { } file)
        {
            return;
        }
        // Leave fullscreen first so Finder isn't hidden behind the visualizer.
        LeaveFullscreenForDialog();
        try
        {
            // "-R" reveals the file in Finder with it selected, instead of opening it.
            ProcessStartInfo info = new("open");
            info.ArgumentList.Add("-R");
            info.ArgumentList.Add(file);
            // Runs open directly, so ArgumentList passes the path as one argument even if it holds
            // spaces.
            info.UseShellExecute = false;
            // Only the handle is disposed. The call doesn't wait for open to finish.
            Process.Start(info)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            ShowShaderProblem("Couldn't open Finder.", ex);
        }
    }

    /// <summary>Opens the visual's own file in the default text editor, copying a
    /// built-in preset to the user's folder first.</summary>
    private void EditShader(PresetSource? source)
    {
        // Leave fullscreen first so the editor, or any problem shown here, can be seen.
        LeaveFullscreenForDialog();
        string file;
        try
        {
            // For a built-in visual this copies it to the user's Presets folder, so it can throw
            // IO errors. Other exceptions pass through.
            file = ShaderEditing.EditableFile(source, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowShaderProblem("Couldn't copy " + source!.Name + " to your Presets folder.", ex);
            return;
        }
        // Each Open call can block for up to ten seconds, so both run off the UI thread. Failures
        // are posted back because ShowShaderProblem writes to controls.
        _ = Task.Run(() =>
        {
            try
            {
                // First try the file's default app. If open fails, try "-t", which opens the file
                // in the default text editor. An error is shown only when both fail.
                if (Open(file) != 0 && Open("-t", file) != 0)
                {
                    Dispatcher.UIThread.Post(() => ShowShaderProblem(
                        "Couldn't open a text editor.",
                        new Win32Exception("open didn't find an app.")));
                }
            }
            catch (Win32Exception ex)
            {
                Dispatcher.UIThread.Post(() => ShowShaderProblem("Couldn't open a text editor.", ex));
            }
        });
    }

    /// <summary>Runs <c>open</c> with the given arguments and returns its exit code;
    /// -1 if it didn't start or didn't finish within ten seconds.</summary>
    private static int Open(params string[] arguments)
    {
        // Standard error is redirected so open's complaints stay out of the app's console. Open
        // reads it quietly.
        ProcessStartInfo info = new("open") { UseShellExecute = false, RedirectStandardError = true };
        foreach (string argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
        using Process? done = Process.Start(info);
        if (done is null)
        {
            return -1;
        }
        // Read stderr to the end before waiting. If the pipe filled up while no one read it, open
        // would block on writing and WaitForExit would time out. Its text is dropped; only the
        // exit code matters here.
        done.StandardError.ReadToEnd(); // its complaints, read quietly
        // -1 also covers a timeout, so the caller treats a hung open the same as a failed one.
        return done.WaitForExit(10_000) ? done.ExitCode : -1;
    }

    /// <summary>Reads the visual's file again and compiles it.</summary>
    private void RecompileShader(PresetSource? source)
    {
        // This is set before reloading so OnRecompileProblem can tell that a later build message
        // is about this visual.
        _lastRecompiled = source!.Name;
        // Clear any earlier problem so a stale error doesn't sit beside the new attempt.
        VisualizerStatus.Text = string.Empty;
        ToolTip.SetTip(VisualizerStatus, null);
        Toast.Show(this, "Recompiling " + source.Name + "…");
        _host?.ReloadPresets(source.Name);
    }

    /// <summary>Puts a build's own message about the last recompile on screen —
    /// only for that visual.</summary>
    private void OnRecompileProblem(string message)
    {
        // Build messages about other visuals return null here and show no toast. They still reach
        // the status line through ProblemReported.
        if (ShaderEditing.CompileError(message, _lastRecompiled) is { } error)
        {
            Toast.Show(this, _lastRecompiled + " didn't compile. " + error);
        }
    }

    /// <summary>Logs a failure and puts it where the user can read it.</summary>
    private void ShowShaderProblem(string message, Exception ex)
    {
        ErrorLog.Write(message, ex);
        VisualizerStatus.Text = message + " " + ex.Message;
        ToolTip.SetTip(VisualizerStatus, VisualizerStatus.Text);
    }

    /// <summary>The Options menu's AVS submenu.</summary>
    private MenuItem AvsMenu()
    {
        MenuItem avs = new() { Header = "AVS presets" };
        ToolTip.SetTip(avs, "Classic visuals made with AVS (Advanced Visualization Studio), played by Lucent.");
        MenuItem show = new()
        {
            Header = "Show AVS presets",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.AvsVisuals,
        };
        ToolTip.SetTip(show, "List AVS presets in the picker and play them in Auto.");
        show.Click += (_, _) =>
        {
            ShowAvs(!_settings.AvsVisuals);
            Player?.ShowOptionsState();
        };
        avs.Items.Add(show);
        MenuItem modern = new()
        {
            Header = "Modern look",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.ModernAvs,
        };
        ToolTip.SetTip(modern, "Draw AVS presets sharper and smoother, with Lucent's glow. Off shows them as they were first drawn.");
        modern.Click += (_, _) =>
        {
            UseModernAvs(!_settings.ModernAvs);
            Player?.ShowOptionsState();
        };
        avs.Items.Add(modern);
        avs.Items.Add(new Separator());
        avs.Items.Add(MenuItemFor("Import AVS presets…", ImportAvsFiles, "Add .avs preset files you've downloaded."));
        avs.Items.Add(MenuItemFor("Import a folder of presets…", ImportAvsFolder, "Add every preset in a folder, such as a whole pack."));
        avs.Items.Add(new Separator());
        avs.Items.Add(MenuItemFor("Show the AVS folder in Finder", OpenAvsFolder, "Open the folder Lucent keeps these presets in."));
        return avs;
    }

    /// <summary>Shows or hides the AVS presets. The host keeps playing whatever it
    /// had.</summary>
    public void ShowAvs(bool shown)
    {
        // Saved at once so the choice survives a restart. The host isn't told, so whatever is
        // playing keeps playing.
        _settings.AvsVisuals = shown;
        _settings.Save();
        ShowActiveList();
    }

    /// <summary>Whether a visual's library is switched on.</summary>
    private bool IsSwitchedOn(VisualChoice choice)
    {
        if (!_settings.LucentVisuals && choice.IsLucentOriginal)
        {
            return false;
        }
        if (!_settings.MilkDropVisuals && choice.IsMilkDrop)
        {
            return false;
        }
        // AVS presets are hidden only while the AVS setting is off. Everything else that passed
        // the earlier checks is shown.
        return _settings.AvsVisuals || !choice.IsAvs;
    }

    /// <summary>Shows or hides Lucent's own visuals in the picker and in Auto; if
    /// the one playing is hidden, the first one shown takes its place.</summary>
    public void ShowLucentOriginals(bool shown)
    {
        _settings.LucentVisuals = shown;
        _settings.Save();
        ShowActiveList();
        if (_host is null)
        {
            return;
        }
        VisualChoice? playing = CurrentChoice();
        if (playing is not null && !IsSwitchedOn(playing) && _shown.Count > 0)
        {
            // If the playing visual's library is now off, jump to the first visual still listed.
            // Nothing changes if the list is empty.
            _host.PresetIndex = _shown[0].Index;
            ShowPreset();
        }
    }

    /// <summary>Makes AVS presets sharp and glowing, or shows them as they were
    /// first drawn.</summary>
    public void UseModernAvs(bool modern)
    {
        _settings.ModernAvs = modern;
        _settings.Save();
        // A static setting, so it changes how every AVS visual draws, not just the one playing.
        AvsVisual.ModernLook = modern;
    }

    /// <summary>Offers to import .avs files or a whole folder of them into the AVS
    /// preset folder.</summary>
    private void OnImportIntoAvsFolder(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Control anchor)
        {
            return;
        }
        ContextMenu open = new();
        open.Items.Add(MenuItemFor("Import AVS presets…", ImportAvsFiles));
        open.Items.Add(MenuItemFor("Import a folder of presets…", ImportAvsFolder));
        open.Open(anchor);
    }

    /// <summary>Imports the chosen .avs files into the AVS preset folder.</summary>
    private async void ImportAvsFiles()
    {
        // File dialogs can't sit over a fullscreen window, so leave fullscreen first.
        LeaveFullscreenForDialog();
        FilePickerFileType avsFiles = new("AVS presets")
        {
            Patterns = new[] { "*.avs" },
        };
        IReadOnlyList<IStorageFile> picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import AVS presets",
            AllowMultiple = true,
            FileTypeFilter = new[] { avsFiles },
        });
        // Picked items with no local path are dropped. If nothing remains, nothing is imported and
        // nothing is shown.
        List<string> paths = picked
            .Select(file => file.TryGetLocalPath())
            .OfType<string>()
            .ToList();
        if (paths.Count > 0)
        {
            ShowImport(AvsImport.ImportFiles(paths, new MetalShaderFiles(null, null, null).AvsFolder));
        }
    }

    /// <summary>Imports every preset in a chosen folder — a whole pack at once.</summary>
    private async void ImportAvsFolder()
    {
        LeaveFullscreenForDialog();
        IReadOnlyList<IStorageFolder> picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Import a folder of AVS presets",
            AllowMultiple = false,
        });
        // Cancelling gives an empty list. A folder with no local path is also ignored.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } folder)
        {
            return;
        }
        try
        {
            // Only reading failures are caught here. ImportFolder reports individual bad files
            // through the result's Skipped list instead.
            ShowImport(AvsImport.ImportFolder(folder, new MetalShaderFiles(null, null, null).AvsFolder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus("Couldn't read that folder: " + ex.Message);
        }
    }

    /// <summary>Tells what the import did: how many presets arrived and how many
    /// files were left out; why each was left out goes to the error log.</summary>
    private void ShowImport(AvsImportResult result)
    {
        // For example, 0 gives "No AVS presets were found there." and 4 gives "Added 4 AVS
        // presets."
        string message = result.Added switch
        {
            0 => "No AVS presets were found there.",
            1 => "Added 1 AVS preset.",
            _ => $"Added {result.Added} AVS presets.",
        };
        foreach ((string name, string reason) in result.Skipped)
        {
            ErrorLog.Write($"AVS preset {name} wasn't imported", reason);
        }
        if (result.Skipped.Count > 0)
        {
            int count = result.Skipped.Count;
            // For example, 1 skip gives " 1 file wasn't a preset and was left out." and 3 give " 3
            // files weren't presets and were left out."
            message += $" {count} file{(count == 1 ? " wasn't a preset and was" : "s weren't presets and were")} left out.";
        }
        if (result.Added > 0)
        {
            // Reload only when something arrived, naming the first new preset.
            _host?.ReloadPresets(result.First);
        }
        ShowStatus(message);
    }

    /// <summary>Options ▸ AVS presets ▸ Show the AVS folder in Finder: opens the
    /// AVS preset folder, creating it first if need be.</summary>
    private static void OpenAvsFolder()
    {
        string folder = new MetalShaderFiles(null, null, null).AvsFolder;
        try
        {
            // Does nothing if the folder already exists. This way a first visit still opens a
            // folder.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("open") { ArgumentList = { folder }, UseShellExecute = false });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Failures are only logged. This static method has no window to show a status in.
            ErrorLog.Write("AVS folder", ex);
        }
    }

    public VisualizerWindow()
    {
        InitializeComponent();
        // The window's controls are built in code (BuildLayout); the markup holds the tag list's
        // resources.
        BuildLayout();
        Chrome.UseLucentFrame(this);
        PlacementName = "Visuals";
        // The window covers the screen only while this returns true.
        FullScreen.CoverScreenWhile(this, () => _isFullscreen);

        PresetList.ItemsSource = _rows;
        PresetList.ContainerPrepared += OnPresetRowPrepared;
        PresetList.SelectionChanged += OnPresetListSelectionChanged;
        // The ListBox marks pointer releases handled itself, so handledEventsToo is needed for
        // clicks on rows to reach this handler.
        PresetList.AddHandler(InputElement.PointerReleasedEvent, OnPresetListClick,
            RoutingStrategies.Bubble, handledEventsToo: true);
        PresetList.ContextRequested += OnPresetListMenu;
        // Tunnel, so the search handler sees keys before the TextBox consumes them.
        SearchBox.AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Tunnel);
        AutoCycleButton.AddHandler(InputElement.PointerReleasedEvent, OnAutoCycleRightClick,
            RoutingStrategies.Bubble, handledEventsToo: true);
        // Tunnel at the window, so shortcuts work even while a child control has focus.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        // Fullscreen and the exit button track window state, so every state change is forwarded.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                OnWindowStateChanged();
            }
        };
    }

    /// <summary>Whether the visualizer is the whole screen.</summary>
    public bool IsFullscreen => _isFullscreen;

    /// <summary>Adopts a loaded host and settings (from <see cref="MainWindow"/>).</summary>
    public void Attach(VisualizerHost host, AppSettings settings)
    {
        _host = host;
        _settings = settings;
        // A copy with case-insensitive matching, so collapsing a family in the list doesn't edit
        // the settings' list directly.
        _collapsedFamilies = new HashSet<string>(settings.CollapsedVisualFamilies,
            StringComparer.OrdinalIgnoreCase);
        // Each load replaces the names and rebuilds the picker's choices from them.
        host.PresetsLoaded += (_, names) =>
        {
            _presetNames = names;
            BuildChoices();
        };
        // Every host problem goes to the status line. It only becomes a toast when it is about the
        // last recompile.
        host.ProblemReported += (_, message) =>
        {
            VisualizerStatus.Text = message;
            ToolTip.SetTip(VisualizerStatus, message);
            OnRecompileProblem(message);
        };
        host.DoubleClicked += (_, _) => OnVisualsDoubleClicked();
        host.RightClicked += (_, _) => ShowVisualsMenu();
        host.PresetChanged += (_, _) => ShowPreset();
        // For example, "60 fps · 1920 × 1080 · HDR". The rate is rounded to a whole number.
        host.FrameRateMeasured += (_, stats) => FrameRateText.Text =
            $"{stats.FramesPerSecond:0} fps · {stats.Width} × {stats.Height}"
            + (stats.Hdr ? " · HDR" : string.Empty);
        VisualizerFrame.Child = host;
        UpdateAutoCycleButton();
        UpdatePreviousButton();
        UpdateGroupFamiliesButton();
        SortLabel.Text = VisualSorts.Label(settings.VisualSort);
    }

    /// <summary>Shows or hides the frame-rate indicator.</summary>
    public void ShowFrameRate(bool show)
    {
        FrameRateText.IsVisible = show;
    }

    /// <summary>Shows the window, owned by its owner, or else by the main window
    /// while that one is visible.</summary>
    private void ShowWindow()
    {
        // Prefer an explicit owner. Otherwise the main window owns this one, but only while it is
        // visible.
        if (Owner is Window owner)
        {
            Show(owner);
        }
        else if (Player is { IsVisible: true } player)
        {
            Show(player);
        }
        else
        {
            Show();
        }
    }

    /// <summary>The Next button goes forward one visual.</summary>
    private void OnNextPreset(object? sender, RoutedEventArgs e) => ChangePreset(1);

    /// <summary>Asks the shell to start playback back where the visuals are.</summary>
    public event EventHandler? PlayHereRequested;

    /// <summary>Shows, or hides, the bar naming what the machine shows instead.</summary>
    public void ShowElsewhere(string? note, bool canPlayHere)
    {
        _elsewhere = note;
        ElsewhereText.Text = note ?? string.Empty;
        // The button can be hidden while the note still shows, when playback can't move here.
        PlayHereButton.IsVisible = canPlayHere;
        UpdateElsewhereBar();
    }

    /// <summary>The bar shows only while there's something to tell — and never over
    /// the whole screen.</summary>
    private void UpdateElsewhereBar()
    {
        // The banner needs a note and a non-fullscreen window. Clearing the note with null hides
        // it.
        ElsewhereBar.IsVisible = _elsewhere is not null && !_isFullscreen;
    }

    private void OnPlayHere(object? sender, RoutedEventArgs e) =>
        PlayHereRequested?.Invoke(this, EventArgs.Empty);

    private void OnPreviousPreset(object? sender, RoutedEventArgs e) => PreviousPreset();

    /// <summary>Goes back to the previous visual.</summary>
    public void PreviousPreset() => PreviousPreset(_settings.PreviousVisual);
}
