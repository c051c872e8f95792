namespace Lucent.Export;

/// <summary>
/// Writes an export beside its destination under a hidden temporary name and
/// makes it visible only after success, so a cancelled or failed run cannot
/// leave a name that looks like a finished file.
/// </summary>
public static class SafeFile
{
    public static string TemporaryPathFor(string finalPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(finalPath)) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(finalPath);
        // Truncating the stem keeps the temporary name within common file name length limits when
        // the final name is long.
        if (stem.Length > 120)
        {
            stem = stem[..120];
        }
        // Eight hex digits from a new GUID keep concurrent exports to the same destination from
        // colliding.
        var token = Guid.NewGuid().ToString("N")[..8];
        // The leading dot hides the file on Unix-like systems; Hide covers Windows.
        return Path.Combine(folder, $".{stem}.lucent-{token}{Path.GetExtension(finalPath)}");
    }

    public static void Hide(string temporaryPath)
    {
        try
        {
            File.SetAttributes(temporaryPath, File.GetAttributes(temporaryPath) | FileAttributes.Hidden);
        }
        catch (Exception)
        {
            // Hiding is a courtesy; failing to would not make the file wrong.
        }
    }

    /// <summary>
    /// Publish the temporary file as <paramref name="finalPath"/>. Replacement
    /// requires explicit permission and never precedes success.
    /// </summary>
    public static void Commit(string temporaryPath, string finalPath, bool replace)
    {
        // The hidden attribute is cleared first so the published file is not left hidden.
        File.SetAttributes(
            temporaryPath,
            File.GetAttributes(temporaryPath) & ~FileAttributes.Hidden);
        // Replacement happens only when the caller allows it and the destination already exists.
        if (replace && File.Exists(finalPath))
        {
            // Atomic where the volume supports it; the original is discarded
            // only now that the replacement is complete.
            File.Replace(temporaryPath, finalPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        else
        {
            // Fails rather than overwrite if the destination appeared after
            // confirmation.
            File.Move(temporaryPath, finalPath, overwrite: false);
        }
    }

    /// <summary>
    /// Best effort: a file that cannot be deleted is left behind rather than masking the original
    /// failure.
    /// </summary>
    public static void Discard(string temporaryPath)
    {
        try
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// True when a file operation failed because its file is held open — by an
    /// external player, an indexer or another process — as against any other
    /// reason: permissions, a full disk, a read error.
    /// </summary>
    public static bool IsFileInUse(Exception ex) =>
        ex is IOException io && (io.HResult & 0xFFFF) is 0x20  // sharing violation (in use)
            or 0x21;                                           // lock violation (locked region)
}
