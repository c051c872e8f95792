using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lucent.Visualizer.Avs;

/// <summary>The result of bringing a lot of presets in, for the file to say what happened.</summary>
/// <param name="Added">How many were brought in.</param>
/// <param name="Skipped">The ones that couldn't be, as their names and why each one was left out.</param>
/// <param name="First">The name of one that was brought in, for the player to change to once they're listed.</param>
public sealed record AvsImportResult(int Added, IReadOnlyList<(string Name, string Reason)> Skipped, string? First);

/// <summary>Brings in the presets, and the pictures beside them.</summary>
public static class AvsImport
{
    /// <summary>Brings in presets and the pictures the folders they were chosen from hold.</summary>
    public static AvsImportResult ImportFiles(IEnumerable<string> paths, string destination)
    {
        var files = new List<string>(paths);
        AvsImportResult result = Import(
            files.Select(path => (Path: path, Relative: Path.GetFileName(path))), destination);
        // Pictures are copied from every folder a chosen preset came from, whether or not that
        // preset was brought in.
        foreach (string folder in files.Select(Path.GetDirectoryName).Distinct())
        {
            if (folder is not null)
            {
                CopyPictures(Directory.EnumerateFiles(folder, "*.bmp")
                    .Select(path => (Path: path, Relative: Path.GetFileName(path))), destination);
            }
        }

        return result;
    }

    /// <summary>
    /// Brings in the presets that are under a folder, keeping their layout under a folder with its name, along with
    /// the pictures under it if any preset was brought in.
    /// </summary>
    public static AvsImportResult ImportFolder(string folder, string destination)
    {
        // Trailing separators are trimmed so a path like "C:\\Presets\\" still gives "Presets" as
        // the folder name.
        string name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        AvsImportResult result = Import(
            Directory.EnumerateFiles(folder, "*.avs", SearchOption.AllDirectories)
                .Select(path => (Path: path, Relative: Path.Combine(name, Path.GetRelativePath(folder, path)))), destination);
        if (result.Added > 0)
        {
            CopyPictures(Directory.EnumerateFiles(folder, "*.bmp", SearchOption.AllDirectories)
                .Select(path => (Path: path, Relative: Path.Combine(name, Path.GetRelativePath(folder, path)))), destination);
        }

        return result;
    }

    private static AvsImportResult Import(IEnumerable<(string Path, string Relative)> files, string destination)
    {
        int added = 0;
        var skipped = new List<(string, string)>();
        string? first = null;
        foreach ((string path, string relative) in files)
        {
            try
            {
                // The preset is parsed only to check it; a FormatException sends it to the skipped
                // list and it isn't copied.
                _ = AvsPreset.Parse(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
                Copy(path, relative, destination);
                added++;
                // The first preset brought in sets First; later ones leave it alone.
                first ??= Path.GetFileNameWithoutExtension(path);
            }
            catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
            {
                // Other exceptions aren't caught here and end the whole import.
                skipped.Add((Path.GetFileName(path), ex.Message));
            }
        }

        return new AvsImportResult(added, skipped, first);
    }

    private static void CopyPictures(IEnumerable<(string Path, string Relative)> pictures, string destination)
    {
        foreach ((string path, string relative) in pictures)
        {
            try
            {
                Copy(path, relative, destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { // a picture that can't be copied is left out
            }
        }
    }

    /// <summary>Copies a file to its place under the destination, unless it's already there.</summary>
    private static void Copy(string source, string relative, string destination)
    {
        string target = Path.GetFullPath(Path.Combine(Path.GetFullPath(destination), relative));
        // When the source already is the target, the copy is skipped, with case ignored, rather
        // than copying a file onto itself.
        if (!string.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase))
        {
            _ = Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // An existing file at the target is overwritten.
            File.Copy(source, target, true);
        }
    }
}
