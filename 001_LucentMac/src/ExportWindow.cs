/*
 * A window for exporting a sound, run either as a save dialog or as a converter. In save mode the
 * typed name is checked and returned with a copy of the options to the caller. In convert mode the
 * settings are stored, a job list is planned, and the conversion runs while the form is locked and
 * a slim progress strip reports a fraction from 0 to 1. During a conversion the secondary button
 * becomes Stop, backed by a cancellation source that exists only while the run lasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Lucent.Export;

namespace Lucent.Mac;

/// <summary>
/// Export this sound: save it under a new name, or convert it into other file types - with a few
/// quick conversions, then an optional chain of effects.
/// </summary>
public partial class ExportWindow : Window
{
    /// <summary>
    /// The 0 to 1 range matches the fractions reported during conversion, which the status text
    /// multiplies by 100 to show a percentage.
    /// </summary>
    static ControlTheme CreateProgressBarTheme() => new(typeof(ProgressBar))
    {
        Setters =
        {
            new Setter(HeightProperty, 4.0),
            new Setter(MinHeightProperty, 0.0),
            new Setter(RangeBase.MinimumProperty, 0.0),
            new Setter(RangeBase.MaximumProperty, 1.0),
            new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildProgressBarTemplate))
        }
    };

    /// <summary>The strip's track, with the part named PART_Indicator that ProgressBar sizes to the value on top of it.</summary>
    static Control BuildProgressBarTemplate(TemplatedControl bar, INameScope scope) =>
        EditorWindow.ProgressStrip(scope, "AccentBrush");

    async Task ConvertAsync()
    {
        // With no settings object these assignments and the save are skipped. Copies are stored,
        // so later edits in the window do not change the saved settings.
        _settings?.ConvertOptions = _options.Clone();
        _settings?.ConvertSteps = _steps.Select(step => step.Clone()).ToList();
        _settings?.Save();

        var jobs = await PlanJobsAsync();
        // A null plan ends the run here, before any control is locked or hidden.
        if (jobs is null)
        {
            return;
        }

        _running = new CancellationTokenSource();
        OptionsArea.IsEnabled = false;
        PrimaryButton.IsEnabled = false;
        SecondaryButton.Content = "Stop";
        ProgressArea.IsVisible = true;
        ProgressText.Text = jobs.Count == 1
            ? $"Converting {Path.GetFileName(jobs[0].Source)}…"
            : $"Converting {jobs.Count} sounds…";

        // Progress<T> runs this callback on the context it was created on, so it can touch
        // controls. Once Stop is requested, or the source is cleared, only the bar moves and the
        // text stays as it is.
        var progress = new Progress<double>(value =>
        {
            Progress.Value = value;
            if (_running is { IsCancellationRequested: false })
            {
                ProgressText.Text = $"Converting… {value * 100:0}%";
            }
        });

        IReadOnlyList<ConvertResult> results;
        try
        {
            // The converter gets its own copies of the options and steps, so the form cannot
            // change them mid-run.
            results = await FileConverter.ConvertAsync(jobs, _options.Clone(), progress, _running.Token, _steps.Select(step => step.Clone()).ToList());
        }
        finally
        {
            _running.Dispose();
            _running = null;
        }

        ShowResults(results);
        if (_closeWhenDone)
        {
            Close();
        }
    }

    async void ChooseSaveFolder()
    {
        var storage = StorageProvider;
        var options = new FolderPickerOpenOptions { Title = "Choose where to save" };
        // The picker opens at the current folder only when that folder still exists on disk.
        options.SuggestedStartLocation = Directory.Exists(_saveFolder)
            ? await StorageProvider.TryGetFolderFromPathAsync(_saveFolder)
            : null;

        var folders = await storage.OpenFolderPickerAsync(options);
        // A dismissed picker returns no folders, and a folder without a local path is ignored, so
        // the old folder is kept in both cases.
        if (folders.Count > 0)
        {
            var path = folders[0].TryGetLocalPath();
            if (path is not null)
            {
                _saveFolder = path;
                SaveFolderText.Text = _saveFolder;
                ToolTip.SetTip(SaveFolderText, _saveFolder);
            }
        }
    }

    async Task SaveEditedFileAsync()
    {
        // After a finished conversion the same button only closes the window.
        if (_finished)
        {
            Close();
            return;
        }

        if (_saveMode)
        {
            var name = (NameInput.Text ?? string.Empty).Trim();
            if (name.Length == 0 || name.IndexOfAny(InvalidNameCharacters) >= 0)
            {
                await MessageWindow.ShowAsync(this,
                    "Please type a name for the new file, without any of these: \\ / : * ? \" < > |",
                    "Save as new version", MessageButtons.Ok);
                NameInput.Focus();
                return;
            }

            // The name and the extension are joined without a separator. Close(true) is what lets
            // ShowSaveDialogAsync return this choice.
            SaveChoice = (Path.Combine(_saveFolder, name + _options.Extension), _options.Clone());
            Close(true);
        }
        else
        {
            await ConvertAsync();
        }
    }

    /// <summary>
    /// Asks for a name and folder to save the sound under; nothing when the dialog is dismissed.
    /// </summary>
    public static async Task<(string, ExportOptions)?> ShowSaveDialogAsync(string sourcePath, ExportOptions initial, string? note, Window owner)
    {
        var window = PrepareSaveDialog(sourcePath, initial, note);
        window.Opened += (_, _) =>
        {
            window.NameInput.Focus();
            window.NameInput.SelectAll();
        };

        // Dismissing the dialog without confirming gives false, so the caller receives null.
        return await window.ShowDialog<bool>(owner) ? window.SaveChoice : null;
    }
}
