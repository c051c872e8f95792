using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Lucent.Mac.Windows;
using Lucent.Radio;
using System.IO;

namespace Lucent.Mac;

/// <summary>
/// Shown by the "Add a station…" command: paste a stream address, name the station or let the
/// station say its own name, then choose whether to just play it or add it to the favorites.
/// </summary>
public partial class AddStationWindow : Window
{
  const string Explanation = "Paste the stream's address from the station's website. Its .pls, .m3u or .m3u8 link works too, and so do video stations.";

  bool _favorite;

  /// <summary>
  /// Asks for a station, or returns null when nothing was added.
  /// </summary>
  public static async Task<(RadioStation station, bool favorite)?> AskAsync(Window owner)
  {
    var window = new AddStationWindow();
    // Focus waits for Opened because the box can't take focus before the window is shown.
    window.Opened += (_, _) => window.Address.Focus();
    // A false result from ShowDialog (Cancel, Escape or closing the frame) yields null and no
    // station is built. The address is passed untrimmed here even though Finish checked the
    // trimmed text.
    return await window.ShowDialog<bool>(SingleWindow.FrameOf(owner)) ? (RadioGuide.FromAddress(window.Address.Text ?? string.Empty, window.StationName.Text), window._favorite) : null;
  }

  public AddStationWindow()
  {
    InitializeComponent();
    Chrome.UseLucentFrame(this);
    Hint.Text = Explanation;
  }

  /// <summary>
  /// Reads the stream address out of a .pls, .m3u or .m3u8 file the station's website offered.
  /// The station's own name for the stream is suggested unless a name has already been typed.
  /// </summary>
  async void OnChooseFile(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    IReadOnlyList<IStorageFile> picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Choose the station's playlist file",
      FileTypeFilter = [new FilePickerFileType("Station playlists") { Patterns = ["*.pls", "*.m3u", "*.m3u8"] }, FilePickerFileTypes.All]
    });
    // A cancelled picker returns no files; a file with no local path is also ignored without a
    // message.
    if (picked.Count == 0 || picked[0].TryGetLocalPath() is not string path)
      return;

    string text;
    try
    { text = await File.ReadAllTextAsync(path); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      ShowProblem("Lucent couldn't read that file.");
      return;
    }

    // FirstStreamIn returning null means no usable stream, so the current address is left
    // untouched.
    if (RadioGuide.FirstStreamIn(text) is not (var address, var announcedName))
    {
      ShowProblem("That file doesn't list a web stream (an http:// or https:// address).");
      return;
    }

    Address.Text = address;
    // A name the listener typed is never overwritten by the one the playlist announces.
    if (string.IsNullOrWhiteSpace(StationName.Text) && announcedName is not null)
      StationName.Text = announcedName;
  }

  /// <summary>
  /// Plays the station without adding it to the favorites.
  /// </summary>
  void OnPlay(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    => Finish(favorite: false);

  /// <summary>
  /// Plays the station and adds it to the favorites.
  /// </summary>
  void OnAddToFavorites(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    => Finish(favorite: true);

  void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);

  /// <summary>
  /// Return adds the station to the favorites; Escape cancels.
  /// </summary>
  void OnFieldKeyDown(object? sender, KeyEventArgs e)
  {
    // Both text boxes share this handler, so Return in the name field also adds to favorites.
    if (e.Key == Key.Enter)
    { Finish(favorite: true); e.Handled = true; }
    else if (e.Key == Key.Escape)
    { Close(false); e.Handled = true; }
  }

  void Finish(bool favorite)
  {
    string address = (Address.Text ?? string.Empty).Trim();
    if (!RadioGuide.IsStreamAddress(address))
    {
      ShowProblem(address.Length == 0 ? "Paste the stream's address first, or choose its .pls or .m3u file." : "That doesn't look like a web address (http:// or https://).");
      Address.Focus();
      return;
    }
    // _favorite is read by AskAsync only after the dialog closes with true, so it must be set
    // before Close(true); it stays false on cancel.
    _favorite = favorite;
    Close(true);
  }

  void ShowProblem(string problem)
  {
    Hint.Text = problem;
    // A resource reference rather than a fixed brush, so the warning colour follows theme changes;
    // once set it stays for later messages.
    Hint.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
  }
}
