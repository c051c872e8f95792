using System.Collections.Concurrent;

namespace Lucent.Recording;

/// <summary>
/// The recordings that are being written to disk right now, so the library can leave a take alone
/// until it is whole.
/// </summary>
public static class RecordingsInProgress
{
    /// <summary>
    /// Keys ignore case so the same file written with different casing is found, as on
    /// case-insensitive file systems.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Paths
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a take at this path is still being written.</summary>
    public static bool Contains(string path)
        => !Paths.IsEmpty && Paths.ContainsKey(Normalize(path));

    /// <summary>Mark a file as in progress.</summary>
    internal static void Add(string path) => Paths[Normalize(path)] = 0;

    internal static void Remove(string path) => Paths.TryRemove(Normalize(path), out _);

    private static string Normalize(string path)
    {
        // A path GetFullPath rejects is kept as given, so Add and Remove still match each other on
        // it.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }
}
