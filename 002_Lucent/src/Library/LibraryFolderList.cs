namespace Lucent.Library;

/// <summary>
/// The folders the library covers, kept as a set of linked roots and the
/// folders excluded beneath them.
/// A linked root is a folder the user asked for. A hidden folder is one they
/// asked not to index. Hidden entries beneath a removed root are dropped
/// with it.
/// Pure logic over in-memory lists. Callers handle persistence.
/// </summary>
public static class LibraryFolderList
{
    /// <summary>Whether <paramref name="path"/> lies inside any of <paramref name="folders"/>.</summary>
    public static bool IsInsideAny(string path, IReadOnlyList<string> folders)
        => folders.Any(folder => IsInside(path, folder));

    /// <summary>The last component of the path, for display.</summary>
    public static string Name(string folder)
    {
        // A root such as "C:\" has no file name, so the full path is shown instead.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        return string.IsNullOrEmpty(name) ? folder : name;
    }

    /// <summary>
    /// Whether <paramref name="path"/> is <paramref name="folder"/> or lies
    /// within it.  Distinct from <see cref="IsInside"/>, which excludes the
    /// folder itself.
    /// </summary>
    public static bool IsAtOrInside(string path, string folder)
        => Same(path, folder) || IsInside(path, folder);

    /// <summary>
    /// Links a user-chosen folder and drops any hidden entry it now covers.
    /// Returns false when the folder is already linked, or when it lies inside
    /// a linked root and no hidden entry beneath that root covers it;
    /// otherwise adds it and returns true.
    /// </summary>
    public static bool Add(List<string> linked, List<string> hidden, string folder)
    {
        folder = Normalize(folder);
        // Hidden entries at or below the new folder are dropped first, so re-linking a hidden
        // folder clears its exclusion before the checks below.
        hidden.RemoveAll(h => Same(h, folder) || IsInside(h, folder));
        if (linked.Any(root => Same(root, folder)))
            return false;
        // A folder inside a root is already covered unless a hidden entry under that root excludes
        // it; only then does linking it add anything.
        if (linked.Any(root => IsInside(folder, root)
                && !hidden.Any(h => IsInside(h, root) && IsInside(folder, h))))
            return false;
        linked.Add(folder);
        return true;
    }

    /// <summary>Whether <paramref name="folder"/> has any subfolders to treat as its own group.</summary>
    public static bool HasSubfolders(string folder)
    {
        try
        {
            // Hidden and system folders and ones that cannot be read do not count, so a folder
            // holding only those reports no subfolders.
            return Directory.EnumerateDirectories(folder, "*", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            }).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that vanished or cannot be opened is treated as having none.
            return false;
        }
    }

    /// <summary>Turns treating a folder's subfolders as one group on or off.</summary>
    public static void SetTogether(List<string> together, string folder, bool on)
    {
        folder = Normalize(folder);
        // Removing before adding keeps at most one entry per folder, however often this is called.
        together.RemoveAll(f => Same(f, folder));
        if (on)
            together.Add(folder);
    }

    /// <summary>Drops the settings of a folder no longer in the library.</summary>
    public static void ForgetUnlinked(List<string> together, IReadOnlyList<string> linked)
        => together.RemoveAll(folder => !linked.Any(root => Same(root, folder)));

    /// <summary>Whether a folder's subfolders are treated as one group.</summary>
    public static bool IsTogether(IEnumerable<string> together, string folder)
        => together.Any(f => Same(f, folder));

    /// <summary>
    /// The first linked root that <paramref name="folder"/> is or lies inside,
    /// or null when no linked root covers it.
    /// </summary>
    public static string? LinkedFolderOf(IEnumerable<string> linked, string folder)
        => linked.FirstOrDefault(root => Same(root, folder) || IsInside(folder, root));

    /// <summary>
    /// Removes a user-chosen folder, and with it every linked root and
    /// exclusion beneath it.  When the folder is still inside another root,
    /// it becomes excluded, so the other root does not rediscover it.
    /// </summary>
    public static void Remove(List<string> linked, List<string> hidden, string folder)
    {
        folder = Normalize(folder);
        // Roots beneath the removed folder go with it; a root above it stays.
        linked.RemoveAll(root => Same(root, folder) || IsInside(root, folder));
        hidden.RemoveAll(h => Same(h, folder) || IsInside(h, folder));
        // Excluding the folder keeps an enclosing root from picking it up again; skipped when an
        // existing hidden entry already covers it.
        if (linked.Any(root => IsInside(folder, root)) && !hidden.Any(h => IsInside(folder, h)))
            hidden.Add(folder);
    }

    /// <summary>Drops every file inside a folder from a list of files.</summary>
    public static void RemoveFilesIn(List<string> files, string folder)
        => files.RemoveAll(file => IsInside(file, folder));

    /// <summary>Which hidden folders lie inside <paramref name="root"/>.</summary>
    public static List<string> HiddenIn(string root, IEnumerable<string> hidden)
        => [.. hidden.Where(h => IsInside(h, root))];

    /// True when the two paths name the same folder.
    private static bool Same(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// True when <paramref name="path"/> lies inside <paramref name="folder"/>.
    private static bool IsInside(string path, string folder)
    {
        // Both sides are normalized so relative paths and trailing separators compare alike.
        path = Normalize(folder: path);
        folder = Normalize(folder);
        // Matching on the folder plus a separator keeps "C:\Music" from claiming "C:\Music2"; a
        // root that already ends in a separator, such as "C:\", keeps it as is.
        string prefix = Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
        // The length check makes the folder itself not count as inside it.
        return path.Length > prefix.Length && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// A canonical form for comparing paths, so the set holds each folder once.
    private static string Normalize(string folder)
    {
        try
        {
            // Full paths let "a\..\b" and "b" compare as one folder.
            folder = Path.GetFullPath(folder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Keep the path as given.
        }

        // Trimming makes "C:\Music\" equal "C:\Music", while a bare root keeps its separator.
        return Path.TrimEndingDirectorySeparator(folder);
    }
}
