namespace Lucent.Settings;

/// <summary>
/// The folder where the app keeps its settings, library files, playlists and caches.
/// </summary>
public static class AppDataFolder
{
    const string Name = "Lucent";

    /// <summary>The folder's name before the app took its present name.</summary>
    const string OldName = "lucent";

    /// <summary>
    /// The app's data folder under the user's application data, or the one LUCENT_DATA_FOLDER
    /// names (as the screenshot maker sets, to keep its work out of the real one); it may not
    /// exist yet.
    /// </summary>
    public static string Path => Environment.GetEnvironmentVariable("LUCENT_DATA_FOLDER") is { Length: > 0 } folder
        ? folder
        : System.IO.Path.Combine(Root, Name);

    static string Root
    {
        get
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            // Without a place for application data (no home set) the data goes under the user profile.
            return string.IsNullOrEmpty(root)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : root;
        }
    }

    /// <summary>
    /// Copies the data kept under the old folder name into the data folder, once: only while the
    /// data folder does not exist yet. The old folder is left as it was.
    /// </summary>
    public static void CopyFromOldName()
    {
        try
        {
            string old = System.IO.Path.Combine(Root, OldName);
            // On a file system that ignores case the old and new names are one folder.
            if (Directory.Exists(Path) || !Directory.Exists(old) ||
                string.Equals(System.IO.Path.GetFullPath(old), System.IO.Path.GetFullPath(Path), StringComparison.Ordinal))
            {
                return;
            }

            foreach (string folder in Directory.GetDirectories(old, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(System.IO.Path.Combine(Path, System.IO.Path.GetRelativePath(old, folder)));
            }

            Directory.CreateDirectory(Path);
            foreach (string file in Directory.GetFiles(old, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, System.IO.Path.Combine(Path, System.IO.Path.GetRelativePath(old, file)), false);
            }
        }
        catch (Exception)
        {
        }
    }
}
