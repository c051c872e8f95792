using Lucent.Audio;
using Lucent.Settings;

namespace Lucent.Library;

/// <summary>
/// The music a fresh install ships with, copied into the app's data folder.
/// </summary>
public static class StarterMusic
{
    /// <summary>Where the starter music is copied to, its own folder so it stands out from yours.</summary>
    public static string Folder => Path.Combine(AppDataFolder.Path, "Starter Music");

    /// <summary>The same music as it ships with the app, next to the executable.</summary>
    private static string BundledFolder => Path.Combine(AppContext.BaseDirectory, "StarterMusic");

    /// <summary>
    /// Copies the bundled music in. A file already there is kept, and every file in place counts whether the copy
    /// ran now or on an earlier launch. Whatever fails is reported nowhere: nothing should stand between a library
    /// and its first open.
    /// </summary>
    public static IReadOnlyList<string> Install()
    {
        var placed = new List<string>();
        try
        {
            // No bundled folder means nothing to copy, and no empty folder is made.
            if (!Directory.Exists(BundledFolder)) return placed;
            Directory.CreateDirectory(Folder);
            // Files go in name order, ignoring case, so the list comes back the same on every
            // launch.
            foreach (string source in Directory.EnumerateFiles(BundledFolder).Where(AudioReaderFactory.IsSupported).Order(StringComparer.OrdinalIgnoreCase))
            {
                string target = Path.Combine(Folder, Path.GetFileName(source));
                // A file already in place is never overwritten, so the copy may run on every
                // launch.
                if (!File.Exists(target)) File.Copy(source, target);
                placed.Add(target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return placed;
    }
}
