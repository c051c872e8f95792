/*
 * Moves store purchases into the library along two paths. One path watches a downloads folder:
 * watcher events and a startup scan queue file paths in _pending, and a three-second timer drains
 * that queue through the current StoreImporter, retrying files that aren't ready yet. The other
 * path is a Bandcamp sync: FindNewAsync lists missing purchases and DownloadAsync fetches them,
 * with _sync doubling as the busy flag and the way to cancel. ApplySettings rebuilds the importer,
 * watcher and queue whenever settings change. Status and progress changes are all announced
 * through Changed.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Lucent.Settings;
using Lucent.Stores;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lucent.Mac.Stores;

/// <summary>
/// Bandcamp to the library: signing in, watching the library folder for
/// downloads, unpacking them into the music folder, and adding them to the
/// library.
/// </summary>
public sealed class StoreService : IDisposable
{
    // How many times a file whose tag can't be read yet is looked at again.
    const int MaxAttempts = 20;

    readonly AppSettings _settings;
    readonly Action<string> _linkFolder;
    readonly DispatcherTimer _pendingTimer;
    /// <summary>
    /// Maps each queued file to how many times it has come back NotReady; keys compare
    /// case-insensitively, so one file reported with different casing stays one entry.
    /// </summary>
    readonly Dictionary<string, int> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One slot, so only one drain runs at a time; a tick that fires while an earlier drain is
    /// still awaiting gives up at once.
    /// </summary>
    readonly SemaphoreSlim _importing = new(1, 1);
    FileSystemWatcher? _watcher;
    StoreImporter _importer;
    /// <summary>
    /// Non-null only while a download runs (or a preview is shown); IsSyncing reads it and Cancel
    /// signals it.
    /// </summary>
    CancellationTokenSource? _sync;

    public event EventHandler? Changed;
    public string Status { get; private set; } = string.Empty;
    public BandcampSyncProgress? Progress { get; private set; }
    public bool IsSyncing => _sync != null;
    /// <summary>
    /// Reads the stored sign-in on every call rather than caching it.
    /// </summary>
    public bool IsSignedIn => BandcampSignIn.Load() != null;
    public string? Username => IsSignedIn ? _settings.BandcampUsername : null;

    public string WatchFolder => _settings.DownloadsWatchFolder ?? DownloadsFolder();
    public string MusicFolder => _settings.StoreMusicFolder
        ?? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    public IReadOnlyList<string> StoreFolders => StoreImporter.StoreFolders(MusicFolder);
    string RecordFolder => Path.Combine(AppDataFolder.Path, "Stores");
    bool Importing => _settings.BandcampImport || _settings.BeatportImport;

    public StoreService(AppSettings settings, Action<string> linkFolder)
    {
        _settings = settings;
        _linkFolder = linkFolder;
        _importer = NewImporter();
        // Starts stopped; it is only started once something is queued, and the drain stops it when
        // the queue empties.
        _pendingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pendingTimer.Tick += async (_, _) => await ImportPendingAsync();
    }

    public void Start()
    {
        ApplySettings();
        if (_settings.BandcampSync && IsSignedIn)
            _ = SyncNewAsync();
    }

    /// <summary>Re-reads settings - after the dialog saves, or at startup. Starts
    /// and stops watching, and adds the store folders.</summary>
    public void ApplySettings()
    {
        // The importer is rebuilt first because LinkLibraryFolders and the scan below both go
        // through _importer; the queue is dropped since its entries belonged to the old watch.
        _importer = NewImporter();
        _watcher?.Dispose();
        _watcher = null;
        _pending.Clear();
        _pendingTimer.Stop();

        LinkLibraryFolders();

        var folder = WatchFolder;
        // With no import setting on, or no such folder, this leaves no watcher, an empty queue and
        // a stopped timer.
        if (!Importing || !Directory.Exists(folder)) return;
        try
        {
            // Size and LastWrite make a download that is still growing raise Changed again, and
            // each event puts the path back at zero attempts.
            _watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _watcher.Created += OnDownloadChanged;
            _watcher.Changed += OnDownloadChanged;
            _watcher.Renamed += OnDownloadChanged;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            SetStatus("Lucent can't watch that folder for downloads.");
            // Returning here skips the scan, since nothing would watch the files it queued.
            return;
        }
        try
        {
            // Files already in the folder that the importer hasn't recorded as seen are queued
            // too; a failure while listing them is ignored and the watcher keeps running.
            foreach (var file in Directory.EnumerateFiles(folder)
                         .Where(IsCandidate).Where(file => !_importer.WasSeen(file)))
                _pending[file] = 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (_pending.Count > 0) _pendingTimer.Start();
    }

    /// <summary>Shows the sign-in form; true once the account has one.</summary>
    public async Task<bool> SignInAsync(Window? owner)
    {
        var account = await BandcampSignInWindow.SignInAsync(owner);
        // A closed or cancelled form gives no account, which returns false without changing
        // anything.
        if (account is not var (cookies, name)) return false;
        try
        {
            // The cookies are saved before the username, so a keychain failure leaves the settings
            // untouched.
            BandcampSignIn.Save(cookies);
        }
        catch (Interop.KeychainException ex)
        {
            SetStatus("Lucent couldn't keep the sign-in in your keychain: " + ex.Message);
            return false;
        }
        _settings.BandcampUsername = name;
        _settings.Save();
        // Being signed in can make Bandcamp an active store through the sync setting, so its
        // folder may only now need linking.
        LinkLibraryFolders();
        SetStatus(string.Empty);
        return true;
    }

    /// <summary>Forgets the account and stops syncing. The downloads stay.</summary>
    public void SignOut()
    {
        // Cancelling first stops a running download; its own finally block then clears _sync and
        // Progress.
        Cancel();
        BandcampSignIn.Clear();
        BandcampSignInWindow.ClearBrowserData();
        _settings.BandcampSync = false;
        _settings.BandcampUsername = null;
        _settings.Save();
        SetStatus(string.Empty);
    }

    /// <summary>Looks through the collection and returns what isn't downloaded
    /// yet.</summary>
    public async Task<IReadOnlyList<BandcampPurchase>?> FindNewAsync()
    {
        var cookies = BandcampSignIn.Load();
        if (cookies == null) return null;
        SetStatus("Looking at your Bandcamp collection…");
        try
        {
            using var client = new BandcampClient(cookies);
            // Each call builds a fresh BandcampSync over the current importer and record file.
            var found = await NewSync().FindNewAsync(client, CancellationToken.None);
            SetStatus(found.Count == 0 ? "Your library has everything in your Bandcamp collection."
                : found.Count == 1 ? "1 purchase isn't in your library yet."
                : $"{found.Count} purchases aren't in your library yet.");
            return found;
        }
        catch (Exception ex) when (Describe(ex) is { } message)
        {
            SetStatus(message);
            return null;
        }
        catch (Exception ex)
        {
            SetStatus(Unexpected(ex));
            return null;
        }
    }

    /// <summary>Marks purchases so the next sync neither downloads nor asks.</summary>
    public void Skip(IEnumerable<BandcampPurchase> purchases) => NewSync().Skip(purchases);

    /// <summary>Downloads the purchases found by <see cref="FindNewAsync"/>.</summary>
    public async Task DownloadAsync(IReadOnlyList<BandcampPurchase> purchases)
    {
        // Returns silently if a download is already running or there is no stored sign-in.
        if (IsSyncing || BandcampSignIn.Load() is not { } cookies) return;
        LinkLibraryFolders();
        var cancel = new CancellationTokenSource();
        // Set before the first await, so IsSyncing is true at once and a second call returns at
        // the guard above.
        _sync = cancel;
        Progress = new BandcampSyncProgress(0, purchases.Count, string.Empty, 0);
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            using var client = new BandcampClient(cookies);
            // Progress<T> posts its callback to the context it was made on, so Changed fires there
            // rather than on a worker thread; a report posted late, once this download has ended,
            // is left alone.
            var progress = new Progress<BandcampSyncProgress>(value =>
            {
                // Compares against the source captured by this call; after the finally block
                // clears _sync, or a later download replaces it, stray reports are dropped.
                if (_sync != cancel) return;
                Progress = value;
                Changed?.Invoke(this, EventArgs.Empty);
            });
            var result = await NewSync().DownloadAsync(client, purchases, _settings.BandcampFormat, progress, cancel.Token);
            // Only the first problem is shown; for example, Downloaded 3 and Failed 1 read "Added
            // 3 purchases to your library. 1 purchase didn't download…".
            SetStatus(result.Failed > 0
                ? $"Added {Count(result.Downloaded)} to your library. " +
                  $"{Count(result.Failed)} didn't download and will be tried again next sync: {result.Problems[0]}"
                : $"Added {Count(result.Downloaded)} to your library.");
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Reached only when this call's own token was cancelled; other cancellations fall
            // through to the catches below.
            SetStatus("Stopped. The rest download next sync.");
        }
        catch (Exception ex) when (Describe(ex) is { } message)
        {
            SetStatus(message);
        }
        catch (Exception ex)
        {
            SetStatus(Unexpected(ex));
        }
        finally
        {
            // Cleared before Changed fires, so listeners see the idle state.
            _sync = null;
            Progress = null;
            cancel.Dispose();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>What a sync does on its own - the same two steps, back to back.</summary>
    public async Task SyncNewAsync()
    {
        // FindNewAsync doesn't set _sync, so two overlapping calls can both get past here; the
        // later DownloadAsync then returns at its own guard.
        if (IsSyncing) return;
        var found = await FindNewAsync();
        if (found is { Count: > 0 })
            await DownloadAsync(found);
    }

    public void Cancel() => _sync?.Cancel();

    // Fixed states for screenshots. Each feeds the same member the code above
    // sets.
    internal void PreviewSync(BandcampSyncProgress progress)
    {
        // ??= keeps any real source, so a preview makes IsSyncing true without starting a
        // download.
        _sync ??= new CancellationTokenSource();
        Progress = progress;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void PreviewStatus(string status) => SetStatus(status);

    public void Dispose()
    {
        Cancel();
        _pendingTimer.Stop();
        _watcher?.Dispose();
    }

    /// <summary>
    /// Count(1) gives "1 purchase"; Count(4) gives "4 purchases".
    /// </summary>
    static string Count(int purchases) => purchases == 1
        ? "1 purchase" : purchases + " purchases";

    static string? Describe(Exception ex) => ex switch
    {
        BandcampSignInException => ex.Message,
        BandcampPageException => ex.Message +
            " Lucent needs an update to sync again; importing downloads still works.",
        HttpRequestException => "Bandcamp couldn't be reached. Check the internet connection and try again.",
        JsonException => "Bandcamp's pages have changed. Lucent needs an update to sync again; importing downloads still works.",
        IOException => "Couldn't save to the music folder: " + ex.Message,
        UnauthorizedAccessException => "Lucent isn't allowed to save in the music folder. Choose another one.",
        _ => null
    };

    static string Unexpected(Exception ex)
    {
        // Unknown failures are logged under "Bandcamp" as well as shown.
        ErrorLog.Write("Bandcamp", ex);
        return "Something went wrong talking to Bandcamp (" + ex.Message +
               "). Try again; if it keeps happening, send a bug report.";
    }

    /// <summary>The stores whose downloads Lucent deals with - the ones synced,
    /// and the ones watched for.</summary>
    IEnumerable<MusicStore> ActiveStores()
    {
        // Bandcamp counts if its downloads are imported, or if it syncs while signed in; Beatport
        // counts only through importing.
        if (_settings.BandcampImport || (_settings.BandcampSync && IsSignedIn))
            yield return MusicStore.Bandcamp;
        if (_settings.BeatportImport) yield return MusicStore.Beatport;
    }

    StoreImporter NewImporter()
    {
        // Unlike ActiveStores, only the import settings decide which stores are watched, so a
        // Bandcamp set only to sync gets a folder but isn't watched.
        var watched = new List<MusicStore>();
        if (_settings.BandcampImport) watched.Add(MusicStore.Bandcamp);
        if (_settings.BeatportImport) watched.Add(MusicStore.Beatport);
        return new StoreImporter(MusicFolder, Path.Combine(RecordFolder, "imported.json"), watched);
    }

    BandcampSync NewSync() => new(_importer, Path.Combine(RecordFolder, "bandcamp-synced.json"));

    /// <summary>Makes sure each store the user deals with has its folder in the
    /// music folder, and shows those in the library. Safe to repeat.
    /// </summary>
    void LinkLibraryFolders()
    {
        foreach (var store in ActiveStores())
        {
            // CreateDirectory does nothing when the folder already exists, which is why repeating
            // this is harmless.
            var folder = _importer.FolderFor(store);
            try
            {
                Directory.CreateDirectory(folder);
                _linkFolder(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure for one store doesn't stop the next; a later status replaces an
                // earlier one.
                SetStatus($"Couldn't make the {store} folder: {ex.Message}");
            }
        }
    }

    static bool IsCandidate(string path) =>
        string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)
        || Lucent.Audio.AudioReaderFactory.IsSupported(path);

    /// <summary>
    /// Watcher events arrive off the UI thread; posting keeps every change to _pending and to the
    /// timer on the UI thread.
    /// </summary>
    void OnDownloadChanged(object sender, FileSystemEventArgs e)
    {
        if (!IsCandidate(e.FullPath)) return;
        Dispatcher.UIThread.Post(() =>
        {
            _pending[e.FullPath] = 0;
            _pendingTimer.Start();
        });
    }

    async Task ImportPendingAsync()
    {
        // A zero timeout tries without waiting and returns false if a drain is already running.
        if (!await _importing.WaitAsync(0)) return;
        try
        {
            // Captured once, so a settings change during the awaits doesn't switch importers
            // partway through this pass.
            var importer = _importer;
            // Iterates a snapshot because entries are removed or updated inside the loop, and
            // posted watcher events can add more during the awaits.
            foreach (var (path, attempts) in _pending.ToList())
            {
                StoreImportResult result;
                try
                {
                    // The import runs on the thread pool; the continuation resumes on the UI
                    // thread, where _pending is touched.
                    result = await Task.Run(() => importer.ImportPurchase(path));
                }
                catch (Exception ex)
                {
                    // A throwing import is dropped for good rather than retried.
                    ErrorLog.Write("Store import", ex);
                    _pending.Remove(path);
                    SetStatus("Couldn't import " + Path.GetFileName(path) + ": " + ex.Message);
                    continue;
                }
                // A file is looked at no more than MaxAttempts times: coming back NotReady with
                // attempts 19 gives 20, which isn't below 20, so it is dropped, as is one that has
                // disappeared.
                if (result.Outcome == StoreImportOutcome.NotReady && attempts + 1 < MaxAttempts
                    && File.Exists(path))
                {
                    _pending[path] = attempts + 1;
                    continue;
                }
                _pending.Remove(path);
                // Any other outcome leaves the queue without a status message.
                if (result.Outcome == StoreImportOutcome.Imported)
                {
                    // New artists create store folders; make sure they're linked.
                    LinkLibraryFolders();
                    SetStatus($"Added {result.Artist} - {result.Title} to your library.");
                }
            }
        }
        finally
        {
            _importing.Release();
            // While anything is still queued, the timer keeps ticking every three seconds.
            if (_pending.Count == 0) _pendingTimer.Stop();
        }
    }

    void SetStatus(string status)
    {
        // Changed fires on every call, even when the text is unchanged.
        Status = status;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    static string DownloadsFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}
