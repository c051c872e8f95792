using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lucent.ClassicSkins;

/// <summary>
/// Where skins live on disk, and Lucent Classic for when you have not
/// picked one.
///
/// The skins are plain ZIPs (.wsz).
/// </summary>
public static class ClassicSkinLibrary
{
    /// <summary>
    /// Names compare to this case-insensitively, so a user file called "lucent classic.wsz" is
    /// hidden from the list and never loaded in its place.
    /// </summary>
    public const string DefaultName = "Lucent Classic";

    /// <summary>A gallery to get skins from.</summary>
    public const string SkinMuseumUrl = "https://skins.webamp.org/";

    public static ClassicSkin Default => LazyDefault.Value;

    /// <summary>
    /// Built on first use and shared after that; if the embedded resource is missing, every later
    /// read of Default throws the same error again.
    /// </summary>
    private static readonly Lazy<ClassicSkin> LazyDefault = new(() =>
    {
        using Stream? stream = typeof(ClassicSkinLibrary).Assembly
            .GetManifestResourceStream("LucentClassic.wsz")
            ?? throw new InvalidOperationException("Lucent Classic is missing from the build.");
        // No fallback here: the built-in skin is what fills gaps for every other skin, so its own
        // sheets are the last resort.
        return ClassicSkin.Load(stream, "Lucent Classic", null);
    });

    /// <summary>Where the skins you have added live.</summary>
    public static string Folder
        => Path.Combine(Settings.AppDataFolder.Path, "Skins");

    /// <summary>Lucent Classic first, then the rest alphabetically.</summary>
    public static IReadOnlyList<string> Names()
    {
        // The default comes first even when the folder is missing or empty, so the list always has
        // at least one entry.
        List<string> names = [DefaultName];

        if (Directory.Exists(Folder))
            names.AddRange(Directory.EnumerateFiles(Folder)
                .Where(IsSkinFile)
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Where(name => !string.Equals(name, DefaultName, StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.CurrentCultureIgnoreCase));

        return names;
    }

    /// <summary>Anything with an extension we read as a skin (today, .wsz only).</summary>
    public static bool IsSkinFile(string path)
        => Path.GetExtension(path).Equals(".wsz", StringComparison.OrdinalIgnoreCase);

    /// <summary>The named skin, or Lucent Classic when we cannot find it.</summary>
    public static ClassicSkin Load(string name)
    {
        // An empty or null name means nothing has been chosen yet.
        if (string.IsNullOrEmpty(name) ||
            string.Equals(name, DefaultName, StringComparison.OrdinalIgnoreCase))
            return Default;

        // Only read and format failures fall back; other exceptions still reach the caller.
        try
        {
            string? path = PathOf(name);
            return path is null ? Default : ClassicSkin.Load(path, Default);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return Default;
        }
    }

    /// <summary>Copies a skin into the library, and names it by its own file
    /// name, so importing the same skin twice does not stack copies up.
    /// Returns the name we filed it under.</summary>
    public static string Import(string path)
    {
        // Loaded and thrown away only to reject a file with no main.bmp before it is copied in.
        ClassicSkin.Load(path, Default); //  throws if this isn't a skin at all

        string name = Path.GetFileNameWithoutExtension(path);
        // Keeps an import from shadowing the built-in name, which Load would never reach.
        if (string.Equals(name, DefaultName, StringComparison.OrdinalIgnoreCase))
            name += " (imported)";

        Directory.CreateDirectory(Folder);
        string destination = Path.Combine(Folder, name + ".wsz");

        // The match ignores case, so "Foo.wsz" and "foo.WSZ" count as the same skin and are
        // replaced, not duplicated.
        if (PathOf(name) is { } existing)
        {
            // Importing the library's own file again would delete it before the copy, so the name
            // is returned unchanged instead.
            if (string.Equals(Path.GetFullPath(existing), Path.GetFullPath(path),
                    StringComparison.OrdinalIgnoreCase))
                return name;

            File.Delete(existing);
        }

        File.Copy(path, destination, overwrite: true);
        return name;
    }

    /// <summary>Forgets a skin.</summary>
    public static void Remove(string name)
    {
        if (PathOf(name) is { } path)
            File.Delete(path);
    }

    /// <summary>The .wsz a name refers to, if there is one.</summary>
    private static string? PathOf(string name)
    {
        if (!Directory.Exists(Folder))
            return null;

        // First match in enumeration order; if two files differ only in extension case, which one
        // wins depends on the file system.
        return Directory.EnumerateFiles(Folder)
            .FirstOrDefault(file => IsSkinFile(file) &&
                string.Equals(Path.GetFileNameWithoutExtension(file), name,
                    StringComparison.OrdinalIgnoreCase));
    }
}
