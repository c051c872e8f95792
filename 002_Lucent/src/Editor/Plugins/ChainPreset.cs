using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lucent.Editor.Plugins;

/// <summary>
/// The inserts on one channel, by name and in order, as saved to a file: settings
/// included, since that is most of what is worth keeping from a chain someone has spent
/// an evening getting right.
/// </summary>
/// <remarks>
/// Settings are kept as the bytes a plug-in itself wrote out, base64 encoded inside the
/// file. Reaper's own chain files can be read as well.
/// </remarks>
public sealed class ChainPreset
{
    /// <summary>
    /// Written into every saved file; loading does not check it.
    /// </summary>
    private const int CurrentVersion = 1;

    /// <summary>Written pretty, since people open these to check what their chain is.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The extension chain files are saved with and looked for under.
    /// </summary>
    public const string Extension = ".lucentchain";

    public int Version { get; set; } = CurrentVersion;

    public string Name { get; set; } = string.Empty;

    public List<ChainPresetPlugin> Plugins { get; set; } = new();

    /// <summary>
    /// Why this preset's settings weren't applied, if they weren't. Not saved.
    /// </summary>
    [JsonIgnore] public string? Note { get; set; }

    /// <summary>Where chain presets are looked for, a sibling of <see cref="PluginCatalog.Folder"/>.</summary>
    public static string Folder => Path.Combine(PluginCatalog.Folder, "Chains");

    /// <summary>
    /// Every chain file in <see cref="Folder"/> with the name it appears under, sorted
    /// ignoring capitalisation; nothing if the folder can't be read.
    /// </summary>
    public static IReadOnlyList<(string Name, string Path)> Saved()
    {
        try
        {
            // Empty when the folder is missing, and empty on any failure while enumerating, too.
            IReadOnlyList<(string, string)> result = Directory.Exists(Folder)
                ? Directory.EnumerateFiles(Folder, "*" + Extension)
                    .Select(path => (Name: Path.GetFileNameWithoutExtension(path), Path: path))
                    .OrderBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
                : Array.Empty<(string, string)>();
            return result;
        }
        catch (Exception)
        {
            return Array.Empty<(string, string)>();
        }
    }

    /// <summary>
    /// Reads a preset from disk, in either of two formats: Reaper's chain format, recognised
    /// by <see cref="ReaperChain.LooksLikeOne"/>, and otherwise Lucent's own JSON. A preset
    /// without a name takes the file's.
    /// </summary>
    public static ChainPreset Load(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new PluginException(Path.GetFileName(path) + " couldn't be read (" + exception.Message + ").");
        }
        string name = Path.GetFileNameWithoutExtension(path);
        // Reaper's format is checked first; anything else has to parse as Lucent's JSON.
        if (ReaperChain.LooksLikeOne(path, text)) return ReaperChain.Parse(text, name);

        try
        {
            var preset = JsonSerializer.Deserialize<ChainPreset>(text, JsonOptions);
            // Turns a null document or an explicit null list into the same unreadable-file
            // message.
            if (preset is null || preset.Plugins is null) throw new JsonException();
            if (string.IsNullOrWhiteSpace(preset.Name)) preset.Name = name;
            return preset;
        }
        catch (JsonException)
        {
            throw new PluginException(Path.GetFileName(path) + " isn't a plugin chain Lucent can read.");
        }
    }

    /// <summary>Saved through a temporary file that then replaces the old one, so that a
    /// half-written chain never takes its place.</summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written beside the target, so the move stays on one volume and replaces the old file
            // whole.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new PluginException("The chain couldn't be saved (" + exception.Message + ").");
        }
    }

    /// <summary>
    /// Every plugin this preset wants in order, resolved against what this machine found:
    /// by class first, and by name and vendor after, for a preset made on a machine with
    /// a different set of plugins installed.
    /// </summary>
    public IReadOnlyList<ResolvedPlugin> Resolve(IReadOnlyList<PluginInfo> installed) =>
        Plugins.Select(wanted => new ResolvedPlugin(wanted, Find(wanted, installed))).ToList();

    private static PluginInfo? Find(ChainPresetPlugin wanted, IReadOnlyList<PluginInfo> installed)
    {
        if (!string.IsNullOrEmpty(wanted.ClassId))
        {
            // The identifier may be written in either of its two byte orders, so either one resolves.
            var ids = ClassIdForms(wanted.ClassId);
            // Compares hex digits only, in upper case, so dashes, braces and letter case don't
            // matter.
            var byClass = installed.FirstOrDefault(p => ids.Contains(Hex(p.ClassId)));
            if (byClass is not null) return byClass;
        }
        string name = Simple(wanted.Name), vendor = Simple(wanted.Vendor);
        // Names are compared on letters and digits only, ignoring case.
        var candidates = installed.Where(p => Simple(p.Name) == name).ToList();

        // The vendor someone wrote down is preferred, but the only plugin of that name is
        // taken even from another vendor.
        return candidates.FirstOrDefault(p => vendor.Length == 0 || Simple(p.Vendor) == vendor) ?? candidates.FirstOrDefault();
    }

    /// <summary>Both of the forms one identifier is written out as, a Steinberg one and
    /// a COM one, which are the same bytes with the first three groups read the other way
    /// round.</summary>
    private static HashSet<string> ClassIdForms(string classId)
    {
        string Swap(string part) => string.Concat(Enumerable.Range(0, part.Length / 2)
            .Select(i => part.Substring(i * 2, 2)).Reverse());
        string whole = Hex(classId);
        var forms = new HashSet<string>(StringComparer.Ordinal) { whole };
        // Only a full 16-byte identifier gets its swapped form; anything else matches only as
        // written.
        if (whole.Length == 32)
            forms.Add(Swap(whole[..8]) + Swap(whole[8..12]) + Swap(whole[12..16]) + whole[16..]);
        return forms;
    }

    private static string Hex(string id) => string.Concat(id.Where(Uri.IsHexDigit)).ToUpperInvariant();

    /// <summary>
    /// Names as typed and as installed round-trip badly otherwise: "Fabfilter Pro-Q 4"
    /// against "FabFilter Pro-Q 4" is the same plugin to anyone.
    /// </summary>
    private static string Simple(string text) => string.Concat((text ?? string.Empty).Where(char.IsLetterOrDigit)).ToLowerInvariant();
}

/// <summary>
/// One plug-in as a preset remembers it. <see cref="Settings"/> is the plug-in's own
/// state, base64 encoded; absent means the plug-in opens with its defaults.
/// </summary>
public sealed class ChainPresetPlugin
{
    public string? ClassId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;

    /// <summary>Where the plug-in's file was.</summary>
    public string? FileName { get; set; }

    public bool Bypassed { get; set; }

    public string? Settings { get; set; }

    /// <summary>
    /// A remark about how this plug-in was read from the preset. Not saved.
    /// </summary>
    [JsonIgnore] public string? Note { get; set; }

    public byte[]? SettingsBytes()
    {
        try
        {
            return Settings is null ? null : Convert.FromBase64String(Settings);
        }
        catch (FormatException)
        {
            // Settings that are not valid base64 are treated as absent, so the plug-in opens with
            // its defaults.
            return null;
        }
    }
}
