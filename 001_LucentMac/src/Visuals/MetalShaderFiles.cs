using Lucent.Visualizer;

namespace Lucent.Mac.Visuals;

/// <summary>
/// Reads presets' shader source - their files, the engine around them, and the
/// translations of both, cached so a change compiles once and the next launch
/// reuses it - and works out which presets the app owns.
/// </summary>
public sealed class MetalShaderFiles
{
    private readonly ShaderCache _cache;
    private readonly Lazy<EngineSources?> _sources;

    public MetalShaderFiles(string? appFolder = null,
        string? userPresetsFolder = null, ShaderCache? cache = null)
    {
        var folder = appFolder ?? AppContext.BaseDirectory;
        PresetsFolder = Path.Combine(folder, "Presets");
        ShadersFolder = Path.Combine(folder, "Shaders");
        MetalFolder = Path.Combine(folder, "Shaders", "Metal");
        UserPresetsFolder = userPresetsFolder
            ?? Path.Combine(Lucent.Settings.AppDataFolder.Path, "Presets");
        // With no cache given, a default one is made from null.
        _cache = cache ?? new ShaderCache(null);
        // Sources are read once, on first use, and the result (null included) is kept for this
        // instance's lifetime.
        _sources = new Lazy<EngineSources?>(ReadEngineSources);
    }

    /// <summary>Where the built-in presets live beside the app.</summary>
    public string PresetsFolder { get; }

    /// <summary>The Windows sources the translations come from.</summary>
    public string ShadersFolder { get; }

    /// <summary>The checked-in translations of the engine.</summary>
    public string MetalFolder { get; }

    /// <summary>Where presets the person added live.</summary>
    public string UserPresetsFolder { get; }

    public string MilkDropFolder => Path.Combine(UserPresetsFolder, "MilkDrop");
    public string AvsFolder => Path.Combine(UserPresetsFolder, "AVS");

    /// <summary>
    /// The presets available, built-in and the person's, by name. A preset the
    /// person wrote with the same file name as a built-in replaces it.
    /// </summary>
    public IReadOnlyList<PresetSource> LoadPresets()
    {
        List<(string File, string Code)> shipped = Read(PresetsFolder);
        List<(string File, string Code)> user = Read(UserPresetsFolder);
        // Paths of the person's own files, so each loaded preset knows whether it came from their
        // folder.
        var ownPaths = new HashSet<string>(user.Select(file => file.File), StringComparer.OrdinalIgnoreCase);
        if (user.Count > 0)
        {
            var ownNames = new HashSet<string>(
                user.Select(file => Path.GetFileName(file.File)),
                StringComparer.OrdinalIgnoreCase);
            // Matching is by file name alone, ignoring case and subfolder: a user "Glow.milk"
            // anywhere under their folder hides every shipped "Glow.milk".
            shipped = shipped.Where(file => !ownNames.Contains(Path.GetFileName(file.File))).Concat(user).ToList();
        }

        // Ordered by name then author, case-insensitive, before names are made unique.
        return PresetSource.WithUniqueNames(shipped
            .Select(file => PresetSource.Load(file.File, file.Code, ownPaths.Contains(file.File)))
            .OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(preset => preset.Author, StringComparer.OrdinalIgnoreCase).ToList());
    }

