using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lucent.Editor;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>
/// One chosen stretch of a video copied into a video or sound file of its own.
/// It asks what kind of file to make, how big it should be, how smooth it
/// should play, what to sound like, and where to put it, and it tells you
/// roughly how big the chosen file comes out. The film it was copied from
/// is left exactly as it is.
/// </summary>
public partial class VideoCopyWindow : Window
{
    /// <summary>The film and sound the stretch is copied from.</summary>
    private VideoEdit? _video;
    private AudioBuffer? _audio;
    private double _from;
    private double _to;
    private int _videoWidth;
    private int _videoHeight;

    /// <summary>
    /// The choices the window is holding. They begin as the ones the person
    /// made last and are remade from each answer.
    /// </summary>
    private VideoCopyChoice _choice = new();

    /// <summary>Set when the person says save.</summary>
    private bool _saved;

    /// <summary>Loads the layout and gives the window the program's own frame.</summary>
    public VideoCopyWindow()
    {
        InitializeComponent();
        Chrome.UseLucentFrame(this);
    }

    /// <summary>Asks for the choices and remembers them for next time, or
    /// returns nothing if the person leaves the form without saying save.</summary>
    public static async Task<VideoCopyChoice?> AskAsync(Window? owner, VideoEdit video,
        AudioBuffer audio, double from, double to, (int Width, int Height) size)
    {
        var window = new VideoCopyWindow();
        window.Prepare(video, audio, from, to, size);
        // Without an owner the window is shown on its own and awaited until it closes; the choices
        // become the remembered ones only after the person says save, so leaving the form keeps the
        // earlier ones.
        await window.ShowAndWaitAsync(owner);
        if (!window._saved) return null;
        VideoCopy.LastChoice = window._choice;
        return window._choice;
    }

    /// <summary>Names the stretch being copied and makes the screen reflect
    /// the last choices laid into the film's own frame rate and shape.</summary>
    private void Prepare(VideoEdit video, AudioBuffer audio, double from, double to,
        (int Width, int Height) size)
    {
        _video = video;
        _audio = audio;
        _from = from;
        _to = to;
        _videoWidth = size.Width;
        _videoHeight = size.Height;
        string recording = video.Movie.Path;
        VideoCopyChoice last = VideoCopy.LastChoice;
        // The remembered folder is used only while it still exists; otherwise the copy goes beside
        // the recording, and to an empty folder part if the recording's path has none.
        string folder = Directory.Exists(Path.GetDirectoryName(last.Path))
            ? Path.GetDirectoryName(last.Path)!
            : Path.GetDirectoryName(recording) ?? string.Empty;
        // Only the path is remade here, so format, size, frame rate and quality carry over from
        // last time as they were.
        _choice = last with
        {
            Path = UniqueFile(Path.Combine(folder,
                Path.GetFileNameWithoutExtension(recording) + " (copy)"
                + VideoCopy.Extension(last.Format))),
        };
        FullSizeChoice.Content = $"Full ({Math.Min(_videoWidth, _videoHeight)}p)";
        FullRateChoice.Content = $"Full ({VideoCopy.OwnFrameRate(video)})";
        RangeText.Text = $"{Path.GetFileName(recording)}, from {Editor.WaveformView.FormatTime(from, 0.001)} to {Editor.WaveformView.FormatTime(to, 0.001)}";
        ShowChoices();
    }

