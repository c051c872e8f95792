/*
 * Lets the user pick a picture height, frame rate, quality, visual preset or Auto, a whole-song or
 * partial range and an output file, then passes a copy of the caller's VideoRecordingOptions with
 * those picks to VideoRecorder.RecordAsync and shows its progress. The picks live in instance
 * fields: the event handlers change them, and ShowChoices pushes them back into the controls and
 * calls ShowRangeAndSize, which re-estimates the bitrate and file size. Static fields carry the
 * last picks and folder into the next window opened in the same process. While a recording runs,
 * _running is set; Stop and closing the window both cancel it, and a close asked for mid-recording
 * happens once RecordAsync has cleaned up.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lucent.Export;
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Visualizer;
using System.Globalization;

namespace Lucent.Mac;

/// <summary>
/// The Mac version's video export dialog: a song rendered offline, frame by
/// frame, with its visuals into an MP4 file.
/// </summary>
public partial class VideoExportWindow : Window
{
    /// <summary>
    /// SafeName swaps each of these for an underscore so the song's title can become a file name.
    /// </summary>
    private static readonly char[] InvalidNameCharacters =
        { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '\0' };

    // The last pick persists: the picker is for trying different settings,
    // so it should start where the last export left off. Deliberately not
    // saved to the preferences file between launches.
    private static int _lastHeight = 1080;
    private static int _lastFrameRate = 60;
    private static VideoQuality _lastQuality = VideoQuality.High;
    // The folder the last video was saved into, so the next one opens where
    // the last finished.
    private static string? _lastFolder;

    /// <summary>
    /// Holds the track, the presets and the Auto cycle length; BuildOptions copies it with the
    /// current picks, so it is never changed itself.
    /// </summary>
    private readonly VideoRecordingOptions _template;
    private readonly TimeSpan _duration;

    /// <summary>
    /// This can point outside the preset list; ShowChoices then shows "No visual" instead of
    /// failing.
    /// </summary>
    private int _presetIndex;
    private bool _auto;
    private int _height;
    private int _frameRate;
    private VideoQuality _quality;
    private string _outputPath;
    /// <summary>
    /// Not null exactly while a recording runs. IsRunning, OnSecondary and OnClosing all decide
    /// what to do from it.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Set by OnClosing when the window is closed mid-recording, so RecordAsync closes it after
    /// cleaning up.
    /// </summary>
    private bool _closeWhenDone;
    /// <summary>
    /// After a successful recording the primary button reads "Done" and closes the window instead
    /// of recording again.
    /// </summary>
    private bool _finished;

    /// <summary>Only so the axaml previewer can open it.</summary>
    public VideoExportWindow() : this(new VideoRecordingOptions
    {
        TrackPath = "Song.mp3",
        OutputPath = string.Empty,
        Presets = Array.Empty<PresetSource>()
    }, string.Empty, TimeSpan.Zero, TimeSpan.Zero) { }

    private VideoExportWindow(VideoRecordingOptions template, string trackTitle,
        TimeSpan duration, TimeSpan position)
    {
        // Start from the remembered picks; ShowChoices ticks the matching buttons once the
        // controls exist.
        _height = _lastHeight;
        _frameRate = _lastFrameRate;
        _quality = _lastQuality;

        InitializeComponent();
        Windows.Chrome.UseLucentFrame(this);

        _template = template;
        _duration = duration;
        _presetIndex = template.PresetIndex;
        _auto = template.Auto;

        TrackText.Text = trackTitle;
        Closing += OnClosing;

        // Folder order: the remembered folder if it still exists, then the user's Movies folder,
        // then the song's own folder, then the current directory.
        string folder = _lastFolder is { } remembered && Directory.Exists(remembered)
            ? remembered
            : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(template.TrackPath))
                ?? Environment.CurrentDirectory;
        }
        // A title like "My:Song?" becomes "My_Song_.mp4" in that folder.
        string candidate = Path.Combine(folder,
            SafeName(Path.GetFileNameWithoutExtension(template.TrackPath)) + ".mp4");
        // An existing file is not offered for overwriting; NumberedName picks another name for it.
        _outputPath = File.Exists(candidate)
            ? FileConverter.NumberedName(candidate, new HashSet<string>())
            : candidate;

        // Starting point: where the song is now (rounded down to the whole
        // second) through thirty seconds on.
        TimeSpan from = duration > TimeSpan.Zero && position < duration
            ? TimeSpan.FromSeconds(Math.Floor(position.TotalSeconds))
            : TimeSpan.Zero;
        // Example: at 75.6 s into a 200 s song the range is 1:15 to 1:45; at 190 s the end is
        // capped to 200 s. With an unknown length (zero) it starts at 0 and runs for 30 s.
        TimeSpan to = duration > TimeSpan.Zero
            ? Min(from + TimeSpan.FromSeconds(30), duration)
            : from + TimeSpan.FromSeconds(30);
        FromInput.Text = TimeFormat.Format(from);
        ToInput.Text = TimeFormat.Format(to);
        // The whole song is the default; the range boxes are prefilled for the moment part of the
        // song is chosen.
        WholeSong.IsChecked = true;

        ShowChoices();
    }

    public static VideoExportWindow Open(Window owner, VideoRecordingOptions template,
        string trackTitle, TimeSpan duration, TimeSpan position)
    {
        var window = Prepare(template, trackTitle, duration, position);
        window.Show(owner);
        return window;
    }

    internal static VideoExportWindow Prepare(VideoRecordingOptions template,
        string trackTitle, TimeSpan duration, TimeSpan position) =>
        new(template, trackTitle, duration, position);

    public bool IsRunning => _running != null;

    // Everything the window shows is set here from the choices held in the
    // fields, so what is ticked always matches them.
    private void ShowChoices()
    {
        // Each radio button's Tag holds its value as text. Height and frame rate are compared in
        // invariant form, so a Tag of "1080" matches 1080, and quality by its enum name. Buttons
        // in other groups keep their state.
        foreach (var button in OptionsArea.GetLogicalDescendants().OfType<RadioButton>())
        {
            string? value = button.Tag as string;
            button.IsChecked = button.GroupName switch
            {
                "Size" => value == _height.ToString(CultureInfo.InvariantCulture),
                "FrameRate" => value == _frameRate.ToString(CultureInfo.InvariantCulture),
                "Quality" => value == _quality.ToString(),
                _ => button.IsChecked
            };
        }

        var presets = _template.Presets;
        string name = _presetIndex >= 0 && _presetIndex < presets.Count
            ? presets[_presetIndex].Label
            : "No visual";
        VisualText.Text = _auto ? "Auto, starting with " + name : name;
        VisualHint.Text = _auto
            ? "Changes visual about every " + TimeFormat.Format(
                TimeSpan.FromSeconds(_template.AutoCycleSeconds)) +
              ", landing on a downbeat, as Auto does on screen."
            : "Stays on this visual all the way through.";

        // The range boxes show only while part of the song is chosen.
        RangePanel.IsVisible = PartOfSong.IsChecked == true;

        FileText.Text = _outputPath;
        ToolTip.SetTip(FileText, _outputPath);
        ShowRangeAndSize();
    }

    /// <summary>
    /// What the range boxes and the three pickers add up to, shown where they
    /// are rather than only once it's too late: an hour-long video at 4K and
    /// 60 frames in high quality is several gigabytes.
    /// </summary>
    private void ShowRangeAndSize()
    {
        if (RangeHint == null || QualityHint == null)
        {
            return; // called while the window is still being built
        }
        // An unreadable range still lets the bitrate be shown; the size is then left out.
        var range = ReadRange(out string? problem);
        RangeHint.Text = problem ?? "Minutes and seconds, like 1:30.";

        TimeSpan length = range?.Start ?? TimeSpan.Zero;
        var options = BuildOptions(length, range?.End);
        // Only the bitrates are read from these options; they depend on the picked size, frame
        // rate and quality.
        double megabitsPerSecond = (options.VideoBitrate + options.AudioBitrate) / 1_000_000d;
        string line = $"About {megabitsPerSecond:0} Mbit/s";
        // A null end means the end of the song. If the song's length is unknown, the whole-song
        // choice gives zero seconds and no size estimate.
        double seconds = range is { } chosen ? ((chosen.End ?? _duration) - chosen.Start).TotalSeconds : 0;
        if (seconds > 0)
        {
            // Megabits to megabytes: 40 Mbit/s for 180 s is 40 × 180 / 8 = 900 MB, while 3600 s
            // gives 18000 MB, shown as "18.0 GB". Clips under 1 MB still read "about 1 MB".
            double size = megabitsPerSecond * seconds / 8;
            line += size >= 1000
                ? $", so about {size / 1000:0.0} GB for this video."
                : $", so about {Math.Max(1, size):0} MB for this video.";
        }
        else
        {
            line += ".";
        }
        QualityHint.Text = line + _quality switch
        {
            VideoQuality.Good => " Fine for sharing on social media, which compresses videos again anyway.",
            VideoQuality.High => " Crisp detail, even in busy visuals.",
            _ => " The most detail, in big files: for editing further or uploading at the best quality."
        };
    }

    // The whole song unless a part of it is chosen.
    private (TimeSpan Start, TimeSpan? End)? ReadRange(out string? problem)
    {
        problem = null;
        // Whole song: the start is zero and the end is null, never a problem.
        if (PartOfSong.IsChecked != true)
        {
            return (TimeSpan.Zero, null);
        }
        if (!TryParseTime(FromInput.Text ?? string.Empty, out var from) ||
            !TryParseTime(ToInput.Text ?? string.Empty, out var to))
        {
            problem = "Type the times as minutes and seconds, like 1:30.";
            // A null range always comes with a problem text, which OnPrimary shows.
            return null;
        }
        if (_duration > TimeSpan.Zero && from >= _duration)
        {
            problem = "The song is only " + TimeFormat.Format(_duration) + " long.";
            return null;
        }
        // The part must be longer than half a second; an end equal to the start is refused.
        if (to <= from + TimeSpan.FromSeconds(0.5))
        {
            problem = "The end needs to come after the start.";
            return null;
        }
        // An end past the song is cut to its length: with a 3:00 song, "3:20" becomes 3:00.
        return (from, _duration > TimeSpan.Zero ? Min(to, _duration) : to);
    }

    // "1:30", "0:45", "90" (whole seconds) or "0:45.5": minutes and seconds.
    private static bool TryParseTime(string text, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        // Each colon-separated part multiplies what came before by 60: "1:30" is 90 s, "0:45.5" is
        // 45.5 s and three parts such as "1:02:03" give 3723 s. Empty text and signed or
        // space-padded parts fail to parse, so the method returns false.
        var parts = text.Trim().Split(':');
        if (parts.Length is 0 or > 3)
        {
            return false;
        }
        double seconds = 0;
        foreach (var part in parts)
        {
            // Invariant culture is tried first, then the current culture, so "0:45,5" also reads
            // where a comma is the decimal mark.
            if (!double.TryParse(part, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out double number) &&
                !double.TryParse(part, NumberStyles.AllowDecimalPoint,
                    CultureInfo.CurrentCulture, out number))
            {
                return false;
            }
            seconds = seconds * 60 + number;
        }
        time = TimeSpan.FromSeconds(seconds);
        return true;
    }

    private void OnOptionChosen(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton button || button.Tag is not string value)
        {
            return;
        }
        switch (button.GroupName)
        {
            case "Size":
                // The same Tag text that ShowChoices compares against is parsed back into the
                // field.
                _height = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "FrameRate":
                _frameRate = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "Quality":
                _quality = Enum.Parse<VideoQuality>(value);
                break;
        }
        ShowChoices();
    }

    private void OnPartChosen(object sender, RoutedEventArgs e)
    {
        ShowChoices();
        if (PartOfSong.IsChecked == true)
        {
            // The boxes appear when the part is chosen, ready to type into.
            FromInput.Focus();
            FromInput.SelectAll();
        }
    }

    private void OnRangeChanged(object? sender, TextChangedEventArgs e) => ShowRangeAndSize();

    private void OnChooseVisual(object sender, RoutedEventArgs e)
    {
        // The menu is built fresh on each click, so its ticks reflect the current preset and Auto
        // setting.
        var menu = new ContextMenu { PlacementTarget = VisualButton, Placement = PlacementMode.BottomEdgeAlignedLeft };

        // "Auto" comes first, above the visuals it starts from.
        var auto = new MenuItem { Header = "Auto: change visual on the beat", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _auto };
        ToolTip.SetTip(auto,
            "Starts with the visual ticked below, then changes as Auto does on screen " +
            "(from the visuals it's set to pick from)");
        // Ticking Auto flips it and refreshes the text under the visual button.
        auto.Click += (_, _) => { _auto = !_auto; ShowChoices(); };
        menu.Items.Add(auto);
        menu.Items.Add(new Separator());

        var presets = _template.Presets;
        // Preset indexes are grouped by family; families follow the order of
        // VisualStyles.Families, with any others after them, alphabetically.
        foreach (var family in Enumerable.Range(0, presets.Count)
                     .GroupBy(index => presets[index].Family)
                     .OrderBy(family => FamilyOrder(family.Key))
                     .ThenBy(family => family.Key, StringComparer.OrdinalIgnoreCase))
        {
            var group = new MenuItem { Header = family.Key, ToggleType = MenuItemToggleType.Radio };
            foreach (int index in family.OrderBy(index => presets[index].Name, StringComparer.OrdinalIgnoreCase))
            {
                var item = new MenuItem
                {
                    Header = presets[index].Label,
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = index == _presetIndex
                };
                int chosen = index;
                // The click stores the preset's index into the template's list, not its place in
                // the sorted menu.
                item.Click += (_, _) => { _presetIndex = chosen; ShowChoices(); };
                group.Items.Add(item);
                // A family submenu is ticked when it holds the current preset.
                group.IsChecked |= index == _presetIndex;
            }
            menu.Items.Add(group);
        }
        menu.Open(VisualButton);
    }

    private static int FamilyOrder(string family)
    {
        // Case-insensitive position in VisualStyles.Families, used as the sort key.
        for (int i = 0; i < VisualStyles.Families.Count; i++)
        {
            if (string.Equals(VisualStyles.Families[i], family, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return int.MaxValue; // families not in the list sort last
    }

    private async void OnChooseFile(object sender, RoutedEventArgs e)
    {
        IStorageFile? file;
        try
        {
            string? folder = Path.GetDirectoryName(_outputPath);
            // The picker opens in the current output file's folder when that folder still exists,
            // suggesting its current name.
            file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the video as",
                SuggestedFileName = Path.GetFileName(_outputPath),
                SuggestedStartLocation = folder != null && Directory.Exists(folder)
                    ? await StorageProvider.TryGetFolderFromPathAsync(folder) : null,
                DefaultExtension = "mp4",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("MP4 video") { Patterns = new[] { "*.mp4" } }
                }
            });
        }
        catch (Exception ex)
        {
            // A failed picker is logged and the output path stays as it was.
            ErrorLog.Write("Choosing where to save a video", ex);
            return;
        }
        string? path = file?.TryGetLocalPath();
        if (path != null)
        {
            // An extension is added only when there is none: "Clip" becomes "Clip.mp4", while
            // "Clip.mov" is kept as typed.
            _outputPath = Path.GetExtension(path).Length == 0 ? path + ".mp4" : path;
            ShowChoices();
        }
    }

    private async void OnPrimary(object sender, RoutedEventArgs e)
    {
        if (_finished)
        {
            Close();
            return;
        }

        var range = ReadRange(out string? problem);
        if (range == null)
        {
            // An invalid range blocks recording: its problem is shown and the cursor goes to the
            // start box.
            await MessageWindow.ShowAsync(this, problem ?? string.Empty, "Record video",
                MessageButtons.Ok, MessageResult.None);
            FromInput.Focus();
            return;
        }
        await RecordAsync(BuildOptions(range.Value.Start, range.Value.End));
    }

    private void OnSecondary(object sender, RoutedEventArgs e)
    {
        if (_running != null)
        {
            // The button stays disabled until RecordAsync ends and ResetButtons turns it back on.
            _running.Cancel();
            SecondaryButton.IsEnabled = false;
            ProgressText.Text = "Stopping…";
        }
        else
        {
            Close();
        }
    }

    private void OnCloseButton(object sender, RoutedEventArgs e) => Close();

    /// <summary>Shows the finished file in Finder.</summary>
    private void OnShowFile(object sender, RoutedEventArgs e)
    {
        try
        {
            // "open -R" reveals the file in Finder; ArgumentList passes the path as one argument,
            // so spaces in it need no quoting.
            var startInfo = new System.Diagnostics.ProcessStartInfo("open")
            {
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-R");
            startInfo.ArgumentList.Add(_outputPath);
            System.Diagnostics.Process.Start(startInfo)?.Dispose();
        }
        catch (Exception)
        {
            // Nothing vital: the path is already shown in the window itself.
        }
    }

    /// <summary>
    /// Closing during a recording is held back: the recording is cancelled and RecordAsync closes
    /// the window once it has finished.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_running != null)
        {
            e.Cancel = true;
            _closeWhenDone = true;
            _running.Cancel();
        }
    }

    /// <summary>
    /// Width keeps 16:9 with integer division: 1080 gives 1920, 720 gives 1280, 2160 gives 3840.
    /// </summary>
    private VideoRecordingOptions BuildOptions(TimeSpan from, TimeSpan? to) => _template with
    {
        OutputPath = _outputPath,
        Width = _height * 16 / 9,
        Height = _height,
        FrameRate = _frameRate,
        Quality = _quality,
        From = from,
        To = to,
        PresetIndex = _presetIndex,
        Auto = _auto
    };

    private async Task RecordAsync(VideoRecordingOptions options)
    {
        // The picks are remembered when recording starts, so a stopped or failed recording still
        // sets the next window's defaults.
        _lastHeight = _height;
        _lastFrameRate = _frameRate;
        _lastQuality = _quality;
        _lastFolder = Path.GetDirectoryName(_outputPath);
        _running = new CancellationTokenSource();
        OptionsArea.IsEnabled = false;
        PrimaryButton.IsEnabled = false;
        SecondaryButton.Content = "Stop";
        ProgressArea.IsVisible = true;
        Progress.Value = 0;
        ProgressText.Text = "Starting…";
        var report = new Progress<VideoRecordingProgress>(progress =>
        {
            // Reports are ignored once Stop was pressed or the recording has ended, so "Stopping…"
            // and the final text aren't overwritten.
            if (_running is { IsCancellationRequested: false })
            {
                Progress.Value = progress.Fraction;
                ProgressText.Text = progress.Speed > 0
                    ? $"{progress.Stage}  ·  {progress.Speed:0.0#}× real time"
                    : progress.Stage;
            }
        });

        try
        {
            var result = await Export.VideoRecorder.RecordAsync(options, report, _running.Token);
            _finished = true;
            Progress.Value = 1;
            ProgressText.Text = $"Done: {Path.GetFileName(result.Path)}, {TimeFormat.Format(result.Length)} long, " +
                $"made in {TimeFormat.Format(result.TimeTaken)}. {result.Note}";
            ShowFileButton.IsVisible = true;
            PrimaryButton.IsEnabled = true;
            PrimaryText.Text = "Done";
            SecondaryButton.IsVisible = false;
        }
        catch (OperationCanceledException)
        {
            // Stopped by the user or by closing the window; the picks can be changed and recording
            // started again.
            ProgressText.Text = "Stopped. The unfinished video was removed.";
            ResetButtons();
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Video recording", ex);
            // The full error goes to the log; the window shows a shorter reason.
            ProgressText.Text = "The video couldn't be recorded. " + FriendlyError(ex);
            ResetButtons();
        }
        finally
        {
            // _running must be cleared before the Close below, or OnClosing would see a recording
            // still running and cancel the close again.
            _running.Dispose();
            _running = null;
        }
        if (_closeWhenDone)
        {
            Close();
        }
    }

    private void ResetButtons()
    {
        OptionsArea.IsEnabled = true;
        PrimaryButton.IsEnabled = true;
        SecondaryButton.IsEnabled = true;
        SecondaryButton.Content = "Cancel";
    }

    /// <summary>
    /// An IOException whose HResult is 28 gets the disk-full text; any other error shows its own
    /// message.
    /// </summary>
    private static string FriendlyError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Lucent isn't allowed to write to that folder.",
        IOException { HResult: 28 } => "The disk is full.",
        _ => ex.Message
    };

    private static string SafeName(string name)
    {
        string safe = new(name.Select(c => Array.IndexOf(InvalidNameCharacters, c) >= 0 ? '_' : c).ToArray());
        // The name is trimmed, and a name left empty (or only spaces) falls back to "Lucent
        // video".
        return safe.Trim().Length == 0 ? "Lucent video" : safe.Trim();
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
