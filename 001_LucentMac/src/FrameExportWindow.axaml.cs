/*
 * Runs the dialog that collects the settings for saving a stretch of a video as still images or as
 * a GIF. AskAsync creates the window, has Prepare seed a FrameExportChoice from
 * VideoExport.LastChoice, and shows the window modally. Each radio button or picker replaces the
 * immutable choice through a with-expression and then calls ShowChoices, which redraws the checked
 * states, the size hints and whether saving is allowed. Save closes with true, and AskAsync then
 * returns the choice and stores it as the next LastChoice; Cancel closes with false and leaves
 * LastChoice as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

using Lucent.Editor;
using Lucent.Mac.Editor;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>
/// The small dialog that asks for a selection's images, counted and sized before
/// anything is written.
/// </summary>
public partial class FrameExportWindow : Window
{
  /// <summary>
  /// The selection and the video's pixel size stay null and zero until Prepare sets them, and
  /// ShowChoices does nothing while _video is null.
  /// </summary>
  private VideoEdit? _video;
  private double _from;
  private double _to;
  private int _videoWidth;
  private int _videoHeight;
  private FrameExportChoice _choice = new FrameExportChoice();



  public FrameExportWindow()
  {
    InitializeComponent();
    Chrome.UseLucentFrame(this);
  }



  /// <summary>
  /// Shows the dialog over <paramref name="owner"/> and returns what was asked, or none
  /// if it was cancelled. <paramref name="gif"/> switches between frames and a GIF.
  /// </summary>
  public static async Task<FrameExportChoice?> AskAsync(Window owner, VideoEdit video,
    double from, double to, (int width, int height) size, bool gif)
  {
    var window = new FrameExportWindow();
    window.Prepare(video, from, to, size, gif);

    // ShowDialog yields the value passed to Close, so only OnSave gives true; a cancelled dialog
    // returns null before LastChoice is touched.
    if (!await window.ShowDialog<bool>(owner))
      return null;

    VideoExport.LastChoice = window._choice;
    return window._choice;
  }



  private void Prepare(VideoEdit video, double from, double to, (int width, int height) size,
    bool gif)
  {
    _video = video;
    _from = from;
    _to = to;
    (_videoWidth, _videoHeight) = size;

    string movie = video.Movie.Path;
    string directory = System.IO.Path.GetDirectoryName(movie) ?? string.Empty;
    FrameExportChoice last = VideoExport.LastChoice;

    // Fields of the last choice that are not set here, such as the rate, widths, loop and dither,
    // carry over unchanged.
    _choice = last with {
      Gif = gif,
      //A folder the last one named is remembered; one that has since gone is not.
      Folder = System.IO.Directory.Exists(last.Folder) ? last.Folder : directory,
      //JPEG is not offered when the platform has not made one.
      Format = VideoExport.EncodeJpeg == null ? FrameImageFormat.Png : last.Format,
      GifPath = UniqueFile(System.IO.Path.Combine(
        System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(last.GifPath))
          ? System.IO.Path.GetDirectoryName(last.GifPath)! : directory,
        System.IO.Path.GetFileNameWithoutExtension(movie) + ".gif"))
    };

    Title = gif ? "Save a GIF - Lucent" : "Save frames - Lucent";
    Heading.Text = gif ? "SAVE A GIF" : "SAVE FRAMES";
    FramesPanel.IsVisible = !gif;
    GifPanel.IsVisible = gif;
    JpegChoice.IsEnabled = VideoExport.EncodeJpeg != null;
    FullWidthChoice.Content = $"Full ({_videoWidth})";

    RangeText.Text =
      $"{System.IO.Path.GetFileName(movie)}, from {WaveformView.FormatTime(from, 0.001)} to "
      + WaveformView.FormatTime(to, 0.001);

    ShowChoices();
  }



  /// <summary>
  /// Keeps the pressed state of the choices on what is chosen, and the hint and the save
  /// button on what that choice works out to.
  /// </summary>
  private void ShowChoices()
  {
    if (_video == null)
      return;

    // Every radio button under OptionsArea is checked when its Tag string equals the chosen value
    // in the same text form OnOptionChosen parses, using invariant culture for numbers; buttons in
    // other groups keep their state.
    foreach (RadioButton box in OptionsArea.GetLogicalDescendants().OfType<RadioButton>()) {
      string value = box.Tag as string ?? string.Empty;
      box.IsChecked = box.GroupName switch {
        "Rate" => value == ((int)(_choice.PerSecond ?? 0))
          .ToString(System.Globalization.CultureInfo.InvariantCulture),
        "Format" => value == _choice.Format.ToString(),
        "Width" => value == _choice.GifWidth
          .ToString(System.Globalization.CultureInfo.InvariantCulture),
        "GifRate" => value == _choice.GifRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "Loop" => value == _choice.Loop.ToString(),
        "Dither" => value == _choice.Dither.ToString(),
        _ => box.IsChecked
      };
    }

    bool saveable = true;

    if (_choice.Gif) {
      int count = VideoExport.Pictures(_video, _from, _to, _choice.GifRate).Count;
      (int gifWidth, int gifHeight) = VideoExport.GifSize(_videoWidth, _videoHeight, _choice.GifWidth);

      // The limit is 2^30 bytes, one for each colour channel of every pixel in every frame: at 640
      // × 360 a frame takes 691,200 bytes, so 1,554 frames or more disable saving. The long cast
      // keeps the product from overflowing int.
      if ((long)gifWidth * gifHeight * 3 * count > 1L << 30) {
        saveable = false;
        GifHint.Text = "That's too long for a GIF this size. Select a shorter stretch, or pick a "
          + "smaller width or frame rate.";
        GifHint.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
      } else {
        long estimate = VideoExport.EstimateGifBytes(gifWidth, gifHeight, count, _choice.Dither);
        GifHint.Text =
          $"About {VideoExport.DescribeBytes(estimate)}: {count} frames at {gifWidth} × "
          + $"{gifHeight}. A GIF has 256 colours: dithering smooths gradients, and makes the file "
          + "a little bigger.";
        GifHint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
      }

      FileText.Text = _choice.GifPath;
      ToolTip.SetTip(FileText, _choice.GifPath);
    } else {
      int count = VideoExport.Pictures(_video, _from, _to, _choice.PerSecond).Count;
      // Frames can be saved only when the selection yields at least one picture at the chosen
      // rate.
      saveable = count > 0;
      FramesHint.Text =
        $"{count} {(count == 1 ? "image" : "images")} at {_videoWidth} × {_videoHeight}. "
        + (_choice.Format == FrameImageFormat.Png
          ? "PNG keeps every pixel exactly."
          : "JPEG files are much smaller.");

      FolderText.Text = _choice.Folder;
      ToolTip.SetTip(FolderText, _choice.Folder);
      FolderHint.Text = "They go in a new folder, \""
        + System.IO.Path.GetFileNameWithoutExtension(_video.Movie.Path)
        + " frames\", each named by its time in the video, so they sort in order.";
    }

    SaveButton.IsEnabled = saveable;
  }



  private void OnOptionChosen(object? sender, RoutedEventArgs e)
  {
    if (sender is not RadioButton box || box.Tag is not string value)
      return;

    // Each group parses the button's Tag back into its field, the inverse of the comparison in
    // ShowChoices. Tag "0" in the Rate group becomes a null PerSecond, and an unknown group leaves
    // the choice unchanged.
    _choice = box.GroupName switch {
      "Rate" => _choice with {
        PerSecond = value == "0" ? null : double.Parse(value,
          System.Globalization.CultureInfo.InvariantCulture)
      },
      "Format" => _choice with { Format = Enum.Parse<FrameImageFormat>(value) },
      "Width" => _choice with {
        GifWidth = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture) },
      "GifRate" => _choice with {
        GifRate = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture) },
      "Loop" => _choice with { Loop = bool.Parse(value) },
      "Dither" => _choice with { Dither = bool.Parse(value) },
      _ => _choice
    };

    ShowChoices();
  }



  private async void OnChooseFolder(object sender, RoutedEventArgs e)
  {
    IReadOnlyList<IStorageFolder> folders;

    try {
      // The picker opens in the current folder only if it still exists; otherwise no start
      // location is suggested.
      folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
        Title = "Save the frames in",
        SuggestedStartLocation = System.IO.Directory.Exists(_choice.Folder)
          ? await StorageProvider.TryGetFolderFromPathAsync(_choice.Folder) : null
      });
    } catch (Exception error) {
      ErrorLog.Write("Choosing where to save frames", error);
      return;
    }

    // A cancelled picker returns no folders, and a folder without a local path is ignored, since
    // the choice holds a file-system path.
    if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } folder) {
      _choice = _choice with { Folder = folder };
      ShowChoices();
    }
  }



  private async void OnChooseFile(object sender, RoutedEventArgs e)
  {
    IStorageFile? file;

    try {
      string? current = System.IO.Path.GetDirectoryName(_choice.GifPath);
      file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions {
        Title = "Save the GIF as",
        SuggestedFileName = System.IO.Path.GetFileName(_choice.GifPath),
        SuggestedStartLocation = current != null && System.IO.Directory.Exists(current)
          ? await StorageProvider.TryGetFolderFromPathAsync(current) : null,
        DefaultExtension = "gif",
        ShowOverwritePrompt = true,
        FileTypeChoices = new[] {
          new FilePickerFileType("GIF") { Patterns = new[] { "*.gif" } }
        }
      });
    } catch (Exception error) {
      ErrorLog.Write("Choosing where to save a GIF", error);
      return;
    }

    if (file?.TryGetLocalPath() is { } path) {
      // The extension is forced to .gif whatever name was typed, so "holiday" or "holiday.png"
      // becomes "holiday.gif".
      _choice = _choice with { GifPath = System.IO.Path.ChangeExtension(path, ".gif") };
      ShowChoices();
    }
  }



  /// <summary>
  /// The bool passed to Close is the result awaited in AskAsync.
  /// </summary>
  private void OnSave(object? sender, RoutedEventArgs e) => Close(true);
  private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);



  /// <summary>
  /// The name not already taken, by adding a count.
  /// </summary>
  private static string UniqueFile(string path)
  {
    string result = path;
    int count = 2;

    while (System.IO.File.Exists(result)) {
      result = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? string.Empty,
        $"{System.IO.Path.GetFileNameWithoutExtension(path)} ({count}){System.IO.Path.GetExtension(path)}");
      count++;
    }

    return result;
  }
}
