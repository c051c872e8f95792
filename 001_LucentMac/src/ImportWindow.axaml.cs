/*
 * Imports playlists, play counts, ratings and loved songs into the player from one of several
 * sources: an Apple Music/iTunes XML library, playlist files, the library files' own tags, a Plex
 * server, or an unzipped Google Takeout folder. Each source handler gathers its input, usually
 * through a picker, and passes a read function to RunAsync. RunAsync snapshots the player's
 * library, runs ImportRunner against it, hands the result to the player and keeps it for the
 * follow-up offers. The _running token source doubles as the busy flag: while it is set, ShowState
 * disables the source buttons and shows Stop, and every path that sets it disposes and clears it
 * in a finally block. Plex sign-in uses the same flag without going through RunAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Import;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Settings;

namespace Lucent.Mac;

/// Import playlists, play counts, ratings and loved songs from another player.
public partial class ImportWindow : Window
{
    // ---- instance ------------------------------------------------------------------

    /// The open window, if any: one at a time.
    private static ImportWindow? _instance;

    // One client for the song lookups, shared by every window.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// These stay null when the parameterless constructor is used; ShowState and the handlers
    /// dereference them with ! and so rely on the two-argument constructor having run.
    /// </summary>
    private readonly MainWindow? _player;
    private readonly AppSettings? _settings;
    private readonly PlexClient? _plex;
    /// <summary>
    /// Non-null only for the length of one import or Plex sign-in. Cancelling it is how Stop and
    /// closing the window end that work.
    /// </summary>
    private CancellationTokenSource? _running;

    /// The last import's result, kept so its pieces can be offered.
    private LibraryImportResult? _result;

    /// <summary>
    /// Builds the controls and applies the app frame only; the player, settings and Plex client are
    /// left unset.
    /// </summary>
    public ImportWindow()
    {
        InitializeComponent();
        Windows.Chrome.UseLucentFrame(this);
    }

    internal ImportWindow(MainWindow player, AppSettings settings) : this()
    {
        _player = player;
        _settings = settings;
        // An identifier is generated only when none is stored, so later windows and launches reuse
        // the saved one.
        if (string.IsNullOrEmpty(settings.PlexClientId))
        {
            // The anonymous identifier Plex asks of every app using pins, kept afterwards so the
            // same authorization keeps recognizing this computer.
            settings.PlexClientId = Guid.NewGuid().ToString("N");
            settings.Save();
        }
        _plex = new PlexClient(settings.PlexClientId);

        // Cancels any run or sign-in still going, releases the Plex client and frees the
        // single-window slot, so the next Open builds a new window.
        Closed += (_, _) =>
        {
            _running?.Cancel();
            _plex.Dispose();
            _instance = null;
        };
        ShowState();
    }

    /// Open the window, or bring the one already open forward.
    public static void Open(MainWindow owner, AppSettings settings)
    {
        // Only one window exists at a time: a second call just brings it forward, and the Closed
        // handler clears the slot.
        if (_instance != null)
        {
            _instance.Activate();
            return;
        }
        _instance = new ImportWindow(owner, settings);
        _instance.Show(owner);
    }

    /// Show a result found elsewhere, with its summary and what it offers.
    internal void PreviewResult(LibraryImportResult result, int newFavorites)
    {
        // Keeping the result lets ShowState offer the missing-songs list and the folder link for
        // it.
        _result = result;
        ShowStatus(ImportRunner.Summary(result, newFavorites));
        ShowState();
    }

    // ---- state ---------------------------------------------------------------------

    private bool IsRunning => _running != null;

    /// Everything's availability, recalculated.
    private void ShowState()
    {
        // Every button directly inside a DockPanel in the Sources panel is disabled while
        // something runs.
        foreach (var button in Sources.Children.OfType<DockPanel>()
            .SelectMany(panel => panel.Children.OfType<Button>()))
            button.IsEnabled = !IsRunning;
        // Reading tags needs library files to read, so the button stays off while the library is
        // empty.
        FileTagsButton.IsEnabled = !IsRunning && _player!.LibraryFileCount > 0;
        PlexButton.Content = _plex!.IsSignedIn ? "IMPORT" : "SIGN IN";
        PlexText.Text = _plex.IsSignedIn
            ? "Signed in. Lucent reads the music library and playlists on "
              + (_plex.ServerName is { } serverName ? $"\"{serverName}\"" : "your server") + "."
            : "Sign in on Plex's website, and Lucent reads the music library and playlists on your Plex Media Server.";
        StopButton.IsVisible = IsRunning;
        // The missing list is offered only when the last result has at least one missing entry.
        MissingButton.IsVisible = !IsRunning && _result?.Missing is { Count: > 0 };
        // FolderOffer gives the offer text or null; null hides both the text and its link button.
        var folderOffer = !IsRunning && _result != null ? ImportRunner.FolderOffer(_result) : null;
        FolderText.Text = folderOffer ?? "";
        FolderText.IsVisible = folderOffer != null;
        LinkFolderButton.IsVisible = folderOffer != null;
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        // An empty string hides the status line, which is how ShowStatus("") clears it.
        StatusText.IsVisible = text.Length > 0;
    }

    // ---- the sources ---------------------------------------------------------------

    /// Read from a Music/iTunes library file the user picks.
    private async void OnAppleMusic(object? sender, RoutedEventArgs e)
    {
        // A detected library file's folder is the picker's starting point; otherwise a likely
        // folder for that source is used.
        var detected = ITunesLibraryReader.FindLibraryFile(ImportSource.AppleMusic);
        var choices = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose your Apple Music or iTunes library file",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Library files") { Patterns = ["*.xml"] },
                FilePickerFileTypes.All,
            ],
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(
                detected != null
                    ? Path.GetDirectoryName(detected)!
                    : ITunesLibraryReader.LikelyFolder(ImportSource.AppleMusic)),
        });
        // A dismissed picker, or a choice with no local path, ends here without starting a run.
        if (choices.Count == 0 || choices[0].TryGetLocalPath() is not { } file)
        {
            return;
        }
        // The reader is synchronous and wrapped in a finished task; the cancellation token is not
        // passed to it.
        await RunAsync(ImportSource.AppleMusic, _ => Task.FromResult(ITunesLibraryReader.Read(file, ImportSource.AppleMusic)));
    }

    /// Read playlists saved as files: foobar2000's own, and the .m3u/.pls/.xspf/.wpl files most players write.
    private async void OnPlaylistFiles(object? sender, RoutedEventArgs e)
    {
        // The first foobar2000 playlist folder found, or null when there is none.
        var foobar = PlaylistFileReader.FoobarPlaylistFolders().FirstOrDefault();
        var choices = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose playlists to import",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Playlists")
                {
                    Patterns = PlaylistFileReader.Extensions.Select(ext => $"*{ext}").ToList(),
                },
                FilePickerFileTypes.All,
            ],
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(
                foobar ?? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
        });
        var files = choices.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (files.Count == 0)
        {
            return;
        }
        // If all three chosen files lie under that folder, compared without regard to case, they
        // count as foobar2000's; if one lies elsewhere, the whole set is treated as generic
        // playlist files.
        var source = foobar != null && files.All(f => f.StartsWith(foobar, StringComparison.OrdinalIgnoreCase))
            ? ImportSource.Foobar2000 : ImportSource.PlaylistFiles;
        await RunAsync(source,
            _ => Task.FromResult(PlaylistFileReader.ReadAll(files, source)),
            starting: "Reading the playlists…");
    }

    /// Read ratings and play counts saved in the files' own tags.
    private async void OnFileTags(object? sender, RoutedEventArgs e)
    {
        // This snapshot supplies the file list and the total in the progress text; RunAsync takes
        // its own snapshot for matching.
        var (files, _) = _player!.LibrarySnapshot();
        var progress = new Progress<int>(done =>
            ShowStatus($"Reading ratings and play counts ({done:N0} of {files.Count:N0})…"));
        // The token is handed to the tag reader, so Stop can interrupt a long pass over the
        // library.
        await RunAsync(ImportSource.FileTags,
            cancel => Task.FromResult(TagStatsReader.ReadAll(files, progress, cancel)),
            starting: "Reading ratings and play counts…");
    }

    /// Sign in to Plex once, then import the music library and playlists it keeps.
    private async void OnPlex(object? sender, RoutedEventArgs e)
    {
        // Once signed in, the button imports; a null starting message makes RunAsync show its
        // default text built from the source label.
        if (_plex!.IsSignedIn)
        {
            var progress = new Progress<string>(ShowStatus);
            await RunAsync(ImportSource.Plex,
                cancel => _plex.ReadLibraryAsync(progress, cancel),
                starting: null);
            return;
        }
        // Sign-in holds the busy flag itself, so the source buttons are disabled and Stop or
        // closing the window can cancel the wait for the browser.
        _running = new CancellationTokenSource();
        ShowState();
        try
        {
            ShowStatus("Opening Plex's sign-in page…");
            var pin = await _plex.StartSignInAsync(_running.Token);
            // Shell execution opens the sign-in address with the system's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pin.SignInUrl) { UseShellExecute = true });
            ShowStatus("Sign in on the Plex page that opened in your browser. Lucent carries on once you have.");
            // Returns once the pin is authorized, or throws when the token is cancelled.
            await _plex.WaitForSignInAsync(pin, _running.Token);
            ShowStatus("Signed in to Plex. Click IMPORT to bring your library over from "
                + (_plex.ServerName ?? "your server") + ".");
        }
        catch (OperationCanceledException)
        {
            // A cancelled sign-in just clears the status line.
            ShowStatus("");
        }
        catch (Exception error) when (error is HttpRequestException or TimeoutException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Network, timeout and malformed-reply failures sign the client out and report the
            // message; other exception types are not caught here.
            _plex.SignOut();
            ShowStatus($"Couldn't sign in to Plex. {error.Message}");
        }
        finally
        {
            _running?.Dispose();
            _running = null;
            ShowState();
        }
    }

    /// Read the YouTube Music playlists in an unzipped Google Takeout folder, looking their
    /// songs up by oEmbed so they can be matched against the library.
    private async void OnYouTubeMusic(object? sender, RoutedEventArgs e)
    {
        // The picker starts in the user's Downloads folder.
        var choices = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose your unzipped Google Takeout folder",
            AllowMultiple = false,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
        });
        if (choices.Count == 0 || choices[0].TryGetLocalPath() is not { } folder)
        {
            return;
        }
        // Song lookups go through the shared client and its 20-second timeout.
        await RunAsync(ImportSource.YouTubeMusic,
            cancel => TakeoutReader.ReadAsync(folder, TakeoutReader.OEmbedLookup(Http), cancel),
            starting: "Reading your YouTube Music playlists and looking up their songs…");
    }

    /// Run one import of anything, and hand the finished result to the player.
    private async Task RunAsync(ImportSource source, Func<CancellationToken, Task<ImportedLibrary>> read,
        string? starting = null)
    {
        // A second run is ignored while one is going, on top of the disabled buttons.
        if (IsRunning)
        {
            return;
        }
        _running = new CancellationTokenSource();
        // Dropping the previous result hides its missing-list and folder offers for the length of
        // this run.
        _result = null;
        ShowState();
        ShowStatus(starting ?? $"Reading your {ImportSources.Label(source)} library…");
        try
        {
            var (files, findByTags) = _player!.LibrarySnapshot();
            var result = await ImportRunner.RunAsync(read, files, findByTags,
                new Progress<string>(ShowStatus), _running.Token);
            // The player applies the result and returns the count of new favorites for the
            // summary; _result is only set after this succeeds.
            var newFavorites = _player.ImportFinished(result);
            _result = result;
            ShowStatus(ImportRunner.Summary(result, newFavorites));
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves _result null, so no follow-up offers appear.
            ShowStatus($"Stopped. Anything already brought over stays.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Xml.XmlException or HttpRequestException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Only the listed failure types are reported in the status line; any other exception
            // is not caught here.
            ShowStatus($"Couldn't import from {ImportSources.Label(source)}. {error.Message}");
        }
        finally
        {
            _running?.Dispose();
            _running = null;
            ShowState();
        }
    }

    /// Write the missing-songs list and show it.
    private void OnShowMissing(object? sender, RoutedEventArgs e)
    {
        // Nothing to write before an import has finished.
        if (_result == null)
        {
            return;
        }
        try
        {
            // WriteMissingList returns the path of the file it wrote, which is then opened through
            // the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                LibraryImporter.WriteMissingList(_result)) { UseShellExecute = true });
        }
        // A platform that won't open the file hands back an error; say so.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            ShowStatus($"Couldn't show the list. {error.Message}");
        }
    }

    /// Link the folder the import pointed at into the library.
    private void OnLinkFolder(object? sender, RoutedEventArgs e)
    {
        // With no folder to link, the click does nothing.
        var folder = _result?.FolderToLink;
        if (folder == null)
        {
            return;
        }
        _player!.AddFolderToLibrary(folder);
        // The with-expression keeps a copy of the result without the folder, so ShowState hides
        // the offer once it is used.
        _result = _result! with { FolderToLink = null };
        ShowStatus($"Added {folder} to your library.");
        ShowState();
    }

    /// Stop a run.
    private void OnStop(object? sender, RoutedEventArgs e) => _running?.Cancel();

    /// Close the window.
    private void OnCloseButton(object? sender, RoutedEventArgs e) => Close();
}
