#nullable enable

using System.Collections.Concurrent;

namespace Lucent.Mac.Visuals;

/// <summary>
/// Translated Metal source on disk, so translating a preset's shader again is a file read rather than
/// another pass through the translators.
/// </summary>
public sealed class ShaderCache
{
    readonly string _folder;
    /// <summary>
    /// Names are kept case-insensitively, matching cache folders whose file names ignore case.
    /// </summary>
    readonly ConcurrentDictionary<string, bool> _used = new(StringComparer.OrdinalIgnoreCase);

    public ShaderCache(string? folder = null) => _folder = folder ?? DefaultFolder;

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library",
        "Caches",
        "Lucent",
        "ShaderCache");

    /// <summary>Translated Metal source, from disk when it is already there.</summary>
    public string GetOrTranslate(string hlsl, string entryPoint, string sourceName)
    {
        var hash = MetalTranslation.SourceHash(hlsl, entryPoint);
        var file = Path.Combine(_folder, hash + ".metal");
        // Marked as used before any read, so RemoveUnused keeps it even when the read or write
        // fails.
        _used[Path.GetFileName(file)] = true;

        try
        {
            if (File.Exists(file))
            {
                var cached = File.ReadAllText(file);
                // Only a file stamped with the same hash counts as a hit; a partial or foreign
                // file is translated again.
                if (MetalTranslation.ReadSourceHash(cached) == hash)
                {
                    return cached;
                }
                // A file whose stamp doesn't match is translated again below.
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A cache that can't be read is a cache miss
        }

        // Stamped with the hash, so a later read can check it.
        var metal = MetalTranslation.WithSourceHash(
            MetalTranslation.SpirvToMetal(DxcCompiler.ToSpirv(hlsl, entryPoint, sourceName), entryPoint),
            hash);
        try
        {
            Directory.CreateDirectory(_folder);
            // A unique temporary name keeps two writers of the same hash from clobbering each
            // other's half-written file.
            string staging = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(staging, metal);
            File.Move(staging, file, overwrite: true);// written under a temporary name first, so a reader never sees half of one
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The cache is an optimisation; a failed write just means the next launch translates again
        }
        return metal;
    }

    /// <summary>Removes files no visual referenced this session, so upgrades don't accumulate orphans.</summary>
    public void RemoveUnused()
    {
        try
        {
            if (!Directory.Exists(_folder))
            {
                return;
            }

            // Deletes every file not named this session, including leftover .tmp staging files;
            // call it only after all visuals have compiled, or files still needed go too.
            foreach (var file in Directory.EnumerateFiles(_folder))
            {
                if (!_used.ContainsKey(Path.GetFileName(file)))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Stale files cost disk space, not correctness
        }
    }
}
