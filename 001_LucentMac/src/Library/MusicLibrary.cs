/*
 * Builds and maintains the list of audio files from the chosen folders plus single files.
 * SetFolders normalizes the lists, restarts the folder watchers and starts a scan. File-system
 * events then go through a 1.5-second debounce timer into further scans. RescanAsync finds files
 * on the thread pool and reuses cached items whose details are unchanged. It publishes Items, then
 * reads tags in batches posted back to the UI thread before raising TagsLoaded. Each new scan
 * cancels the previous one, and only the newest scan may clear IsScanning.
 */
using System.IO.Enumeration;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Recording;

namespace Lucent.Mac.Library;

public sealed class MusicLibrary : IDisposable
{
    /// <summary>
    /// Debounce: ScheduleRescan restarts the timer, so a burst of changes gives one rescan 1.5 s
    /// after the last event.
    /// </summary>
    private readonly DispatcherTimer _rescanDelay = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Cache of items by path, case-insensitive. Keeping the same LibraryItem across rescans keeps
    /// the tags already read for it.
    /// </summary>
    private readonly Dictionary<string, LibraryItem> _byPath
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileSystemWatcher> _watchers = [];

    private IReadOnlyList<string> _folders = [];
    private IReadOnlyList<string> _hidden = [];
    private IReadOnlyList<string> _files = [];
    private IReadOnlyList<string> _together = [];

    /// <summary>
    /// Source for the current scan. Each RescanAsync replaces it, so older scans see the
    /// cancellation and can tell that they are stale.
    /// </summary>
    private CancellationTokenSource? _scan;

    public IReadOnlyList<LibraryItem> Items { get; private set; } = [];

    /// <summary>
    /// Called once at the start of each rescan and passed to LibraryHeadings.For for every file
    /// found.
    /// </summary>
    public Func<IReadOnlyList<string>> SectionFolders { get; set; }
        = () => [];

    public MusicLibrary()
    {
        _rescanDelay.Tick += async (_, _) =>
        {
            // Stopped before awaiting, so the timer does not tick again while a long rescan runs.
            _rescanDelay.Stop();
            await RescanAsync();
        };
    }

    public event EventHandler? ItemsChanged;

    public event EventHandler? TagsLoaded;

    public event EventHandler? ScanningChanged;

    public IReadOnlyList<string> Folders => _folders;

    public bool IsScanning { get; private set; }

    public void SetFolders(
        IEnumerable<string> folders,
        IEnumerable<string> hidden,
        IEnumerable<string> files,
        IEnumerable<string> together)
    {
        // Unlike the other lists, together is taken as given, without blank filtering or
        // de-duplication.
        _together = together.ToList();
        _files = files
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _folders = folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Hidden entries drop blanks but are not de-duplicated.
        _hidden = hidden.Where(folder => !string.IsNullOrWhiteSpace(folder)).ToList();
        WatchFolders();
        // Not awaited: SetFolders returns while the scan is still running.
        _ = RescanAsync();
    }

    public async Task RescanAsync()
    {
        // Cancelling first makes the old scan's finally find _scan replaced, so it leaves
        // IsScanning on for this scan.
        _scan?.Cancel();
        var scan = new CancellationTokenSource();
        _scan = scan;
        SetScanning(true);

        try
        {
            // The lists are copied into locals so the background search works on one consistent
            // set, even if SetFolders swaps the fields during the scan.
            var folders = _folders;
            var hidden = _hidden;
            var files = _files;
            var together = _together;
            var sections = SectionFolders();
            var found = await Task.Run(
                () => FindFiles(folders, hidden, files, together, sections, scan.Token),
                scan.Token);
            // A newer scan started during the search, so its results take precedence and these are
            // dropped.
            if (scan.IsCancellationRequested) return;

            var items = new List<LibraryItem>(found.Count);
            foreach (var file in found)
            {
                // A cached item is reused only if every detail still matches. If a file's Added
                // time changes, a new item is created without tags, so its tags are read again.
                if (!_byPath.TryGetValue(file.Path, out var item)
                    || item.Added != file.Added
                    || item.Folder != file.Folder
                    || item.Directory != file.Directory
                    || item.Section != (file.Section ?? file.Folder))
                {
                    item = new LibraryItem(
                        file.Path,
                        file.Folder,
                        file.Directory,
                        file.Added,
                        file.Section,
                        file.SectionDirectory);
                    _byPath[file.Path] = item;
                }
                items.Add(item);
            }

            // Cache entries for files no longer found are removed, so deleted files do not
            // reappear from the cache.
            var present = new HashSet<string>(found.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var path in _byPath.Keys.Where(path => !present.Contains(path)).ToList())
                _byPath.Remove(path);

            // Items are published before tags are read, so listeners may see items whose tags are
            // not loaded yet.
            Items = items;
            ItemsChanged?.Invoke(this, EventArgs.Empty);

            // Only items with HasTags false are read, so reused items keep their tags without
            // another file read.
            var untagged = items.Where(item => !item.HasTags).ToList();
            await Task.Run(() => ReadTags(untagged, scan.Token), scan.Token);
            // The tags were posted at background priority, so they are let in before the library
            // says they are loaded.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            if (!scan.IsCancellationRequested) TagsLoaded?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the scan that is still current clears the flag. A replaced scan leaves it to
            // the newer one.
            if (ReferenceEquals(_scan, scan)) SetScanning(false);
        }
    }