    private static List<(string File, string Code)> Read(string folder)
    {
        var files = new List<(string File, string Code)>();
        try
        {
            if (Directory.Exists(folder))
            {
                // HLSL presets are top-level only; MilkDrop and AVS files are searched in
                // subfolders as well.
                files.AddRange(Directory.EnumerateFiles(folder, "*.hlsl")
                    .Select(path => (path, File.ReadAllText(path))));
                files.AddRange(Directory.EnumerateFiles(folder, "*.milk", SearchOption.AllDirectories)
                    .Select(path => (path, File.ReadAllText(path))));
                files.AddRange(Directory.EnumerateFiles(folder, "*.avs", SearchOption.AllDirectories)
                    .Select(path => (path, PresetSource.ReadCode(path))));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Visuals", error);
        }

        return files;
    }

    /// <summary>
    /// Whether a preset ships with the app - built-in unless it was loaded
    /// from the person's own folder.
    /// </summary>
    public bool IsBuiltIn(PresetSource preset) =>
        !string.Equals(
            Path.GetFullPath(Path.GetDirectoryName(preset.FilePath) ?? string.Empty)
                .TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(UserPresetsFolder).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The engine's translation for an entry point. The committed
    /// translations carry their source hash, so a file edited since it was
    /// translated falls through to the cache below.
    /// </summary>
    public string Engine(string entryPoint)
    {
        // PSSprite is the one entry point translated from the particle source instead of the
        // engine source.
        string? shipped = Path.Combine(MetalFolder,
            entryPoint == "PSSprite" ? "Particles.PSSprite.metal" : $"Engine.{entryPoint}.metal");
        EngineSources? sources = _sources.Value;
        // Null when the engine sources aren't shipped; Find then must rely on the checked-in file.
        string? hlsl = sources is null ? null : entryPoint == "PSSprite"
            ? MetalTranslation.SpriteSource(sources.Common, sources.Particles)
            : MetalTranslation.EngineSource(sources.Common, sources.Engine);
        return Find(shipped, hlsl, entryPoint,
            entryPoint == "PSSprite" ? "Particles.hlsli" : "Engine.hlsl");
    }

    /// <summary>
    /// A preset's shader for an entry point, wherever it comes from - the
    /// translation checked in beside the app for a built-in, read fresh from
    /// the source for anything the person wrote or edited.
    /// </summary>
    public string Preset(PresetSource preset, string entryPoint)
    {
        var name = Path.GetFileName(preset.FilePath);
        var shipped = Path.Combine(MetalFolder, "Presets", $"{name}.{entryPoint}.metal");
        EngineSources? sources = _sources.Value;
        string? hlsl = sources is null ? null : MetalTranslation.PresetSource(sources.Common,
            sources.Particles, sources.PresetMain, sources.ParticleMain,
            preset.Code, preset.IsParticles, entryPoint);
        // Only built-ins may use a checked-in translation; the person's presets always go through
        // the cache.
        return Find(IsBuiltIn(preset) ? shipped : null, hlsl, entryPoint, name);
    }

    /// <summary>AVS's render pass.</summary>
    public string AvsDisplay() =>
        Find(Path.Combine(MetalFolder, "AvsDisplay.PSMain.metal"),
            _sources.Value?.AvsDisplay is { } display
                ? MetalTranslation.PresetSource(_sources.Value.Common, _sources.Value.Particles,
                    _sources.Value.PresetMain, _sources.Value.ParticleMain, display, false, "PSMain")
                : null,
            "PSMain", "AvsDisplay.hlsl");

    /// <summary>MilkDrop's uniform block and functions, prepended to every MilkDrop shader.</summary>
    public string MilkDropPrelude()
    {
        var prelude = _sources.Value?.MilkDropPrelude;
        return prelude
            ?? throw new FileNotFoundException(
                "MilkDrop.hlsli is missing: the visuals' shaders weren't included with the app.");
    }

    /// <summary>
    /// MilkDrop's own machinery - the frame uniforms block and the per-vertex
    /// functions, as the Metal engine entries.
    /// </summary>
    public string MilkDropEngine(string entryPoint)
    {
        string? shipped = Path.Combine(MetalFolder, $"MilkDrop.{entryPoint}.metal");
        EngineSources? sources = _sources.Value;
        string? hlsl = sources is null
            ? null
            : MetalTranslation.MilkDropEngineSource(sources.MilkDropPrelude, sources.MilkDropEngine);
        return Find(shipped, hlsl, entryPoint, "MilkDrop.hlsl");
    }

    /// <summary>One of a MilkDrop preset's translated shaders, by its shader kind.</summary>
    public string MilkDropPreset(PresetSource preset, Lucent.Visualizer.MilkDrop.MilkTranslatedShader shader)
    {
        var name = Path.GetFileName(preset.FilePath);
        var shipped = Path.Combine(MetalFolder, "Presets", "MilkDrop",
            $"{name}.{shader.EntryPoint}.metal");

        // The source comes from the translated shader itself, so it's always there and never
        // reaches the missing-file error.
        return Find(IsBuiltIn(preset) ? shipped : null,
            MetalTranslation.MilkDropPresetSource(shader.Source),
            shader.EntryPoint, name);
    }

    /// <summary>
    /// Deletes translations no preset or engine needs any more, when the set
    /// of presets has settled.
    /// </summary>
    public void RemoveUnusedTranslations() => _cache.RemoveUnused();

    private string Find(string? shipped, string? hlsl, string entryPoint, string sourceName)
    {
        // A checked-in file wins when it has no hash, when no source exists to compare, or when
        // the hashes match.
        if (shipped != null && File.Exists(shipped))
        {
            var translation = File.ReadAllText(shipped);
            var recorded = MetalTranslation.ReadSourceHash(translation);

            // With the source present the hash says whether the file tracks it;
            // without the source the file is all there is.
            if (hlsl == null || recorded == null
                || recorded == MetalTranslation.SourceHash(hlsl, entryPoint))
            {
                return translation;
            }
        }

        // No current translation and no source: nothing can be compiled, so this reports the file
        // as missing.
        if (hlsl == null)
        {
            throw new FileNotFoundException(
                Path.GetFileName(shipped ?? sourceName) + " is missing: the visuals' shaders weren't included with the app.",
                shipped ?? sourceName);
        }

        // A stale or absent checked-in file falls back to the cache, which translates on a miss.
        return _cache.GetOrTranslate(hlsl, entryPoint, sourceName);
    }

    /// <summary>The sources the whole-engine translations are cut from.</summary>
    private sealed record EngineSources(string Common, string Engine, string Particles,
        string PresetMain, string ParticleMain, string MilkDropPrelude,
        string MilkDropEngine, string? AvsDisplay);

    /// <summary>The engine's shared source files, or null when they aren't there.</summary>
    private EngineSources? ReadEngineSources()
    {
        string? shared = ReadSource("Common.hlsli"), engine = ReadSource("Engine.hlsl"),
            particles = ReadSource("Particles.hlsli"), main = ReadSource("PresetMain.hlsli"),
            particleMain = ReadSource("ParticleMain.hlsli"),
            md = ReadSource("MilkDrop.hlsli"), mdEngine = ReadSource("MilkDrop.hlsl");
        // All seven core sources must exist or none are used; AvsDisplay alone may be missing.
        return shared != null && engine != null && particles != null && main != null
            && particleMain != null && md != null && mdEngine != null
            ? new EngineSources(shared, engine, particles, main, particleMain, md, mdEngine,
                ReadSource("AvsDisplay.hlsl"))
            : null;
    }

    /// <summary>A shader source the app ships, or null.</summary>
    private string? ReadSource(string name)
    {
        var path = Path.Combine(ShadersFolder, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
