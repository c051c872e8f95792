/*
 * Drives one dialog in two modes: save mode asks for a folder, name and format for one edited
 * sound, and converter mode sets format options and an ordered list of processing steps for many
 * files. Both static Prepare methods build the window through the private constructor, fill the
 * mode's own controls, then call ShowChoices, which repaints every radio button and format panel
 * from the cloned ExportOptions. Radio clicks write into those options and repaint, while the step
 * menu appends to a cloned step list and ShowSteps rebuilds its rows. The primary button either
 * saves or copies options and steps back into AppSettings before converting, and a live
 * CancellationTokenSource marks a running conversion that Stop and Close both cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Lucent.Editor.Dsp;
using Lucent.Export;
using Lucent.Settings;
using Avalonia.Platform.Storage;
using Lucent.Mac.Export;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>
/// One window for two jobs: saving an edited sound in another format with its own volume level,
/// and converting ready-made files, where the batch tools become a list of steps.
/// </summary>
public partial class ExportWindow : Window
{
    /// <summary>
    /// Fixed at construction; picks the save path in OnPrimary and which target controls are shown.
    /// </summary>
    readonly bool _saveMode;
    /// <summary>
    /// A private copy the radio buttons edit, so the caller's options change only when copied back
    /// in OnPrimary.
    /// </summary>
    readonly ExportOptions _options;
    readonly IReadOnlyList<string> _files;
    readonly AppSettings? _settings;
    /// <summary>
    /// Working copy of the converter steps, edited by the add and remove buttons before Convert
    /// copies it back into the settings.
    /// </summary>
    readonly List<ProcessingStep> _steps;
    /// <summary>
    /// Only used in save mode; starts as the source file's folder and changes through the folder
    /// picker.
    /// </summary>
    string _saveFolder = string.Empty;
    /// <summary>
    /// Non-null exactly while a conversion runs; Stop and window closing both cancel through it.
    /// </summary>
    CancellationTokenSource? _running;
    /// <summary>
    /// Set when the user closes during a conversion, so the window can close once the run has
    /// stopped.
    /// </summary>
    bool _closeWhenDone;
    bool _finished;
    /// <summary>
    /// The folder the Show Folder button opens; while null that button does nothing.
    /// </summary>
    string? _resultFolder;

    /// <summary>The default constructor, so Avalonia's XAML tooling can build a preview of the window.</summary>
    public ExportWindow() : this(false, new ExportOptions(), Array.Empty<string>(), null) { }

    /// <summary>
    /// Named controls exist only after InitializeComponent, so it must run before any of them are
    /// touched.
    /// </summary>
    ExportWindow(bool saveMode, ExportOptions options, IReadOnlyList<string> files, AppSettings? settings)
    {
        InitializeComponent();
        Progress.Theme = CreateProgressBarTheme();
        Chrome.UseLucentFrame(this);
        _saveMode = saveMode;
        // Cloning keeps radio changes here from leaking into the caller's or the settings'
        // options.
        _options = options.Clone();
        _files = files;
        _settings = settings;
        SaveTarget.IsVisible = saveMode;
        ConvertTarget.IsVisible = !saveMode;
        StepsArea.IsVisible = !saveMode;
        // Each step is cloned so removing or adding rows leaves the stored settings alone until
        // Convert is pressed; with no settings the list starts empty.
        _steps = settings?.ConvertSteps.Select(step => step.Clone()).ToList() ?? new List<ProcessingStep>();
        ShowSteps();
        // Lets a close during a conversion be turned into a cancel first.
        Closing += OnClosing;
    }

    /// <summary>True while files are being converted, so the main window knows not to shut down.</summary>
    public bool IsRunning => _running != null;

    /// <summary>The folder and format chosen in save mode, null if the save was cancelled.</summary>
    public (string Path, ExportOptions Options)? SaveChoice { get; private set; }

    /// <summary>Asks how a changed sound should be saved. This lets the caller build the editor snapshot once, then reuse it when Save is clicked.</summary>
    public static async Task<(string Path, ExportOptions Options)?> ShowSaveDialogAsync(Window? owner, string sourcePath, ExportOptions initial, string? note = null)
    {
        // Building is kept apart from showing so the window can be prepared without being
        // displayed.
        ExportWindow window = PrepareSaveDialog(sourcePath, initial, note);
        // With no owner the window is shown on its own, and the choice comes back once it
        // has closed.
        await window.ShowAndWaitAsync(owner);
        // Read after the window has closed, so it holds whatever the save path left there.
        return window.SaveChoice;
    }

    internal static ExportWindow PrepareSaveDialog(string sourcePath, ExportOptions initial, string? note)
    {
        var window = new ExportWindow(true, initial, new[] { sourcePath }, null)
        {
            Title = "Save as new version - Lucent",
        };
        window.Heading.Text = "SAVE AS NEW VERSION";
        window.PrimaryText.Text = "Save";
        // Defaults to the source's own folder, using the full path so a relative name still gives
        // a folder; if GetDirectoryName returns null, the current directory is used instead.
        window._saveFolder = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? Environment.CurrentDirectory;
        window.SaveFolderText.Text = window._saveFolder;
        ToolTip.SetTip(window.SaveFolderText, window._saveFolder);
        // For example "Song.wav" gives "Song (edited)"; the extension follows the chosen format.
        window.NameInput.Text = Path.GetFileNameWithoutExtension(sourcePath) + " (edited)";
        // AIFF is offered only when the sound already started in AIFF.
        window.AiffChoice.IsVisible = initial.Format == ExportFormat.Aiff;
        if (note != null)
        {
            window.NoteText.Text = note;
            window.NoteText.IsVisible = true;
        }
        window.ShowChoices();
        return window;
    }

    /// <summary>Opens the batch converter. Returns the window so the caller can see that the sounds must stay loaded while it is open.</summary>
    public static ExportWindow ShowConverter(Window owner, IReadOnlyList<string> files, AppSettings settings)
    {
        ExportWindow window = PrepareConverter(files, settings);
        window.Show(owner);
        return window;
    }

    internal static ExportWindow PrepareConverter(IReadOnlyList<string> files, AppSettings settings)
    {
        // The converter never opens on AIFF: a saved AIFF choice is replaced by fresh default
        // options.
        ExportOptions options = settings.ConvertOptions.Format == ExportFormat.Aiff ? new ExportOptions() : settings.ConvertOptions;
        var window = new ExportWindow(false, options, files, settings) { Title = "Convert - Lucent" };
        window.Heading.Text = files.Count == 1 ? "CONVERT A SOUND" : $"CONVERT {files.Count} SOUNDS";
        window.PrimaryText.Text = "Convert";
        var names = files.Take(4).Select(Path.GetFileName).ToList();
        // Lists at most four names; with six files it shows four names, then "and 2 more".
        window.FilesSummary.Text = files.Count <= 4 ? string.Join("\n", names) : string.Join("\n", names) + $"\nand {files.Count - 4} more";
        window.ShowChoices();
        return window;
    }

    void ShowChoices()
    {
        // Each radio's Tag is matched against the option's ToString, so tags must spell the enum
        // names or numbers exactly; a group not listed keeps its state.
        foreach (var item in OptionsArea.GetLogicalDescendants().OfType<RadioButton>())
        {
            var tag = item.Tag as string;
            item.IsChecked = item.GroupName switch
            {
                "Format" => tag == _options.Format.ToString(),
                "Mp3Quality" => tag == _options.Mp3Quality.ToString(),
                "FlacBits" => tag == _options.FlacBitDepth.ToString(),
                "FlacCompression" => tag == _options.FlacCompression.ToString(),
                "WavDepth" => tag == _options.WavDepth.ToString(),
                "SampleRate" => tag == _options.SampleRate.ToString(),
                "Channels" => tag == (_options.Mono ? "Mono" : "Keep"),
                _ => item.IsChecked,
            };
        }
        // Having no output folder means writing beside the originals, so the two radios and the
        // folder row all follow that one null check.
        NextToOriginals.IsChecked = _options.OutputFolder is null;
        InChosenFolder.IsChecked = _options.OutputFolder is not null;
        OutputFolderRow.IsVisible = _options.OutputFolder is not null;
        OutputFolderText.Text = _options.OutputFolder ?? string.Empty;
        ToolTip.SetTip(OutputFolderText, _options.OutputFolder);
        Mp3Panel.IsVisible = _options.Format == ExportFormat.Mp3;
        FlacPanel.IsVisible = _options.Format == ExportFormat.Flac;
        // WAV and AIFF share the PCM depth panel, with the float choice hidden for AIFF.
        WavPanel.IsVisible = _options.Format is ExportFormat.Wav or ExportFormat.Aiff;
        FloatChoice.IsVisible = _options.Format != ExportFormat.Aiff;
        ExtensionText.Text = _options.Extension;
        // The hint is chosen by the current MP3 quality, and a note is added when the LAME encoder
        // is not found.
        string hint = Mp3Hints[_options.Mp3Quality];
        if (!Mp3Writer.IsLameAvailable)
            hint += " The LAME encoder is missing from Lucent, so MP3 files can't be made. Reinstalling Lucent puts it back.";
        Mp3Hint.Text = hint;
    }

    void OnOptionChosen(object? sender, RoutedEventArgs e)
    {
        // Only tagged radio buttons carry a value; anything else is ignored.
        if (sender is not RadioButton button || button.Tag is not string tag)
            return;
        switch (button.GroupName)
        {
            case "Format":
                // Enum.Parse throws if a tag does not name a member, so tags and enum names must
                // stay in step.
                _options.Format = Enum.Parse<ExportFormat>(tag);
                if (_options.Format == ExportFormat.Aiff && _options.WavDepth == PcmDepth.Float32)
                    _options.WavDepth = PcmDepth.Int24; // AIFF has no 32-bit float form
                break;
            case "Mp3Quality": _options.Mp3Quality = Enum.Parse<Mp3Quality>(tag); break;
            case "FlacBits": _options.FlacBitDepth = int.Parse(tag); break;
            case "FlacCompression": _options.FlacCompression = Enum.Parse<FlacCompression>(tag); break;
            case "WavDepth": _options.WavDepth = Enum.Parse<PcmDepth>(tag); break;
            case "SampleRate": _options.SampleRate = Enum.Parse<SampleRateChoice>(tag); break;
            case "Channels": _options.Mono = tag == "Mono"; break;
        }
        // Repainting here updates the checks and shows the panel for the new format.
        ShowChoices();
    }

    async void OnOutputChoice(object? sender, RoutedEventArgs e)
    {
        // Choosing the chosen-folder radio with a folder already set keeps it; with none set it
        // opens the picker, and a cancel leaves it null so ShowChoices puts the check back on
        // NextToOriginals.
        if (ReferenceEquals(sender, NextToOriginals))
            _options.OutputFolder = null;
        else if (_options.OutputFolder is null && !await ChooseOutputFolderAsync())
            _options.OutputFolder = null; // they cancelled the picker
        ShowChoices();
    }

    async void OnChooseOutputFolder(object? sender, RoutedEventArgs e)
    {
        await ChooseOutputFolderAsync();
        // Repaints so the folder row shows the newly picked path.
        ShowChoices();
    }

    /// <summary>Asks for the output folder, showing the one in use. Returns false if it was cancelled.</summary>
    async Task<bool> ChooseOutputFolderAsync()
    {
        // Only a folder that still exists is offered as the picker's starting place.
        IStorageFolder? current = _options.OutputFolder != null && Directory.Exists(_options.OutputFolder)
            ? await StorageProvider.TryGetFolderFromPathAsync(_options.OutputFolder) : null;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose where the converted files go", SuggestedStartLocation = current });
        // An empty result means the picker was cancelled; a folder with no local path is treated
        // the same, because the exporter needs a file system path.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not string folder)
            return false;
        _options.OutputFolder = folder;
        return true;
    }

    async void OnChooseSaveFolder(object? sender, RoutedEventArgs e)
    {
        // Save mode always starts the picker in the current save folder.
        IStorageFolder? current = await StorageProvider.TryGetFolderFromPathAsync(_saveFolder);
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose where to save the new version", SuggestedStartLocation = current });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not string folder)
            return;
        _saveFolder = folder;
        SaveFolderText.Text = folder;
        ToolTip.SetTip(SaveFolderText, folder);
    }

    void ShowSteps()
    {
        // Rows are rebuilt from scratch each time, so numbers stay 1, 2, 3 after a removal.
        StepsList.Children.Clear();
        for (int index = 0; index < _steps.Count; index++)
        {
            var step = _steps[index];
            var row = new DockPanel { Margin = new Thickness(2, 2, 0, 2) };
            // Uses the PillButton theme if the resources have it, otherwise the default button
            // look.
            var remove = new Button { Theme = this.TryFindResource("PillButton", ActualThemeVariant, out var theme) ? theme as ControlTheme : null, Content = "REMOVE" };
            ToolTip.SetTip(remove, "Take this step out");
            DockPanel.SetDock(remove, Dock.Right);
            // The handler captures the step object rather than its index, so removing it still
            // hits the right entry after the list shifts.
            remove.Click += (_, _) => { _steps.Remove(step); ShowSteps(); };
            row.Children.Add(remove);
            var label = new TextBlock { Text = $"{index + 1}.  {step.Description}", FontSize = 13, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            row.Children.Add(label);
            StepsList.Children.Add(row);
        }
        StepsHint.Text = _steps.Count == 0
            ? "Nothing: the sounds are only converted. Add steps to clean up or level a whole album at once."
            : "Done in this order, to every sound, before it's saved in the new format.";
    }

    void OnAddStep(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Every menu entry builds its step through CreateStep, with the kind and one optional
        // number.
        ProcessingStep Step(ProcessingKind kind, double? level) => CreateStep(kind, level);
        MenuItem Group(string label, string? tip)
        {
            var group = new MenuItem { Header = label };
            if (tip != null) ToolTip.SetTip(group, tip);
            menu.Items.Add(group);
            return group;
        }
        void Item(ItemsControl group, string label, Func<ProcessingStep> make, string? tip = null)
        {
            var item = new MenuItem { Header = label };
            if (tip != null) ToolTip.SetTip(item, tip);
            // A new step is made on each click, so picking the same entry twice adds two separate
            // steps.
            item.Click += (_, _) => { _steps.Add(make()); ShowSteps(); };
            group.Items.Add(item);
        }

        var peak = Group("Normalize peaks to", null);
        // With "0.0#" each value keeps one or two decimals, so -1 shows as "-1.0 dB", then the
        // hyphen becomes a typographic minus: "−1.0 dB".
        foreach (double db in new[] { -0.1, -1, -3 })
            Item(peak, $"{db:0.0#} dB".Replace("-", "−"), () => Step(ProcessingKind.NormalizePeak, db));
        var loud = Group("Normalize loudness to", "Measured the way streaming services do (ITU BS.1770); peaks are kept below −1 dB");
        Item(loud, "−14 LUFS  (Spotify, YouTube)", () => Step(ProcessingKind.NormalizeLoudness, -14));
        Item(loud, "−16 LUFS  (Apple Music, podcasts)", () => Step(ProcessingKind.NormalizeLoudness, -16));
        Item(loud, "−23 LUFS  (TV and radio)", () => Step(ProcessingKind.NormalizeLoudness, -23));
        var limit = Group("Limit peaks to", "A true-peak limiter: nothing goes over, even after converting to MP3");
        Item(limit, "−1 dBTP  (recommended)", () => Step(ProcessingKind.Limit, -1));
        Item(limit, "−0.3 dBTP", () => Step(ProcessingKind.Limit, -0.3));
        var volume = Group("Volume", null);
        foreach (int db in new[] { 6, 3, -3, -6 })
            Item(volume, $"{db:+0;−0} dB", () => Step(ProcessingKind.Volume, db));
        menu.Items.Add(new Separator());
        Item(menu, "Equalizer, as set up in the editor",
             () =>
             {
                 var step = Step(ProcessingKind.Equalizer, null);
                 // Editor settings are read when the item is clicked and the bands cloned, so
                 // later editor changes don't alter a step already in the list.
                 step.Bands = EqBand.CloneAll(EditorSettings.Load().EqBands);
                 return step;
             },
             "Uses the bands from the editor's EQ card as they were last left");
        Item(menu, "Compressor, as set up in the editor",
             () =>
             {
                 var step = Step(ProcessingKind.Compress, null);
                 // Same as the equalizer: a snapshot of the compressor settings at the moment of
                 // the click.
                 step.Compressor = EditorSettings.Load().Compressor.Clone();
                 return step;
             },
             "Uses the settings from the editor's Dynamics card as they were last left");
        menu.Items.Add(new Separator());
        var hum = Group("Remove hum", null);
        // This entry passes 0 instead of a frequency, unlike the fixed 50 and 60 Hz entries below.
        Item(hum, "Find 50 or 60 Hz", () => Step(ProcessingKind.RemoveHum, 0));
        Item(hum, "50 Hz  (Europe, Asia, Africa)", () => Step(ProcessingKind.RemoveHum, 50));
        Item(hum, "60 Hz  (the Americas)", () => Step(ProcessingKind.RemoveHum, 60));
        Item(menu, "Remove clicks", () => Step(ProcessingKind.RemoveClicks, null), "Vinyl crackle and digital clicks, at a medium sensitivity");
        Item(menu, "Remove DC offset", () => Step(ProcessingKind.RemoveDcOffset, null));
        Item(menu, "Trim silence from the start and end", () => Step(ProcessingKind.TrimSilence, null), "Anything quieter than −60 dB");
        menu.Items.Add(new Separator());
        var fadeIn = Group("Fade in over", null);
        foreach (int seconds in new[] { 1, 2, 5 })
            Item(fadeIn, $"{seconds} s", () => Step(ProcessingKind.FadeIn, seconds));
        var fadeOut = Group("Fade out over", null);
        foreach (int seconds in new[] { 2, 3, 5, 10 })
            Item(fadeOut, $"{seconds} s", () => Step(ProcessingKind.FadeOut, seconds));
        // Opened against the Add button so the bottom-left placement lines up under it.
        menu.Open(AddStepButton);
    }

    /// <summary>
    /// An async void handler, so the catch below keeps any failure from escaping into the UI thread
    /// and shows it in the progress text.
    /// </summary>
    async void OnPrimary(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Once results show, Done closes in either mode.
            if (_saveMode || _finished)
                await SaveEditedFileAsync();
            else
            {
                // Converter windows come from PrepareConverter, which always passes settings;
                // options and steps are stored before converting, so the choices are kept even if
                // the run fails.
                _settings!.ConvertOptions = _options.Clone();
                _settings.ConvertSteps = _steps.Select(step => step.Clone()).ToList();
                await ConvertAsync();
            }
        }
        catch (Exception exception)
        {
            ProgressText.Text = $"Hmm, that didn't go: {exception.Message}";
        }
    }

    void OnSecondary(object? sender, RoutedEventArgs e)
    {
        // During a run the secondary button means Stop; it is disabled after one press so the
        // cancel is requested once.
        if (_running != null)
        {
            _running.Cancel();
            SecondaryButton.IsEnabled = false;
            ProgressText.Text = "Stopping…";
        }
        else
            Close();
    }

    void OnCloseButton(object? sender, RoutedEventArgs e) => Close();

    void OnShowFolder(object? sender, RoutedEventArgs e)
    {
        // Nothing to reveal until a run or save has set a result folder.
        if (_resultFolder == null)
            return;
        try 
        {
            // Avalonia does not navigate the file system; an external command is the convenient way to reveal a Mac folder.
            var processStartInfo = new System.Diagnostics.ProcessStartInfo("open")
            {
                UseShellExecute = false
            };
            // Passing the path through ArgumentList keeps a folder name with spaces as one
            // argument.
            processStartInfo.ArgumentList.Add(_resultFolder);
            // The launched process is not waited on; only its handle is released.
            System.Diagnostics.Process.Start(processStartInfo)?.Dispose();
        }
        catch (Exception) { /* Opening a folder is a convenience; a failure should not affect the finished files. */ }
    }

    void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing mid-run is refused once and turned into a cancel, with _closeWhenDone recording
        // that the window should close afterwards.
        if (_running != null)
        {
            e.Cancel = true;
            _closeWhenDone = true; // close only after the lower-level writer has stopped
            _running.Cancel();
        }
    }
}
