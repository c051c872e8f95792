using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Lucent.Export;
using Lucent.Mac.Editor;

namespace Lucent.Mac;

public partial class ExportWindow : Window
{
    private static readonly Dictionary<Mp3Quality, string> Mp3Hints = new()
    {
        [Mp3Quality.Cbr128] = "128 kbps: small files, fine for speech and casual listening.",
        [Mp3Quality.Cbr192] = "192 kbps: good quality at a modest size.",
        [Mp3Quality.Cbr256] = "256 kbps: very good quality.",
        [Mp3Quality.Cbr320] = "320 kbps: the best quality MP3 can do at a constant bitrate.",
        [Mp3Quality.VbrV2] = "Variable bitrate, about 190 kbps on average: sounds as good as 256 to most ears, in smaller files.",
        [Mp3Quality.VbrV0] = "Variable bitrate, about 245 kbps on average: LAME's best quality, usually smaller than 320.",
    };

    private static readonly char[] InvalidNameCharacters = ['\\', '/', ':', '*', '?', '"', '<', '>', '|', '\0'];

    /// <summary>A new step of this kind, with the given value if there is one.</summary>
    internal static ProcessingStep CreateStep(ProcessingKind kind, double? value = null)
    {
        var step = ProcessingStep.Create(kind);
        if (value is { } given)
            step.Value = given;
        return step;
    }

    /// <summary>Show how far the conversion has got.</summary>
    private void ReportProgress(double value)
    {
        Progress.Value = value;
        if (_running is { IsCancellationRequested: false })
            ProgressText.Text = $"Converting… {value * 100:0}%";
    }

    /// <summary>
    /// Work out where each sound converts to. Where a new name would clash with a file that
    /// already exists, ask once: replace them, keep both (the new ones get numbered names),
    /// or don't convert. Returns null when the user cancels.
    /// </summary>
    private async Task<List<ConvertJob>?> PlanJobsAsync()
    {
        // Destinations line up with _files by index; the planning loop below reads destinations[i]
        // for _files[i].
        var destinations = _files.Select(file => FileConverter.DestinationFor(file, _options)).ToList();
        // Case is ignored when counting clashes, so two sounds aiming at "a.mp3" and "A.MP3" count
        // as one existing file in the question.
        var collisions = destinations.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var replaceAll = false;
        if (collisions.Count > 0)
        {
            var first = Path.GetFileName(collisions[0]);
            var lead = collisions.Count == 1
                ? $"\"{first}\" already exists."
                : $"{collisions.Count} of the new files already exist, like \"{first}\".";
            var result = await MessageWindow.ShowAsync(this,
                $"{lead}\n\n" +
                $"Yes: replace {(collisions.Count == 1 ? "it" : "them")}.\n" +
                $"No: keep both (the new {(collisions.Count == 1 ? "file gets" : "files get")} a number, like \"Sound (2)\").\n" +
                "Cancel: don't convert.",
                "Convert", MessageButtons.YesNoCancel, MessageResult.No);
            // Closing the message without choosing counts as Cancel, so nothing is converted.
            if (result is MessageResult.None or MessageResult.Cancel)
                return null;
            replaceAll = result == MessageResult.Yes;
        }

        // Any number of sounds can share one destination (several selected files converting
        // into one file, say): the second asking for it just gets a numbered name too.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var jobs = new List<ConvertJob>();
        for (var i = 0; i < _files.Count; i++)
        {
            var destination = destinations[i];
            var replace = File.Exists(destination);
            // A destination already claimed earlier in this plan is renamed even when replacing
            // was chosen, so two jobs never write one file.
            if (planned.Contains(destination) || (replace && !replaceAll))
            {
                destination = FileConverter.NumberedName(destination, planned);
                // A numbered name is meant to be new, so the job doesn't mark it as replacing
                // anything.
                replace = false;
            }
            // Adding after any renaming lets NumberedName skip names earlier jobs already took.
            planned.Add(destination);
            jobs.Add(new ConvertJob(_files[i], destination, replace));
        }
        return jobs;
    }

    /// <summary>Show how the conversion went and offer to open the folder of the result.</summary>
    private void ShowResults(IReadOnlyList<ConvertResult> results)
    {
        _finished = true;
        Progress.Value = 1;
        var done = results.Where(r => r.Succeeded).ToList();
        // Only files actually overwritten and written successfully are reported as replaced.
        AudioTools.NotifyFilesReplaced(done.Where(r => r.Job.ReplaceExisting).Select(r => r.Job.Destination).ToList());
        // Stopped sounds carry the error "Cancelled"; they are counted as skipped, not listed as
        // failures.
        var failed = results.Where(r => !r.Succeeded && r.Error != "Cancelled").ToList();
        var skipped = results.Count(r => r.Error == "Cancelled");
        var lines = new List<string>
        {
            done.Count == results.Count
                ? results.Count == 1 ? "Done: " + Path.GetFileName(done[0].Job.Destination) : $"Done: converted {results.Count} sounds."
                : $"Converted {done.Count} of {results.Count} sounds.",
        };
        if (skipped > 0)
            lines.Add($"{skipped} {(skipped == 1 ? "was" : "were")} skipped because you stopped.");
        // At most five failures are listed by name, with the rest summed up in one line, to keep
        // the summary short.
        lines.AddRange(failed.Take(5).Select(r => "• " + Path.GetFileName(r.Job.Source) + ": " + r.Error));
        if (failed.Count > 5)
            lines.Add($"…and {failed.Count - 5} more couldn't be converted.");
        // Notes from successful conversions are shown once each, at most two.
        lines.AddRange(done.Select(r => r.Note).OfType<string>().Distinct().Take(2));
        ProgressText.Text = string.Join("\n", lines);
        // The folder of the first successful conversion; with no successes it stays null and the
        // folder button is hidden.
        _resultFolder = done.Select(r => Path.GetDirectoryName(r.Job.Destination)).FirstOrDefault();
        ShowFolderButton.IsVisible = _resultFolder is not null;
        PrimaryButton.IsEnabled = true;
        PrimaryText.Text = "Done";
        SecondaryButton.IsVisible = false;
    }
}
