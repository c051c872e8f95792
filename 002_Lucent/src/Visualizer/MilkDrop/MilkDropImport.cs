using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>How a batch of MilkDrop files landed: copied, and set aside rather than copied.</summary>
public sealed record MilkDropImportResult(
    int Added,
    IReadOnlyList<(string File, string Reason)> Skipped,
    string? First);

/// <summary>
/// Copies MilkDrop <c>.milk</c> presets into the shared preset databank. Anything that
/// does not parse as a MilkDrop preset is left out rather than copied, so a mis-picked
/// folder cannot fill the library with presets that could never run.
/// </summary>
public static class MilkDropImport
{
    /// <summary>Copies loose files, keeping each one's own name.</summary>
    public static MilkDropImportResult ImportFiles(IEnumerable<string> paths, string destination) =>
        Import(paths.Select(path => (path, Path.GetFileName(path))), destination);

    /// <summary>
    /// Copies a folder, keeping the folder itself and everything beneath it so a pack's
    /// subfolders stay intact.
    /// </summary>
    public static MilkDropImportResult ImportFolder(string folder, string destination)
    {
        // Trailing separators are trimmed first, because the file name of "packs/" would otherwise
        // be empty and the pack's own folder would be lost.
        var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return Import(
            Directory.EnumerateFiles(folder, "*.milk", SearchOption.AllDirectories)
                .Select(path => (path, Path.Combine(name, Path.GetRelativePath(folder, path)))),
            destination);
    }

    private static MilkDropImportResult Import(
        IEnumerable<(string Path, string Relative)> files, string destination)
    {
        // All targets are resolved under one absolute root so a relative destination gives the
        // same paths for every file.
        var root = Path.GetFullPath(destination);
        var added = 0;
        var skipped = new List<(string, string)>();
        string? first = null;

        // The enumeration is lazy, so an IOException from the folder walk itself is thrown from
        // here and not caught by the handler below.
        foreach (var (path, relative) in files)
        {
            try
            {
                // Parse before copying: a .milk that will not initialise must never
                // be pushed into the databank and counted as available.
                MilkPreset.Parse(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

                // A file already at its destination would be copied onto itself, so the copy is
                // skipped but the file still counts as added.
                var target = Path.GetFullPath(Path.Combine(root, relative));
                // The comparison ignores case, so paths differing only by case are treated as the
                // same file.
                if (!string.Equals(Path.GetFullPath(path), target, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(path, target, overwrite: true);
                }

                added++;
                // Only the first preset that succeeds is remembered, in enumeration order, by the
                // name the preset list gives it ("Name" of an "Author - Name" file).
                first ??= PresetSource.MilkDropName(path).Name;
            }
            catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
            {
                skipped.Add((Path.GetFileName(path), ex.Message));
            }
        }

        return new MilkDropImportResult(added, skipped, first);
    }
}
