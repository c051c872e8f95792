using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Lucent.Settings;

namespace Lucent.Editor.Plugins;

/// <summary>The list of audio plugins Lucent knows about. VST3 plugins are found where other programs install them,
/// and in any folders the musician adds.</summary>
public sealed class PluginCatalog
{
    /// <summary>
    /// Replaced wholesale by Load; until then the catalog is empty, so a missing or unreadable file
    /// looks the same as a fresh install.
    /// </summary>
    private CatalogFile _file = new();

    /// <summary>The folder the catalog and the saved plugin settings are kept in.</summary>
    public static string Folder => Path.Combine(AppDataFolder.Path, "Plugins");

    private static string FilePath => Path.Combine(Folder, "plugins.json");

    /// <summary>Where each plugin's saved settings are kept.</summary>
    private static string SettingsFolder => Path.Combine(Folder, "Settings");

    /// <summary>Plugins are found where other programs install them: the folders Windows, macOS and Linux search.</summary>
    public static IReadOnlyList<string> StandardFolders
    {
        get
        {
            // The checks run in this order so that anything neither Windows nor macOS gets the
            // Linux folders.
            if (OperatingSystem.IsWindows())
            {
                return [
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3"),
                ];
            }
            if (OperatingSystem.IsMacOS())
            {
                return [
                    "/Library/Audio/Plug-Ins/VST3",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Audio/Plug-Ins/VST3"),
                ];
            }
            return [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vst3"),
                "/usr/lib/vst3",
                "/usr/local/lib/vst3",
            ];
        }
    }

    /// <summary>Folders the musician has asked for, each scanned along with the standard ones.</summary>
    public IReadOnlyList<string> ExtraFolders => _file.ExtraFolders;