    /// <summary>
    /// Fills the window in from the choices it is holding: which options are
    /// open, which one is lit, whether the picture options are there at all,
    /// what the size hint says, and the file name.
    /// </summary>
    private void ShowChoices()
    {
        if (_video == null || _audio == null) return;
        // The shorter side names the size, so a 1920 by 1080 film shows as "Full (1080p)" and a
        // portrait 1080 by 1920 one does too.
        int full = Math.Min(_videoWidth, _videoHeight);
        int fullRate = VideoCopy.OwnFrameRate(_video);
        foreach (var button in OptionsArea.GetLogicalDescendants().OfType<RadioButton>())
        {
            var tag = button.Tag as string;
            // Tags that are not whole numbers, such as the format and quality names, read as zero
            // here, which leaves them enabled by the switch below.
            int number = int.TryParse(tag, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
            // A size or a frame rate as big as the film itself or bigger is
            // not offered. Zero stands for the full one.
            button.IsEnabled = button.GroupName switch
            {
                "Size" => number == 0 || number < full,
                "FrameRate" => number == 0 || number < fullRate,
                _ => true,
            };
            // A remembered size or rate at or above the film's own lights "Full", so choosing 1080
            // last time on a 720p film shows Full now.
            button.IsChecked = button.GroupName switch
            {
                "Format" => tag == _choice.Format.ToString(),
                "Size" => number == (_choice.Size >= full ? 0 : _choice.Size),
                "FrameRate" => number == (_choice.FrameRate >= fullRate ? 0 : _choice.FrameRate),
                "Quality" => tag == _choice.Quality.ToString(),
                _ => button.IsChecked,
            };
        }
        PicturePanel.IsVisible = _choice.IsVideo;
        FormatHint.Text = _choice.Format switch
        {
            VideoCopyFormat.H264 => "An MP4 video that plays everywhere.",
            VideoCopyFormat.Hevc => "An MP4 video about half the size of H.264 at the same quality. Phones and computers from the last few years play it.",
            VideoCopyFormat.Mp3 => "Just the sound, as an MP3.",
            VideoCopyFormat.Flac => "Just the sound, without losing any of it, about half the size of WAV.",
            _ => "Just the sound, uncompressed.",
        };
        // A stretch that runs backwards counts as zero seconds, which also keeps Save disabled
        // below.
        double seconds = Math.Max(0, _to - _from);
        long estimate = VideoCopy.EstimateBytes(_video, _audio, _choice,
            _videoWidth, _videoHeight, seconds);
        // The original's share is its file length scaled by the stretch's part of the duration,
        // capped at the whole file: 60 seconds of a 120 second, 400 MB file gives about 200 MB.
        long whole = _video.Movie.Duration > 0
            ? (long)(new FileInfo(_video.Movie.Path).Length * Math.Min(1, seconds / _video.Movie.Duration))
            : 0;
        var (width, height) = VideoCopy.SizeFor(_videoWidth, _videoHeight, _choice.Size);
        string makes = _choice.IsVideo
            ? $"{width} \u00d7 {height} at {VideoCopy.FrameRateFor(_video, _choice.FrameRate)} fps"
            : _choice.Format == VideoCopyFormat.Mp3
                ? _choice.Quality switch
                {
                    VideoCopyQuality.High => "320 kbps",
                    VideoCopyQuality.Medium => "192 kbps",
                    _ => "128 kbps",
                }
                : _choice.Quality == VideoCopyQuality.High ? "24-bit" : "16-bit";
        SizeHint.Text = $"About {VideoExport.DescribeBytes(estimate)}, {makes}"
                        + (whole > 0 ? $". The original is about {VideoExport.DescribeBytes(whole)} for this stretch." : ".");
        FileText.Text = _choice.Path;
        ToolTip.SetTip(FileText, _choice.Path);
        SaveButton.IsEnabled = seconds > 0;
    }

    #region Handlers

    /// <summary>The one handler the layout's radio buttons all share, which
    /// reads what was picked out of the group name and the button's tag.</summary>
    private void OnOptionChosen(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton button || button.Tag is not string tag) return;
        // Every tag is parsed without a fallback, so a tag in the layout that does not name a
        // format, quality or whole number throws here.
        _choice = button.GroupName switch
        {
            "Format" => _choice with
            {
                Format = Enum.Parse<VideoCopyFormat>(tag),
                Path = Path.ChangeExtension(_choice.Path,
                    VideoCopy.Extension(Enum.Parse<VideoCopyFormat>(tag))),
            },
            "Size" => _choice with { Size = int.Parse(tag, System.Globalization.CultureInfo.InvariantCulture) },
            "FrameRate" => _choice with { FrameRate = int.Parse(tag, System.Globalization.CultureInfo.InvariantCulture) },
            "Quality" => _choice with { Quality = Enum.Parse<VideoCopyQuality>(tag) },
            _ => _choice,
        };
        ShowChoices();
    }

    /// <summary>Asks where to save the copy. The name already there is the
    /// film's own with the new extension and "(copy)" after it, which is all
    /// most people need.</summary>
    private async void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        string extension = VideoCopy.Extension(_choice.Format);
        IStorageFile? file;
        try
        {
            // The picker starts in the held path's folder only if that folder still exists;
            // otherwise the platform picks where to start.
            string? folder = Path.GetDirectoryName(_choice.Path);
            file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the copy as",
                SuggestedFileName = Path.GetFileName(_choice.Path),
                SuggestedStartLocation = folder != null && Directory.Exists(folder)
                    ? await StorageProvider.TryGetFolderFromPathAsync(folder) : null,
                DefaultExtension = extension.TrimStart('.'),
                ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType(extension.TrimStart('.').ToUpperInvariant())
                {
                    Patterns = ["*" + extension],
                }],
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Choosing where to save a copy of a video", ex);
            return;
        }
        string? path = file?.TryGetLocalPath();
        // A cancelled picker, or a chosen file with no local path, leaves the held path unchanged.
        if (path == null) return;
        // The extension is forced back to the chosen format's, whatever the person typed.
        _choice = _choice with { Path = Path.ChangeExtension(path, extension) };
        ShowChoices();
    }

    /// <summary>Saves the copy, unless it would land on the video it is
    /// made from, in which case the person is asked for another name.</summary>
    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        // Paths are made absolute and compared without regard to case, so a relative path or
        // different capitals still count as the recording itself.
        if (_video != null && string.Equals(Path.GetFullPath(_choice.Path),
            Path.GetFullPath(_video.Movie.Path), StringComparison.OrdinalIgnoreCase))
        {
            await MessageWindow.ShowAsync(this, "The copy can't replace the video it's made from. Pick another name.",
                "Save a copy", MessageButtons.Ok, MessageResult.None);
            return;
        }
        _saved = true;
        Close(true);
    }

    /// <summary>Closes without saving. Nothing else makes a mark.</summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    #endregion Handlers

    /// <summary>The path with a number before the extension when one is
    /// already taken, the way a second save-as of the same film comes out.</summary>
    /// <param name="path">The path the copy was first offered.</param>
    private static string UniqueFile(string path)
    {
        string candidate = path;
        // Numbering starts at 2 and every try is built from the first path, giving "name (copy)
        // (2).mp4", then "(3)", never "(2) (3)".
        for (int n = 2; File.Exists(candidate); n++)
        {
            candidate = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
                $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        }
        return candidate;
    }
}