    public async Task RereadTagsAsync(IEnumerable<string> paths)
    {
        // Paths that are not in the library are dropped, and duplicate items are read only once.
        var items = paths
            .Select(path => _byPath.GetValueOrDefault(path))
            .OfType<LibraryItem>()
            .Distinct()
            .ToList();
        if (items.Count == 0) return;

        var tracks = await Task.Run(
            () => items.Select(item => Track.FromFile(item.Path)).ToList());
        // tracks[i] belongs to items[i] because Select keeps the order.
        for (var i = 0; i < items.Count; i++) items[i].ApplyTags(tracks[i]);
        TagsLoaded?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _scan?.Cancel();
        _rescanDelay.Stop();
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }

    private void SetScanning(bool scanning)
    {
        // ScanningChanged fires only on a real change of state.
        if (IsScanning == scanning) return;
        IsScanning = scanning;
        ScanningChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Number of files whose tags are read before one batch is posted to the UI thread.
    /// </summary>
    private const int TagBatchSize = 100;

    private void ReadTags(List<LibraryItem> items, CancellationToken token)
    {
        for (var start = 0; start < items.Count; start += TagBatchSize)
        {
            // Cancellation is checked only between batches, so up to 100 more files can be read
            // after a cancel, and batches already posted still apply.
            token.ThrowIfCancellationRequested();

            var batch = items.Skip(start).Take(TagBatchSize)
                .Select(item => (item, track: Track.FromFile(item.Path))).ToList();

            Dispatcher.UIThread.Post(() =>
            {
                foreach (var (item, track) in batch) item.ApplyTags(track);
            }, DispatcherPriority.Background);
        }
    }

    private static List<FoundFile> FindFiles(
        IReadOnlyList<string> folders,
        IReadOnlyList<string> hidden,
        IReadOnlyList<string> files,
        IReadOnlyList<string> together,
        IReadOnlyList<string> sections,
        CancellationToken token)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
        };

        // Keyed by path, case-insensitive, so a file reachable through two overlapping folders is
        // kept once, from the first folder that finds it.
        var found = new Dictionary<string, FoundFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder)) continue;
            var hiddenIn = LibraryFolderList.HiddenIn(folder, hidden);
            var isTogether = LibraryFolderList.IsTogether(together, folder);
            try
            {
                // An IO or access error stops the rest of this folder, but files already found in
                // it stay in the results.
                foreach (var path in Directory.EnumerateFiles(folder, "*", options))
                {
                    token.ThrowIfCancellationRequested();
                    if (!AudioReaderFactory.IsSupported(path) || found.ContainsKey(path)) continue;
                    if (LibraryFolderList.IsInsideAny(path, hiddenIn)) continue;
                    if (RecordingsInProgress.Contains(path)) continue;
                    // For a folder listed in together, every file gets the folder itself as its
                    // directory. Example: /Music/A/B/x.mp3 under /Music gets /Music, otherwise
                    // /Music/A/B.
                    var directory = isTogether
                        ? folder : Path.GetDirectoryName(path) ?? folder;
                    var heading = LibraryHeadings.For(folder, directory, sections);
                    found[path] = Found(path, heading, directory);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        foreach (var path in files)
        {
            token.ThrowIfCancellationRequested();

            // Single files already found through a folder, unsupported, or missing are skipped.
            if (found.ContainsKey(path) || !AudioReaderFactory.IsSupported(path) || !File.Exists(path))
                continue;

            var directory = Path.GetDirectoryName(path) ?? path;
            // A single file uses its parent directory both as the folder and as the directory.
            var heading = LibraryHeadings.For(directory, directory, sections);
            found[path] = Found(path, heading, directory);
        }

        return [.. found.Values];
    }

    private static DateTime AddedTime(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The later of creation and last-write time is used; a file copied in later with an
            // old write time counts from its creation.
            return info.CreationTime > info.LastWriteTime
                ? info.CreationTime
                : info.LastWriteTime;
        }
        catch (Exception)
        {
            // Files whose times cannot be read get DateTime.MinValue instead of failing the scan.
            return DateTime.MinValue;
        }
    }

    private static FoundFile Found(string path, LibraryHeading heading, string directory)
        => new(path, heading.Folder, directory, AddedTime(path), heading.Section, heading.SectionDirectory);

    private sealed record FoundFile(
        string Path,
        string Folder,
        string Directory,
        DateTime Added,
        string Section,
        string SectionDirectory);

    private void WatchFolders()
    {
        // Old watchers are disposed first. Folders that do not exist now are not watched, even if
        // they appear later.
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();

        foreach (var folder in _folders.Where(Directory.Exists))
        {
            try
            {
                var watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.DirectoryName
                        | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536
                };
                watcher.Created += OnFolderChanged;
                watcher.Changed += OnFolderChanged;
                watcher.Deleted += OnFolderChanged;
                watcher.Renamed += OnFolderChanged;
                watcher.Error += (_, _) => ScheduleRescan();
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnFolderChanged(object sender, FileSystemEventArgs e)
    {
        // Changes to files being recorded or written by TempoKeyFiller are ignored, so those
        // writes do not start rescans.
        if (!RecordingsInProgress.Contains(e.FullPath)
            && !TempoKeyFiller.IsWriting(e.FullPath))
            ScheduleRescan();
    }

    private void ScheduleRescan()
    {
        // Watcher events arrive off the UI thread, so the timer restart is posted to the
        // dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            _rescanDelay.Stop();
            _rescanDelay.Start();
        });
    }

    internal void ShowPreview(
        IEnumerable<string> folders,
        IReadOnlyList<LibraryItem> items)
    {
        // Sets items directly without scanning. Preview paths stay in _byPath until a later rescan
        // does not find them.
        _folders = folders.ToList();
        foreach (var item in items) _byPath[item.Path] = item;
        Items = items;
        ItemsChanged?.Invoke(this, EventArgs.Empty);
    }
}