    /// <summary>Every effect that scanned fine, across every plugin file.</summary>
    public IReadOnlyList<PluginInfo> Plugins => [.. _file.Files
        .SelectMany(file => file.Effects.Select(e => new PluginInfo(file.Path, e.ClassId, e.Name, e.Vendor, e.Version, e.Categories)))
        .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(p => p.Vendor, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>Plugin files that failed to scan, kept so the musician can see what failed and why.</summary>
    public IReadOnlyList<(string Path, string Error)> Failures => [.. _file.Files
        .Where(f => f.Error != null).Select(f => (f.Path, f.Error!))];

    /// <summary>Reads everything remembered at startup.</summary>
    public static PluginCatalog Load()
    {
        var catalog = new PluginCatalog();
        try
        {
            if (File.Exists(FilePath))
            {
                // A file that holds JSON null gives an empty catalog rather than a null one, so
                // the lists below are never null.
                catalog._file = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(FilePath), JsonOptions) ?? new CatalogFile();
            }
        }
        catch (Exception)
        {
            // A bad catalog is rebuilt by the next scan rather than frustrating the musician on every launch.
        }
        return catalog;
    }

    /// <summary>Writes the catalog down.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing beside the file and then moving it over means a crash mid-write leaves the
            // old catalog whole rather than half a file.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_file, JsonOptions));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Adds a folder the musician keeps their plugins in beyond the standard ones.</summary>
    public void AddFolder(string folder)
    {
        // Matching the standard folders too keeps a folder from being scanned twice under two
        // names; trailing separators are ignored, as in SamePath.
        if (!(_file.ExtraFolders.Concat(StandardFolders).Any(f => SamePath(f, folder))))
        {
            _file.ExtraFolders.Add(folder);
        }
    }

    /// <summary>The plugin files in the scanned folders that have not been scanned yet, or were changed since.</summary>
    public IReadOnlyList<string> FindUnscanned() => [.. FindPluginFiles().Where(path =>
    {
        var known = Known(path);
        // Any change of the newest write time counts, earlier as well as later, so a plugin put
        // back to an older copy is rescanned too.
        return known == null || known.Modified != Modified(path);
    })];

    /// <summary>How many scans run at once.</summary>
    private const int ParallelScans = 4;

    /// <summary>Scans every plugin file in the folders, or only the ones not scanned (or changed) before.</summary>
    /// <param name="everything">Rescans files that were already scanned.</param>
    /// <param name="progress">Reports how far the scan has got, from 0 to 1.</param>
    public async Task ScanAsync(bool everything, IProgress<double>? progress, CancellationToken cancellation)
    {
        var present = FindPluginFiles();
        // Plugin files that are no longer there are forgotten.
        _file.Files.RemoveAll(known => !present.Any(path => SamePath(path, known.Path)));
        // FindUnscanned walks the folders a second time; a file that appears between the two walks
        // can be scanned without being checked against present.
        IReadOnlyList<string> toScan = everything ? present : FindUnscanned();
        var done = 0;
        using var gate = new SemaphoreSlim(ParallelScans);
        var results = await Task.WhenAll(toScan.Select(async path =>
        {
            // Cancelling while waiting here throws out of WhenAll, so nothing from this scan is
            // recorded or saved, not even the files already finished.
            await gate.WaitAsync(cancellation);
            try
            {
                return (Path: path, Result: await PluginHost.ScanAsync(path, cancellation));
            }
            finally
            {
                gate.Release();
                // Reported from the finally, so a failed scan still moves progress on; done is
                // shared by up to four scans, hence the interlocked count. With 8 files each
                // report adds 0.125.
                progress?.Report(Interlocked.Increment(ref done) / (double)toScan.Count);
            }
        }));
        foreach (var (path, result) in results)
        {
            // Replaces whatever was known about the file before.
            _file.Files.RemoveAll(known => SamePath(known.Path, path));
            _file.Files.Add(new CatalogEntry
            {
                Path = path,
                Modified = Modified(path),
                Error = result.Error,
                Effects = [.. result.Effects.Select(e => new CatalogEffect
                {
                    ClassId = e.ClassId,
                    Name = e.Name,
                    Vendor = e.Vendor,
                    Version = e.Version,
                    Categories = e.Categories,
                })],
            });
        }
        // Save swallows its own errors, so a failed write only shows as a rescan on the next
        // launch.
        Save();
    }

    /// <summary>The settings Lucent saved the last time this plugin was open, to give it back on next use.</summary>
    public static byte[]? LoadSettings(PluginInfo plugin)
    {
        try
        {
            var file = SettingsPath(plugin);
            // Null means nothing was saved or it could not be read; the plugin then starts from
            // its own defaults.
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Remembers a plugin's settings so its next use starts where this one stopped.</summary>
    public static void SaveSettings(PluginInfo plugin, byte[] settings)
    {
        try
        {
            Directory.CreateDirectory(SettingsFolder);
            // Written in place, unlike the catalog, so a failed write can leave a partial settings
            // file behind.
            File.WriteAllBytes(SettingsPath(plugin), settings);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Keyed by class id alone, so two copies of the same plugin at different paths share one
    /// settings file.
    /// </summary>
    private static string SettingsPath(PluginInfo plugin) => Path.Combine(SettingsFolder, plugin.ClassId + ".state");

    // ----- Finding plugin files -----

    /// <summary>Looks for plugin files in the standard folders and the musician's own.</summary>
    /// <returns>Every plugin file found, in scanning order.</returns>
    private List<string> FindPluginFiles()
    {
        var found = new List<string>();
        foreach (var folder in StandardFolders.Concat(_file.ExtraFolders))
        {
            Collect(folder, found, depth: 0);
        }
        // Duplicates are dropped ignoring case on every system, while SamePath is case sensitive
        // off Windows.
        return [.. found.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    private static void Collect(string folder, List<string> found, int depth)
    {
        // The depth limit stops the walk at seven levels below each folder, which also bounds a
        // loop of linked folders.
        if (depth > 6 || !Directory.Exists(folder))
        {
            return;
        }
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                if (entry.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase))
                {
                    // Not looked inside once found, so a .vst3 nested in a bundle is not listed as
                    // a plugin of its own.
                    found.Add(entry); // A VST3 plugin, whether a single file or a bundle folder.
                }
                else if (Directory.Exists(entry))
                {
                    Collect(entry, found, depth + 1);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private CatalogEntry? Known(string path) => _file.Files.FirstOrDefault(f => SamePath(f.Path, path));

    /// <summary>The newest write time anywhere under the file: a VST3 plugin's bundle holds more than itself.</summary>
    private static long Modified(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return File.GetLastWriteTimeUtc(path).Ticks;
            }
            // An empty bundle falls back to the folder's own time, because Max of no values would
            // throw.
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Select(file => File.GetLastWriteTimeUtc(file).Ticks).DefaultIfEmpty(Directory.GetLastWriteTimeUtc(path).Ticks).Max();
        }
        catch (Exception)
        {
            // Zero means unreadable; it matches a stored zero, so a file that stays unreadable is
            // not rescanned each time.
            return 0;
        }
    }

    private static bool SamePath(string first, string second) =>
        string.Equals(Path.TrimEndingDirectorySeparator(first), Path.TrimEndingDirectorySeparator(second),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // ----- JSON -----

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed class CatalogFile
    {
        /// <summary>
        /// Every list has a default so that JSON missing a field still loads with empty lists
        /// rather than nulls.
        /// </summary>
        public List<string> ExtraFolders { get; set; } = [];
        public List<CatalogEntry> Files { get; set; } = [];
    }

    private sealed class CatalogEntry
    {
        public string Path { get; set; } = string.Empty;
        public long Modified { get; set; }
        public string? Error { get; set; }
        public List<CatalogEffect> Effects { get; set; } = [];
    }

    private sealed class CatalogEffect
    {
        public string ClassId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Vendor { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Categories { get; set; } = string.Empty;
    }
}
