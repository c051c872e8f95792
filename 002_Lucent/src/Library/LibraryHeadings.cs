namespace Lucent.Library;

/// <summary>The heading a song's folder falls under, and the part of it the library splits on.</summary>
/// <remarks>
/// <para>
/// <paramref name="Folder"/> reads as a path: the section, then the subfolders beneath it between
/// <c> / </c> separators - "Comps / Late Night Tales" - and the library root's name in the section's
/// place for a folder outside every section, where <paramref name="Section"/> and
/// <paramref name="SectionDirectory"/> are null.
/// </para>
/// </remarks>
public sealed record LibraryHeading(string Folder, string? Section, string? SectionDirectory);

/// <summary>Works out a library folder's heading: which <see cref="LibraryHeading"/> it falls under.</summary>
public static class LibraryHeadings
{
    /// <summary>
    /// Returns the first section in the given order that the directory is at or inside, so where
    /// sections nest, their order decides which one a folder falls under.
    /// </summary>
    public static LibraryHeading For(string root, string directory, IReadOnlyList<string> sections)
    {
        foreach (var section in sections)
            if (LibraryFolderList.IsAtOrInside(directory, section))
            {
                var name = LibraryFolderList.Name(section);
                return new LibraryHeading(Label(name, section, directory), name, section);
            }

        // A folder outside every section is labelled from the root's name, with a null section and
        // section directory.
        return new LibraryHeading(Label(LibraryFolderList.Name(root), root, directory), null, null);
    }

    private static string Label(string rootName, string root, string directory)
    {
        // A directory equal to the section gives ".", which labels it with the bare name;
        // otherwise "Late Night Tales" under "Comps" reads "Comps / Late Night Tales".
        var below = Path.GetRelativePath(root, directory);
        return below == "." ? rootName : $"{rootName} / {below.Replace(Path.DirectorySeparatorChar.ToString(), " / ")}";
    }
}
